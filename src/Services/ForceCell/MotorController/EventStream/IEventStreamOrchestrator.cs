/*
 * Disposable holder exposing the control side of the event stream.
 */
using System;

namespace Galroza.Services.ForceCell.MotorController.EventStream
{
	public interface IEventStreamOrchestrator : IDisposable
	{
		IEventStreamAccumulatorControl EventStream { get; }
	}
}
