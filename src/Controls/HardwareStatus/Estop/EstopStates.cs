/*
 * Holds one shared BasicTextState for each e-stop situation, created once when the class is first
 * used and reused after that. The two entries whose main text starts with "E-STOP: working" and
 * adds a second "Status: unknown" line cover a motor that is connecting or disconnected after the
 * e-stop had already been confirmed to work.
 */
using Galroza.Services.ForceCell.HardwareStates;

namespace Galroza.Controls.HardwareStatus.Estop
{
    internal static class EstopStates
    {
        internal static IHardwareStatus GoodToGo { get; } = BasicTextState.Create("E-STOP: working", "");
        internal static IHardwareStatus MotorConnecting { get; } = BasicTextState.Create("E-STOP: status unknown", "Motor is connecting");
        internal static IHardwareStatus MotorConnectingAgain { get; } = BasicTextState.Create("E-STOP: working\nStatus: unknown", "The motor is connecting, but the e-stop was confirmed to be working");
        internal static IHardwareStatus MotorConnectionError { get; } = BasicTextState.Create("E-STOP: status unknown", "Not connected to the motor");
        internal static IHardwareStatus MotorConnectionErrorButInitialized { get; } = BasicTextState.Create("E-STOP: working\nStatus: unknown", "Motor is not connected, but the e-stop was confirmed to be working");
    }
}
