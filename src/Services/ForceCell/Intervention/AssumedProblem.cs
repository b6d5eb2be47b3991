/*
 * Assumed causes behind a connection or hardware failure, covering Laurel, load cell, motor
 * controller, remote, Bluetooth and COM port cases. The last two names are aliases rather than new
 * values.
 */
namespace Galroza.Services.ForceCell.Intervention
{
    public enum AssumedProblem
    {
        EarlierHardwareNoSourceFound,
        LaurelOnlyNoComPort,
        LaurelOnlyUnableToRead,
        ComPortsChanged,
        MotorControllerNoComPort,
        MachineHasNoPower,
        NoComPortsAtAll,
        MotorControllerElectricalInterference,
        LoadCellNoComPort,
        LoadCellUnableToRead,
        LoadCellElectricalInterference,
        UncategorizedProblem,
        BluetoothOpening,
        RememberedBluetoothDoesNotExist,
        RemoteNotPluggedIn,
        HomeFindingRequired,
        Rs232MotorControllerNoComPort,
        Rs232MotorControllerUnableToRead,
        RemoteRequiresComputerRestart,
        /// <summary>
        /// Aliases share their target's value, so ControllerNeedsRestart equals
        /// RemoteRequiresComputerRestart; a switch listing both an alias and its target will not
        /// compile because the case labels duplicate.
        /// </summary>
        ControllerNeedsRestart = RemoteRequiresComputerRestart,
        ControllerNotConnected = RemoteNotPluggedIn
    }
}
