/*
 * The two hardware pieces handled: the load cell and the motor controller.
 */
namespace Galroza.Services.ForceCell
{
    public enum HardwarePiece
    {
        LoadCell,
        MotorController
    }
}
