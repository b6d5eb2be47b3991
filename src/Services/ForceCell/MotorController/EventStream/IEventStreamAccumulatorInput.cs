/*
 * Entry point for motor controller events, each with a timestamp and an optional numeric detail.
 */
using System;
using Galroza.Services.ForceCell.Model;

namespace Galroza.Services.ForceCell.MotorController.EventStream
{
	public interface IEventStreamAccumulatorInput
	{
		void OnEvent(MotorControllerEventType eventType, DateTime time, double? additionalData = null);
	}
}
