/*
 * Which step the PIN screen is in: logging in, creating a PIN, or confirming it.
 */
namespace Galroza.ViewModels
{
    public enum PinScreenMode
    {
        Login,
        Create,
        ConfirmCreate
    }
}
