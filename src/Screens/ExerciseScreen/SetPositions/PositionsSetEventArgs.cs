using System;
using Galroza.Services.ForceCell.Model;

namespace Galroza.Screens.ExerciseScreen.SetPositions
{
    /// <summary>  
    ///     Event args for when the position/range of motion is set.    
    /// </summary>
    public class PositionsSetEventArgs : EventArgs
    {
        /// <summary>
        /// A null range of motion is accepted and stored as is, so handlers must check for null
        /// before using it.
        /// </summary>
        public PositionsSetEventArgs(RangeOfMotion rangeOfMotion)
        {
            RangeOfMotion = rangeOfMotion;
        }

        /// <summary>
        ///     The defined range of motion.  This could be null, in which case
        ///     we will want to "clear" the screen and be prepared to show the
        ///     start position screen next time.
        /// </summary>
        public RangeOfMotion RangeOfMotion { get; }
    }
}
