using System.ComponentModel;
using System.Runtime.CompilerServices;
using Galroza.Data.Domain;

namespace Galroza.Controls.GraphContainer
{
    /// <summary>
    /// Both values are fixed by the constructor, and this class itself never raises
    /// PropertyChanged.
    /// </summary>
    public class DecoratedExerciseSet : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// alternationIndex is kept as given, with no range check.
        /// </summary>
        public DecoratedExerciseSet(ExerciseSet set, int alternationIndex)
        {
            Set = set;
            AlternationIndex = alternationIndex;
        }

        public ExerciseSet Set { get; private set; }

        // SUPER MEGA HACK BECAUSE We have to plot each set in the alternating colors that you normally get from
        // outputting it on an ItemsControl.  Instead of fixing this in a better way, outputting to a new type of control, etc.
        // we're just going to keep track of the index of the specific set we're outputting and use that info to figure out
        // what color its supposed to be.
        public int AlternationIndex { get; private set; }
    }
}
