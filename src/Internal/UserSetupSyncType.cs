namespace Galroza.Internal;

/// <summary>
///     What a cloud user set-up that just finished syncing was for.
/// </summary>
public enum UserSetupSyncType
{
    /// <summary>
    /// NewUser is the zero value, so an unset field reads as NewUser.
    /// </summary>
    NewUser,
    SyncPastDataUser
}
