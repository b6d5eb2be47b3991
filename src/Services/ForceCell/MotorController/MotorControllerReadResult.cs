/*
 * Builds the result of one motor controller position read through one of three factories:
 * cancellation, failed call or successful call. FromCallResult chooses failure or success from the
 * call result's WasSuccess flag. Each factory fills every property and stamps ReadingTime with the
 * local time at creation. Setters are private, so callers can only read a result.
 */
using Galroza.Services.ForceCell.Internal;
using Galroza.Services.ForceCell.Orchestrator;
using System;

namespace Galroza.Services.ForceCell.MotorController
{

	public struct MotorControllerReadResult : IReadResult
    {
	    internal static MotorControllerReadResult FromCancellation()
	    {
		    return new MotorControllerReadResult
		    {
			    DidRead = false,
			    Cancelled = true,
			    HardwareError = false,
			    Diagnostics = "Reading Cancelled",
			    Position = 0.0m,
			    ReadingTime = DateTime.Now
		    };
	    }

        /// <summary>
        /// True only on the successful-reading path; callers raise NewReading and tally only when
        /// it is set.
        /// </summary>
        public bool DidRead { get; private set; }
        public bool HardwareError { get; private set; }
        public string Diagnostics { get; private set; }
        public bool Cancelled { get; private set; }
        public DateTime ReadingTime { get; private set; }
	    public decimal Position { get; private set; }

		/// <summary>
		/// A failed call keeps only the exception's Message in Diagnostics, and Position is forced
		/// to zero.
		/// </summary>
		internal static MotorControllerReadResult FromCallResult(CallResult<decimal, Exception> callResult)
	    {
		    if (!callResult.WasSuccess)
		    {
			    return FromFailedReading(callResult.FailureVal);
		    }
		    return FromSuccessfulReading(callResult.Result);
	    }

	    private static MotorControllerReadResult FromFailedReading(Exception failureReason)
	    {
		    return new MotorControllerReadResult
		    {
				DidRead = false,
				Cancelled = false,
				HardwareError = true,
				ReadingTime = DateTime.Now,
				Diagnostics = "An error occurred while reading from the Motor Controller: " + failureReason.Message,
				Position = 0.0m
		    };
	    }

	    private static MotorControllerReadResult FromSuccessfulReading(decimal position)
	    {
		    return new MotorControllerReadResult
		    {
			    DidRead = true,
			    Cancelled = false,
			    HardwareError = false,
			    Diagnostics = "",
			    Position = position,
			    ReadingTime = DateTime.Now,
		    };
	    }
	}
}
