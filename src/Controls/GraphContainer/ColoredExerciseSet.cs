/*
 * Pairs a decorated exercise set with the brush pair it should be drawn in, and announces changes
 * to either so bindings can follow them.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Galroza.Util.Extensions;

namespace Galroza.Controls.GraphContainer
{
    public class ColoredExerciseSet : INotifyPropertyChanged
    {
        private DecoratedExerciseSet _set;
        private BrushPair _brushPair;

        public event PropertyChangedEventHandler PropertyChanged;

        public DecoratedExerciseSet Set
        {
            get => _set;
            // Each setter raises PropertyChanged through the RaiseEvent extension on every
            // assignment, even when the value is unchanged.
            set
            {
                _set = value;
                PropertyChanged.RaiseEvent(this);
            }
        }

        public BrushPair BrushPair
        {
            get => _brushPair;
            set
            {
                _brushPair = value;
                PropertyChanged.RaiseEvent(this);
            }
        }
    }
}
