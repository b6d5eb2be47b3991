/*
 * Simulates a force cell for development runs without hardware. Each ReadForce call nudges the
 * force toward a mean of about 100 with random noise, and moves a fake encoder back and forth in
 * fixed steps between the machine range bounds. The result is a triangle-wave position paired with
 * a noisy force.
 */
using System;
using System.Threading;
using Galroza.Model;
using Galroza.Services.ForceCell.LoadCell;
using Galroza.Services.ForceCell.Model;

namespace Galroza.Services.ForceCell
{
    public class RngSimulatedForceCellReader : IForceCellReader
    {
        private readonly RangeOfMotion _machineRange;

        public RngSimulatedForceCellReader(RangeOfMotion machineRange)
        {
            _machineRange = machineRange;
            EncoderDirection = Direction.Positive;
            _rng = new Random();
            Force = HoverAroundThisNumber;
        }

        /// <summary>
        /// Without a range, the simulated encoder sweeps from 0 to 38, which takes 760 steps of
        /// 0.05 in each direction.
        /// </summary>
        private double TopOfMovement => _machineRange == null ? 38 : Convert.ToDouble(_machineRange.EndPosition);

        private double BottomOfMovement => _machineRange == null ? 0 : Convert.ToDouble(_machineRange.StartPosition);
        private const double MovementPerTick = .05;
        private int Force { get; set; }
        private double EncoderReading { get; set; }
        private Direction EncoderDirection { get; set; }

        private readonly Random _rng;
        private const int HoverAroundThisNumber = 100;

        private enum Direction
        {
            Positive,
            Negative
        }

        public ForceCellReadResult ReadForce(CancellationToken token)
        {
            if (token.IsCancellationRequested) return ForceCellReadResult.FromCancellation();
            // This is an exponential moving average. It keeps 95% of the previous force and adds
            // 0.05 times a random value from 0 to 199, whose mean of 4.975 settles the force near
            // 99.5. For example, a force of 100 with a random value of 120 gives 6 + 95 = 101.
            Force = Convert.ToInt32(_rng.Next(200) * MovementPerTick + (Force * .95));
            switch (EncoderDirection)
            {
                case Direction.Positive:
                    // When the next step would pass a bound, the direction flips and the reading
                    // steps back instead. This keeps the value inside the range and turns the
                    // motion into a triangle wave.
                    if (EncoderReading + MovementPerTick <= TopOfMovement)
                    {
                        EncoderReading += MovementPerTick;
                    }
                    else
                    {
                        EncoderDirection = Direction.Negative;
                        EncoderReading -= MovementPerTick;
                    }

                    break;
                case Direction.Negative:
                    if (EncoderReading - MovementPerTick >= BottomOfMovement)
                    {
                        EncoderReading -= MovementPerTick;
                    }
                    else
                    {
                        EncoderDirection = Direction.Positive;
                        EncoderReading += MovementPerTick;
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // The same constant that seeds Force is passed through with every result, tagged with
            // the fixed RNG VALUE text.
            return ForceCellReadResult.FromFullResult(Force, EncoderReading, true, HoverAroundThisNumber, "RNG VALUE");
        }

        public string UnderlyingReader => "RNG";
        public string ReaderIdentifier => "RNG";
        public HardwarePiece HardwarePiece { get; }
        public HardwareRevision HardwareRevision { get; }
        public DeviceType DeviceType => DeviceType.DevModeRng;

        public void Dispose()
        {
        }
    }
}
