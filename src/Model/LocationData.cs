using System.Linq;

namespace Galroza.Model
{
    /// <summary>
    ///     A location (gym, clinic) as the cloud service describes it.
    /// </summary>
    public class LocationData
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Phone { get; set; }

        /// <summary>
        /// Blank or whitespace City and State are dropped. City "Springfield" with no State gives
        /// "Name (Springfield)". With no place at all, the result is Name alone, or "" when Name is
        /// null.
        /// </summary>
        public string CreateLocationDataString()
        {
            var place = string.Join(", ", new[] { City, State }.Where(s => !string.IsNullOrWhiteSpace(s)));
            return string.IsNullOrEmpty(place) ? Name ?? "" : $"{Name} ({place})";
        }
    }
}
