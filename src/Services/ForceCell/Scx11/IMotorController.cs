/*
 * Full motor controller contract. It gathers the movement, home finding, dead-man, sequence,
 * logging and identification interfaces, and adds motion parameters, position, and alarm and
 * emergency-stop state with their change events. Initialize and GetPosition return a CallResult
 * that pairs a value with an exception. Initialize takes an open position, a fast-connect flag,
 * and a progress reporter of current and total steps.
 */
using System;
using Galroza.Model;
using Galroza.Services.ForceCell.DataSource;
using Galroza.Services.ForceCell.Internal;
using Galroza.Services.ForceCell.Model;
using Galroza.Util.NotifyException;

namespace Galroza.Services.ForceCell.Scx11
{
	public interface IMotorController : 
		IDisposable, 
		IExceptionHappened, 
		IWarningHappened, 
		IReaderIdentifier,
		IFindHomeCompatible,
		IGuaranteedMoveCompatible,
		ISetIndexedPosition,
		IKillDeadManSwitch,
		IDeadManWait,
		ILogsRetrievable
	{
		MovementSpeed StartingSpeed { get; }

		decimal AccelerationTime { get; }

		decimal DecelerationTime { get; }

		decimal MaxInchesPerSecond { get; }

		bool IsHomeFound { get; }

		bool CanMove { get; }

		CallResult<decimal, Exception> GetPosition();

		void MoveTo(decimal position);

		CallResult<bool, Exception> Initialize(decimal openPosition, bool useFastConnect, IProgress<(int Current, int Total)> progress);

		event EventHandler<AlarmEventArgs> AlarmStatusChanged;

		bool IsInitialized { get; }

		bool AlarmStatus { get; }

		AlarmReason AlarmReason { get; }

		EstopStatus EstopStatus { get; }

		void CheckEmergencyStop();

		void ClearEmergencyStop();

		event EventHandler<EstopStatusEventArgs> EstopStatusChanged;

		void CheckForAlarm();

		/// <summary>
		/// Lets a new read-write source be swapped in without building a new controller.
		/// </summary>
		void ReplaceDataSource(IDataReadWriteSource newSource);

		void IncreaseRemoteDeadmanTimer();

		void ClearHomeFound();

		event EventHandler<DebugDataEventArgs> DebugData;

		bool IsMoving { get; }
	}
}
