/*
 * Sets how many tries Retry makes and how long it pauses between them.
 */
using System;

namespace Galroza.Util
{
    public class RetryOptions
    {
        /// <summary>
        /// Each read creates a new instance, so a caller that changes it leaves the defaults
        /// unchanged.
        /// </summary>
        public static RetryOptions Default => new RetryOptions { NumTries = 5, RetryInterval = TimeSpan.FromSeconds(1) };

        public static RetryOptions DefaultFiveSecondInterval => new RetryOptions { NumTries = 5, RetryInterval = TimeSpan.FromSeconds(5) };

        public int NumTries { get; set; }

        public TimeSpan RetryInterval { get; set; }
    }
}
