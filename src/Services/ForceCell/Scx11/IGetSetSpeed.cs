/*
 * Reads the current movement speed and sets a new one.
 */
using Galroza.Model;

namespace Galroza.Services.ForceCell.Scx11
{
	public interface IGetSetSpeed
	{
		MovementSpeed Speed { get; }

		void SetSpeed(MovementSpeed speed);
	}
}
