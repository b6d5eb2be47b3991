/*
 * Date and set descriptions of one workout.
 */
using System;

namespace Galroza.Services.DataSync.Services.PastData
{
	public class LastWorkout
	{
		public DateTime Date { get; set; }
		public string[] SetsPerformed { get; set; }
	}
}
