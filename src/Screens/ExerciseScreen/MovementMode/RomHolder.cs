/*
 * Mutable holder of an optional start and end position. It raises PropertyChanged with the
 * property's name on every assignment, even when the value does not change.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using JetBrains.Annotations;
using Galroza.Data.Domain;

namespace Galroza.Screens.ExerciseScreen.MovementMode
{
    internal class RomHolder : IStartEndPosition
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private decimal? _startPosition;
        private decimal? _endPosition;

        public decimal? StartPosition
        {
            get => _startPosition;
            set
            {
                _startPosition = value;
                NotifyPropertyChanged();
            }
        }

        public decimal? EndPosition
        {
            get => _endPosition;
            set
            {
                _endPosition = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Sets start, then end, so listeners get two notifications and, between them, see the new
        /// start with the old end.
        /// </summary>
        public void UpdatePositions(decimal? startPosition, decimal? endPosition)
        {
            StartPosition = startPosition;
            EndPosition = endPosition;
        }

        [NotifyPropertyChangedInvocator]
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
