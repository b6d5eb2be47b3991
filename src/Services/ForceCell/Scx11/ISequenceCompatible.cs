/*
 * Sequence hooks: an event for notifications, an end signal, a write-only periodic action, and a
 * soft stop.
 */
using System;

namespace Galroza.Services.ForceCell.Scx11
{
	public interface ISequenceCompatible
	{
		event EventHandler<MotorControllerEventArgs> EventHappened;

		void SequenceEnded();

		Action PeriodicUpdateAction { set; }

		void SoftStop();
	}
}
