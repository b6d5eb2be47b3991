/*
 * HardwareNotReady, SingleReadTimedOut and ExceptionWhenReading count as hardware errors; every
 * other ReadError value does not.
 */
namespace Galroza.Services.ForceCell.LoadCell
{
  internal static class ReadErrorExtensions
  {
    internal static bool IsHardwareError(this ReadError error)
    {
      switch (error)
      {
        case ReadError.HardwareNotReady:
        case ReadError.SingleReadTimedOut:
        case ReadError.ExceptionWhenReading:
          return true;
        default:
          return false;
      }
    }
  }
}
