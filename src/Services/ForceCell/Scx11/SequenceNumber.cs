/*
 * Which motor sequence is in use, with None as the zero default.
 */
namespace Galroza.Services.ForceCell.Scx11
{
	internal enum SequenceNumber
	{
		None,
		HomeFinding,
		GuaranteedMove,
		RemoteMove,
		DeadManWait,
		IncreaseRemoteDeadmanWait
	}
}
