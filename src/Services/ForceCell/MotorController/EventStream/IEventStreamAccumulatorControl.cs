namespace Galroza.Services.ForceCell.MotorController.EventStream
{
	/// <summary>
	///     Has output, so the data source (ex: exercise report) can call Reset() (and other UI control methods)
	/// </summary>
	public interface IEventStreamAccumulatorControl : IEventStreamAccumulatorOutput
	{
		/// <summary>
		/// Accumulation is switched on and off separately from Reset.
		/// </summary>
		void StartAccumulating();

		void StopAccumulating();

		void Reset();
	}
}
