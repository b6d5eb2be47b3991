using Newtonsoft.Json;

namespace Galroza.Util.JsonSerialization
{
    /// <summary>
    /// Uses Json.NET's default settings, so an object graph with a reference loop throws.
    /// </summary>
    public static class JsonSerializationExtensions
    {
        /// <summary>
        ///     The object as indented JSON, for logs and messages to the developers.
        /// </summary>
        public static string ToJsonString(this object value) => JsonConvert.SerializeObject(value, Formatting.Indented);
    }
}
