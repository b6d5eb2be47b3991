namespace Galroza.Services.ForceCell.Scx11
{
    using Galroza.Model;

    /// <summary>
    /// Contains speed and wait identifiers that are used to figure out the
    /// parameters for a given rep of a therapy.
    /// </summary>
    public class RepSpeedWaitParams
    {
        /// <summary>
        /// Creates a new instance of <see cref="RepSpeedWaitParams"/>.
        /// </summary>
        /// <param name="firstHalfSpeed">Refers to <see cref="MovementSpeed"/>.</param>
        /// <param name="secondHalfSpeed">Refers to <see cref="MovementSpeed"/>.</param>
        public RepSpeedWaitParams(
            MovementSpeed firstHalfSpeed,
            MovementSpeed secondHalfSpeed,
            decimal waitAfterFirstHalf,
            decimal waitAfterSecondHalf)
        {
            // Values are stored as given with no range check, so zero or negative waits pass
            // through unchanged. Each half's speed and the wait that follows it are kept as
            // separate values.
            this.FirstHalfSpeed = firstHalfSpeed;
            this.SecondHalfSpeed = secondHalfSpeed;
            this.WaitAfterFirstHalf = waitAfterFirstHalf;
            this.WaitAfterSecondHalf = waitAfterSecondHalf;
        }

        /// <summary>
        /// Gets the speed to use on the first half.
        /// </summary>
        public MovementSpeed FirstHalfSpeed { get; }

        /// <summary>
        /// Gets the speed to use on the second half.
        /// </summary>
        public MovementSpeed SecondHalfSpeed { get; }

        /// <summary>
        /// Gets the amount duration to wait after the first half.
        /// </summary>
        public decimal WaitAfterFirstHalf { get; }

        /// <summary>
        /// Gets the amount of duration to wait after the second half.
        /// </summary>
        public decimal WaitAfterSecondHalf { get; }
    }
}
