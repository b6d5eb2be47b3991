/*
 * Lists alarm causes; most later names reuse the values of earlier ones.
 */
namespace Galroza.Services.ForceCell.Scx11
{
	public enum AlarmReason
	{
		None,
		PanicStop,
		DriverAlarm,
		Unknown,
		NoAlarm = None,
		EStop = PanicStop,
		ExceededCurrentSafetyThreshold = DriverAlarm,
		/// <summary>
		/// Unknown is 3, so this takes the new value 4.
		/// </summary>
		ExceededTensionSafetyThreshold = Unknown + 1
	}
}
