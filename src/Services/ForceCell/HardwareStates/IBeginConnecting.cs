/*
 * Asynchronous start of connecting, with a waitForCloseToComplete flag that defaults to false.
 */
using System.Threading.Tasks;

namespace Galroza.Services.ForceCell.HardwareStates
{
	public interface IBeginConnecting
	{
		Task BeginConnecting(bool waitForCloseToComplete = false);
	}
}
