/*
 * Converts a raw load cell read result into a force result, with cancellation.
 */
using System.Threading;

namespace Galroza.Services.ForceCell.LoadCell
{
	internal interface IForceParser
	{
		ForceCellReadResult ParseForce(LoadCellReadResult readResult, CancellationToken token);
	}
}
