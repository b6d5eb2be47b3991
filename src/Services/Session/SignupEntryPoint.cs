namespace Galroza.Services.Session
{
    /// <summary>
    ///     Where a client sign-up was started from, so that backing out of it returns there.
    /// </summary>
    public enum SignupEntryPoint
    {
        /// <summary>
        /// SessionManager holds the value last given to SigningUpFrom.
        /// </summary>
        LocalSignup,
        SingleUserClientLogin,
        StartSessionAfterFailedLocalSignupAttempt
    }
}
