/*
 * Latest force, both as an integer RawForce and as a double.
 */
namespace Galroza.Services.ForceCell.Orchestrator
{
	public interface IForceSource
	{
		int RawForce { get; }

		double Force { get; }
	}
}
