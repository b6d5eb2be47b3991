/*
 * Value type that carries either a success result or a failure exception, with WasSuccess telling
 * which of the two is set.
 */
using System;

namespace Galroza.Services.ForceCell.Internal
{
    /// <summary>
    /// Instances come only from FromResult or FromFailure because the constructor is private; a
    /// default(CallResult) instance has WasSuccess false and both values at their defaults.
    /// </summary>
    public struct CallResult<TResult, TFailure>
        where TFailure : Exception
    {
        public TResult Result { get; }
        public TFailure FailureVal { get; }
        public bool WasSuccess { get; }

        private CallResult(TResult result, TFailure failureVal, bool wasSuccess)
        {
            Result = result;
            FailureVal = failureVal;
            WasSuccess = wasSuccess;
        }

        public static CallResult<TResult, TFailure> FromResult(TResult successResult)
        {
            return new CallResult<TResult, TFailure>(successResult, default, true);
        }

        public static CallResult<TResult, TFailure> FromFailure(TFailure failure)
        {
            return new CallResult<TResult, TFailure>(default, failure, false);
        }

        //returns default value for TResult
        public TResult ResultOrDefault(TResult valueIfFailure = default)
        {
            return WasSuccess ? Result : valueIfFailure;
        }

        /// <summary>
        /// Rethrows the stored failure exception when the call did not succeed; on success it
        /// returns without effect.
        /// </summary>
        public void ThrowIfFailure()
        {
            if (!WasSuccess)
            {
                throw FailureVal;
            }
        }
    }
}
