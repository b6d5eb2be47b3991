using System;
using Galroza.Model;

namespace Galroza.Services.ForceCell.Model
{
    public static class SpeedCalculations
    {
        /// <summary>
        /// Inverse of CalculateTimeForSpeed: solves for the running speed that makes the move take
        /// expectedTime, assuming linear ramps. Example: distance 10, ramps 1 and 1, start 0,
        /// expected 6 gives 10 / (6 - 1) = 2.
        /// </summary>
        public static decimal? CalculateNecessarySpeed(
            this decimal distance,
            decimal accelerationTime,
            decimal decelerationTime,
            decimal startingSpeed,
            decimal expectedTime)
        {
            // Returns null when the ramps alone take longer than the expected time.
            if (expectedTime < accelerationTime + decelerationTime)
            {
                return null;
            }

            // Despite the name, this is a distance: what is left after the starting speed's share
            // of both ramps. The sign of distance is ignored.
            decimal accelDecelVelocityChange = Math.Abs(distance) - 0.5m * startingSpeed * accelerationTime - 0.5m * startingSpeed * decelerationTime;
            if (accelDecelVelocityChange < 0.0m) // We have to do a bunch of speeding up and slowing down to arrive at the right time.
            {
                return null;
            }
            // At least half the ramp time, because expectedTime is at least the ramp total.
            decimal runningTime = expectedTime - 0.5m * accelerationTime - 0.5m * decelerationTime;
            decimal nextSpeed = accelDecelVelocityChange / runningTime;
            return nextSpeed;
        }


        /// <summary>
        /// Uses the distance, the acceleration and deceleration times and the running speed to determine
        /// how long the movement takes.
        /// </summary>
        /// <param name="distance">total distance to travel</param>
        /// <param name="accelerationTime">The acceleration time, the time it takes to get from 0 to max speed.</param>
        /// <param name="decelerationTime">The deceleration time, the time it takes to get from max speed to 0</param>
        /// <param name="startingSpeed">The speed the machine begins at.</param>
        /// <param name="runningSpeed">The speed the machine runs at.</param>
        /// <returns>Whether the running speed can be reached, and the total time of the movement.</returns>
        public static (bool canReachSpeed, decimal time) CalculateTimeForSpeed(
            this decimal distance,
            decimal accelerationTime,
            decimal decelerationTime,
            decimal startingSpeed,
            decimal runningSpeed)
        {
            // Example: start 0, speed 2, ramps 1 and 1 cover 2. Running 8 of distance 10 at speed
            // 2 takes 4, so the total is 6.
            decimal accelDecelDistance = CalculateAccelDecelDistance(startingSpeed,
                runningSpeed,
                accelerationTime,
                decelerationTime);

            if (accelDecelDistance > Math.Abs(distance))
            {
                // Not possible to accelerate to the specified speed and decelerate to the home position.
                // We'll need to use a slower speed since we don't have enough distance to speed up and slow down.
                return (false, 0);
            }

            decimal runningDistance = Math.Abs(distance) - accelDecelDistance;

            // runningSpeed must be nonzero whenever running distance remains, or decimal division
            // throws.
            decimal runningTime = runningDistance / runningSpeed;

            decimal time = accelerationTime + decelerationTime + runningTime;
            return (true, time);
        }

        private static decimal CalculateAccelDecelDistance(decimal startingVelocity, decimal maxVelocity, decimal accelerationTime, decimal decelerationTime)
        {
            decimal avgSpeed = CalculateAverageVelocity(startingVelocity, maxVelocity);
            decimal accelDecelDistance = avgSpeed * (accelerationTime + decelerationTime);
            return accelDecelDistance;
        }

        private static decimal CalculateAverageVelocity(decimal startingSpeed, decimal maxSpeed)
        {
            return (startingSpeed + maxSpeed) / 2.0m;
        }

        public static decimal CalculateDistance(decimal startPosition, decimal endPosition)
        {
            return Math.Abs(endPosition - startPosition);
        }

        /// <summary>
        /// First lowers the current speed one percentage point at a time until the ramps fit in the
        /// distance. Then picks the next target time and solves for the speed that hits it.
        /// </summary>
        public static decimal CalculateNextSpeed(
            decimal totalDistance,
            decimal adjustmentAmount,
            MovementSpeed currentSpeed,
            decimal accelerationTime,
            decimal decelerationTime,
            decimal startingSpeed,
            decimal maxTimePerSide)
        {
            (bool canReachSpeed, decimal time) = CalculateTimeForSpeed(totalDistance,
                accelerationTime: accelerationTime,
                decelerationTime: decelerationTime,
                startingSpeed: startingSpeed,
                runningSpeed: currentSpeed.InchesPerSecond);

            while (!canReachSpeed)
            {

                // Lower the speed until we can safely accelerate to it and decelerate form it.
                currentSpeed = MovementSpeed.FromPercentage(
                    currentSpeed.Percentage - 1.0m,
                    currentSpeed.MaxInchesPerSecond);

                // Recalculate.
                (canReachSpeed, time) = CalculateTimeForSpeed(totalDistance,
                    accelerationTime: accelerationTime,
                    decelerationTime: decelerationTime,
                    startingSpeed: startingSpeed,
                    runningSpeed: currentSpeed.InchesPerSecond);
            }

            decimal nextAmount = DetermineNextAmount(adjustmentAmount, maxTimePerSide, time);

            // Call CalculateNecessarySpeed to figure out how fast to make this next iteration of the speed.
            decimal? speed = CalculateNecessarySpeed(distance: totalDistance,
                accelerationTime: accelerationTime,
                decelerationTime: decelerationTime,
                startingSpeed: startingSpeed,
                expectedTime: nextAmount);

            if (speed == null)
            {
                // The requested time is too short to accelerate and decelerate, so keep the reachable speed.
                return currentSpeed.InchesPerSecond;
            }

            if (speed.Value > currentSpeed.MaxInchesPerSecond)
            {
                throw new Exception($"Impossible circumstances!  Slower speed is somehow faster than max speed? Max Speed: {currentSpeed.MaxInchesPerSecond:F2}, Speed we would have set: {speed.Value:F2}");
            }
            return speed.Value;
        }

        /// <summary>
        /// Snaps currentTime to a multiple of |adjustmentAmount| and steps once. Step 0.5 at time
        /// 6.3 gives 6.5. Step -0.5 at time 6.3 gives 6.0. Step -0.5 at exactly 6.0 gives 5.5.
        /// </summary>
        private static decimal DetermineNextAmount(decimal adjustmentAmount, decimal maxTimePerSide, decimal currentTime)
        {
            // adjustmentAmount must be nonzero; decimal % by zero throws.
            decimal remainder = currentTime % Math.Abs(adjustmentAmount);

            // A remainder within 0.0001 of zero or of a full step counts as already on a multiple,
            // so rounding noise does not shift a whole step.
            bool nearlyZero = Math.Abs(remainder) < 0.0001m ||
                              Math.Abs(Math.Abs(adjustmentAmount) - remainder) < 0.0001m;

            bool goingDown = adjustmentAmount < 0.0m;

            if (!nearlyZero)
            {
                currentTime -= remainder;
                if (goingDown)
                {
                    currentTime -= adjustmentAmount;
                }
            }

            decimal nextAmount = (currentTime + adjustmentAmount);
            // When going down from above maxTimePerSide, the next time is one step below the
            // maximum instead.
            if (goingDown && currentTime > maxTimePerSide)
            {
                nextAmount = maxTimePerSide + adjustmentAmount;
            }

            return nextAmount;
        }
    }
}
