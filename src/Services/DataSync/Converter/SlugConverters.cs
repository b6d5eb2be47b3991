/*
 * Converts enums to and from the cloud's slugs. Each capital letter that follows a lower-case
 * letter or digit gets a hyphen before it, and the whole string is lower-cased. Three concrete
 * converters bind this to the exercise, machine and hardware-revision enums.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Galroza.Data.Domain;
using Galroza.Model;
using Newtonsoft.Json;

namespace Galroza.Services.DataSync.Converter
{
    /// <summary>
    /// Writes an enum the way the cloud names it: its member name as a lower-case slug ("LegPress" is "leg-press"),
    /// and reads that slug back.
    /// </summary>
    public abstract class SlugEnumConverter<TEnum> : JsonConverter where TEnum : struct, Enum
    {
        /// <summary>
        /// Only the exact enum type is claimed.
        /// </summary>
        public override bool CanConvert(Type objectType) => objectType == typeof(TEnum);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(SlugExtensions.Slug((TEnum)value));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Reading searches all members linearly for the first one whose slug matches. A null
            // token gives a null slug, which matches nothing and throws below.
            var slug = reader.Value?.ToString();
            foreach (var value in Enum.GetValues(typeof(TEnum)).Cast<TEnum>())
            {
                if (SlugExtensions.Slug(value) == slug)
                {
                    return value;
                }
            }

            throw new JsonSerializationException($"'{slug}' does not name a {typeof(TEnum).Name}");
        }
    }

    public class ExerciseTypeConverter : SlugEnumConverter<ExerciseType>
    {
    }

    public class MachineTypeConverter : SlugEnumConverter<MachineType>
    {
    }

    public class HardwareRevisionConverter : SlugEnumConverter<HardwareRevision>
    {
    }

    public static class SlugExtensions
    {
        public static string ToSlug(this ExerciseType exerciseType) => Slug(exerciseType);

        /// <summary>
        /// Examples: DualInroadLowerStart becomes dual-inroad-lower-start, AlphaWithRfid becomes
        /// alpha-with-rfid, and KAT1 becomes kat1, because a capital after a capital gets no
        /// hyphen.
        /// </summary>
        internal static string Slug<TEnum>(TEnum value) where TEnum : struct, Enum =>
            Regex.Replace(value.ToString(), "(?<=[a-z0-9])(?=[A-Z])", "-").ToLowerInvariant();
    }
}
