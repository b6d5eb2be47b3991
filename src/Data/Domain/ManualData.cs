/*
 * Implements IStartEndPosition with no positions at all: both always read null and are left out of
 * JSON, UpdatePositions discards its arguments, and ToString returns an empty string.
 */
using System.ComponentModel;
using Newtonsoft.Json;

namespace Galroza.Data.Domain
{
    public class ManualData : IStartEndPosition, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        [JsonIgnore]
        public decimal? StartPosition => null;
        [JsonIgnore]
        public decimal? EndPosition => null;

        public void UpdatePositions(decimal? startPosition, decimal? endPosition) { }

        public override string ToString()
        {
            return "";
        }
    }
}
