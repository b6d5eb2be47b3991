/*
 * Drives a motion controller through a text command console on a replaceable IDataReadWriteSource,
 * covering setup, speed, position, moves, onboard sequences, alarms and e-stop state. Public
 * operations run inside WrappedRun, which holds one lock and turns exceptions into a failed
 * CallResult plus an OnException event. Each command is written with WriteCommand and answered
 * through EnhancedReadUntilExpected, which strips alarm text and "{{...}}" event markers from the
 * stream, queues the events and keeps unread text for the next read. Parsing then depends on the
 * cached verbose state, because verbose replies carry "NAME=" prefixes and unit suffixes.
 * Initialize must run before anything else, and GetScx11Source hands out one shared instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Galroza.Services.ForceCell.Jank;
using Galroza.Model;
using Galroza.Services.ForceCell.DataSource;
using Galroza.Services.ForceCell.Internal;
using Galroza.Services.ForceCell.Model;
using Galroza.Services.ForceCell.MotorController;
using Galroza.Util;
using Galroza.Util.Exceptions;
using Galroza.Util.NotifyException;

namespace Galroza.Services.ForceCell.Scx11
{
	/// <summary>
	/// The state fields (verbose flags, queued events, read leftovers, sequence flag, cached speed
	/// and units) are shared by every call on the single instance. They are touched under
	/// _lockObject whenever the caller entered through WrappedRun.
	/// </summary>
	public class Scx11Source : LoggerAwareBase,
		IMotorController,
		IDisposable,
		IExceptionHappened,
		IWarningHappened,
		IReaderIdentifier,
		IFindHomeCompatible,
		IGetSetSpeed,
		ISequenceCompatible,
		IGuaranteedMoveCompatible,
		ISetIndexedPosition,
		IKillDeadManSwitch,
		IDeadManWait,
		ILogsRetrievable
	{
		#region Instance/Construction/Destruction Code

		/// <summary>
		/// Holds the SequenceBase started by FindHome or GuaranteedMove so that Dispose can dispose
		/// it. SequenceEnded sets it back to null.
		/// </summary>
		private IDisposable _runningSequence;
		/// <summary>
		/// Created lazily by GetScx11Source. Later calls reuse this object and only swap its data
		/// source.
		/// </summary>
		private static Scx11Source _instance;
		private IDataReadWriteSource _dataSource;

		/// <summary>
		/// The constructor is private, so instances come only from GetScx11Source. It tags every
		/// log line with the class prefix.
		/// </summary>
		private Scx11Source(IJankLogger logger) : base(logger)
		{
			LogLinePrefix = "[Scx11Source]" + LogLinePrefix;
		}

		/// <summary>
		/// Only the field changes. Cached values such as _isVerbose, _verboseKnown, _maxScx11Speed,
		/// UserUnit and _leftOversFromLastRead keep whatever they held for the previous source.
		/// </summary>
		void IMotorController.ReplaceDataSource(IDataReadWriteSource source)
			=> _dataSource = source;

		/// <summary>
		/// The first time we construct this, the OS Loop might not be running.
		/// This is the first thing that's *required* to make these things do anything...
		/// </summary>
		public CallResult<bool, Exception> Initialize(decimal homePosition, bool useFastConnect, IProgress<(int Current, int Total)> progress)
		{
			// The fast path skips the soft stop, the abort, the sequence verification and the
			// e-stop input check. It keeps a previously read UserUnit and normalizes the speed. It
			// ends with RectifyRunningState so that IsMoving and move events agree with what the
			// controller reports.
			var initAction = useFastConnect ? (Action)(() =>
			{
				EnsureNotEditingSequence();
				EnableVerboseDisableEcho();
				UserUnit ??= ReadUserUnits(); //User units only available in verbose
				InitializeSpeed();

				CheckForAlarm();
				progress.Report((60, 100));
				// Returning early here is not an exception, so WrappedRun still reports success
				// while IsInitialized stays false. Callers must look at AlarmStatus as well as the
				// result.
				if (AlarmStatus)
					return;
				
				// This can take a ~1s on the order of "Ok" the controller
				EnsureOsLoopRunning();
				progress.Report((70, 100));

				IsInitialized = true;
				CheckEmergencyStop();
				progress.Report((80, 100));
				// Home state is read only when the e-stop is clear. Otherwise IsHomeFound keeps
				// its value, which OnEstopStatusChanged may already have cleared through
				// ClearHomeFound.
				if (EstopStatus == EstopStatus.NotTriggered)
					CheckHomeFinding();
				RectifyRunningState();
				progress.Report((99, 100));
			}) : FullInitialize;

			// Both paths run under WrappedRun, so a timeout or parse failure anywhere in setup
			// becomes a failed CallResult and an OnException event rather than a thrown exception.
			return WrappedRun(initAction, "initialize the motor controller");

			// The full path stops motion, aborts any running sequence and clears R and V. It then
			// writes the retract position, verifies or rewrites every onboard sequence, blanks the
			// e-stop input, starts osloop, and finally reads e-stop and home state.
			void FullInitialize()
			{
				// This thing gets into a funky state sometimes with ESC triggering stuff
				AddLogLine("Initializing SCX11 Motion Controller");
				EnsureNotEditingSequence();
				EnableVerboseDisableEcho();
				progress.Report((43, 100));
				
				// We might have a sequence running while we're connecting
				SoftStop();
				EnsureNoSequenceRunning();
				// Unlike the fast path, this always re-reads the units, so a changed UU setting on
				// the device is picked up.
				UserUnit = ReadUserUnits(); //User units only available in verbose
				InitializeSpeed();
				progress.Report((46, 100));
				// The R and V registers are zeroed here, and ClearRunningState throws if either
				// one reads back nonzero.
				ClearRunningState();

				//Set Home Thing!
				SetIndexedPosition(OnboardVariables.RetractPositionIndex, homePosition);

				//Check on failure to set speed, and don't proceed if there is one!
				
				CheckForAlarm();
				// This check comes before any sequence is rewritten. An alarm leaves the sequences
				// untouched and IsInitialized false.
				if(AlarmStatus)
					return;
				
				// Each name is the program name passed to the controller's "list" and "edit"
				// commands by CheckSequenceContents and WriteSequence. The expected text comes
				// from OnboardVariables.
				OnboardSequence estopSequence = new OnboardSequence("estop", OnboardVariables.EstopSequenceData());
				OnboardSequence deadmanWaitSequence = new OnboardSequence("deadwait", OnboardVariables.DeadManWaitSequenceData());
				
				OnboardSequence homeFinding = new OnboardSequence("arxhome", OnboardVariables.HomeFindingSequenceData());
				OnboardSequence guaranteedMove = new OnboardSequence("arxmove", OnboardVariables.GuaranteedMoveSequenceData());
				OnboardSequence remoteMove = new OnboardSequence("remotemove", OnboardVariables.RemoteMoveSequenceData());
				OnboardSequence oslSequence = new OnboardSequence("osloop", OnboardVariables.OsLoopSequenceData());
				OnboardSequence configSequence = new OnboardSequence("config", OnboardVariables.ConfigSequenceData());
				OnboardSequence increaseWaitSequence = new OnboardSequence("rdwaitinc", OnboardVariables.IncreaseRemoteDeadmanWaitData());

				var sw = new Stopwatch();
				sw.Start();
				// The sequences are checked in this order. The callback reports its progress value
				// only when a rewrite is about to happen, while the Report after each call always
				// runs. Any verification or write failure throws and stops the remaining
				// sequences.
				EnsureSequenceExists(estopSequence, () => progress.Report((49, 100)));
				progress.Report((52, 100));
				EnsureSequenceExists(deadmanWaitSequence, () => progress.Report((55, 100)));
				progress.Report((58, 100));
				EnsureSequenceExists(homeFinding, () => progress.Report((61, 100)));
				progress.Report((64, 100));
				EnsureSequenceExists(guaranteedMove, () => progress.Report((67, 100)));
				progress.Report((70, 100));
				EnsureSequenceExists(remoteMove, () => progress.Report((73, 100)));
				progress.Report((76, 100));
				EnsureSequenceExists(increaseWaitSequence, () => progress.Report((79, 100)));
				progress.Report((82, 100));
				EnsureSequenceExists(oslSequence, () => progress.Report((85, 100)));
				progress.Report((88, 100));
				EnsureSequenceExists(configSequence, () => progress.Report((91, 100)));
				progress.Report((94, 100));
				sw.Stop();

				Logger.AddLog($"Ensured sequences exist in: {sw.Elapsed.TotalMilliseconds:F1}ms");

				// Changed means the pending inpstop value was rewritten to 0, and SaveParameters
				// then stores the parameters. Reset means either the current or the pending value
				// was nonzero, which requires a device reset.
				var blanked = EnsureEstopInputBlanked();
				if (blanked.Changed)
					SaveParameters();
				if (blanked.Reset)
				{
					// After the reset the whole full initialization runs again from the top. When
					// that nested pass returns, this outer pass continues with the osloop, e-stop
					// and home steps below.
					ResetConnection();
					
					//This leads to recursion anyway
					FullInitialize();
				}
				
				progress.Report((97, 100));
				// The osloop program is started only if SIGRUN reads 0. The sequences have all
				// been verified by this point.
				EnsureOsLoopRunning();
				progress.Report((98, 100));

				IsInitialized = true;

				CheckEmergencyStop();
				progress.Report((99, 100));
				if (EstopStatus == EstopStatus.NotTriggered)
					CheckHomeFinding();
			}
		}
		#endregion

		#region Internal Commands

		/// <summary>
		/// Reconciles local flags with the controller after a fast connect. If R reads 2 and Z also
		/// reads 2, a synthetic "END MOVE" is dispatched, which _eventMap turns into
		/// FinishedRemoteMove. If R reads 0 and SIGMOVE reads 0, IsMoving is cleared. Any other R
		/// value leaves state unchanged.
		/// </summary>
		private void RectifyRunningState()
		{
			//Catch sequence hanging while moving
			var searchCommand = "R";
			var prefix = "R=";
			var sequenceRunning = SendCommandThenReadNumberRetrying(searchCommand, prefix, NumericResponseType.Number);

			if (sequenceRunning == 2)
			{
				//Catch end move not being received (edge case 1)
				searchCommand = "Z";
				prefix = "Z=";
				if ((int)SendCommandThenReadNumberRetrying(searchCommand, prefix, NumericResponseType.Number) == 2)
				{
					DispatchEvent("END MOVE");
				}
			}

			if (sequenceRunning == 0)
			{
				//Catch "deceleration" hang while moving (edge case 2)
				searchCommand = "SIGMOVE";
				prefix = "SIGMOVE=";
				if (SendCommandThenReadNumberRetrying(searchCommand, prefix, NumericResponseType.Number) == 0)
				{
					IsMoving = false;
				}
			}
		}

		/// <summary>
		/// Writes 0 to R and then to V, parsing each echo. A value other than 0 throws
		/// ShouldNeverHappenException, which makes the whole FullInitialize fail.
		/// </summary>
		private void ClearRunningState()
		{
			var clearSequenceRunning = $"R = {0}";
			decimal actual = SendCommandThenReadNumberRetrying(clearSequenceRunning, "R=", NumericResponseType.Number);
			if (actual != 0)
			{
				throw new ShouldNeverHappenException($"Tried to reset the sequence running status variable which should have resulted in a '{0}' but ended up with a '{actual}'");
			}

			var clearDeadmanTimer = "V = 0";
			decimal timer = SendCommandThenReadNumberRetrying(clearDeadmanTimer, "V=", NumericResponseType.Number);
			if (timer != 0)
			{
				throw new ShouldNeverHappenException(
						$"Tried to reset the remote move deadman timer variable which have resulted on a '0' but ended up with a '{timer}'");
			}
		}

		/// <summary>
		/// The prompt read after "run osloop" is not checked. A timeout there is ignored, and
		/// initialization carries on.
		/// </summary>
		private void EnsureOsLoopRunning()
		{
			const string command = "SIGRUN";
			const string preamble = "SIGRUN=";
			if (SendCommandThenReadNumberRetrying(command, preamble, NumericResponseType.Number) == 0)
			{
				_dataSource.WriteCommand("run osloop");
				_dataSource.ReadUntilExpected(">", 1, ReadingTimeoutInMs);
			}
		}

		/// <summary>
		/// A reset can take much longer than a normal command, so it waits up to 10 s for the
		/// prompt.
		/// </summary>
		private void ResetConnection()
		{
			_dataSource.WriteCommand("reset");
			_dataSource.ReadUntilExpected(">", 1, 10000);
		}

		/// <summary>
		/// First writes 0 to M, B and V with read-back verification, each of which turns verbose
		/// on. M=0 is the same write that ClearHomeFound uses. It then sends saveprm, waits for
		/// SavePrompt, confirms with Y and allows 10 s for the store to finish.
		/// </summary>
		private void SaveParameters()
		{
			SendCommandThenReadBackVerifiedNumber($"M=0", 0, "M=", NumericResponseType.Number);

			SendCommandThenReadBackVerifiedNumber($"B=0", 0, "B=", NumericResponseType.Number);

			SendCommandThenReadBackVerifiedNumber($"V=0", 0, "V=", NumericResponseType.Number);
			_dataSource.WriteCommand("saveprm");
			_dataSource.ReadUntilExpected(SavePrompt, 1, ReadingTimeoutInMs);
			_dataSource.WriteCommand("Y");
			_dataSource.ReadUntilExpected(">", 1, 10000);
		}

		/// <summary>
		/// Traced examples for inpstop replies: "0(0)" gives (false, false); "1(0)" gives (false,
		/// true) and the device is only reset; "0(1)" writes inpstop = 0 and gives (true, true), so
		/// the parameters are saved and the device is reset.
		/// </summary>
		private (bool Changed, bool Reset) EnsureEstopInputBlanked()
		{
			var results = WrappedRun(() =>
			{
				var (incomingValue, futureValue) = SendCommandAndReadCurrentAndFutureValues("inpstop");
				var changed = false;
				var reset = false;

				if (futureValue != 0)
				{
					SendCommandAndReadCurrentAndFutureValues("inpstop = 0");
					changed = true;
					reset = true;
				}

				if (incomingValue != 0)
				{
					reset = true;
				}

				return (changed, reset);
			}, "Making sure the E-STOP input is blanked");

			return results.Result;
		}

		/// <summary>
		/// Takes the first "digits(digits)" pair in the reply, for example "...1(0)..." gives (1,
		/// 0). The pattern allows no sign or decimal point, so any other form throws
		/// ShouldNeverHappenException. The prompt wait allows 3 s.
		/// </summary>
		private (int IncomingValue, int FutureValue) SendCommandAndReadCurrentAndFutureValues(string commandToSend)
		{
			_dataSource.WriteCommand(commandToSend);
			var status = EnhancedReadUntilExpected(">", timeout: 3000);

			var regex = new Regex(@"(\d+)\((\d+)\)");
			var match = regex.Match(status);
			if (match.Success)
			{
				return (int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value));
			}

			// ReSharper disable once NotResolvedInText
			throw new ShouldNeverHappenException("Got back: " + status + " when checking for value of " + commandToSend);
		}

		/// <summary>
		/// ABORT is sent only when SIGRUN is nonzero. Its reply is read to the prompt but not
		/// inspected.
		/// </summary>
		private void EnsureNoSequenceRunning()
			=> WrappedRun(() =>
			{
				const string command = "SIGRUN";
				const string preamble = "SIGRUN=";
				if (SendCommandThenReadNumberRetrying(command, preamble, NumericResponseType.Number) != 0)
				{
					_dataSource.WriteCommand("ABORT");
					EnhancedReadUntilExpected(">", timeout: ReadingTimeoutInMs);
				}
			}, "Making sure a sequence isn't running");
		#endregion

		#region Sequence Handling/Writing
		/// <summary>
		/// A matching sequence is only logged with its elapsed time. On a mismatch, doBeforeWriting
		/// runs once, then up to 5 write attempts follow. The first write that succeeds is
		/// re-verified, and any remaining mismatch throws at once instead of retrying. Five failed
		/// writes also throw.
		/// </summary>
		private void EnsureSequenceExists(OnboardSequence sequence, Action doBeforeWriting)
		{
			Logger.AddLog($"Ensuring {sequence.Name} exists and is up to date");
			var sw = new Stopwatch();
			sw.Start();

			Logger.AddLog("Making sure we're not editing a sequence");
			EnsureNotEditingSequence();

			var (checkSucceeded, matches) = CheckSequenceContentsRetrying(sequence);
			if (!checkSucceeded)
			{
				sw.Stop();
				throw new ShouldNeverHappenException($"Could not verify contents: {sequence.Name}. Spent {sw.ElapsedMilliseconds}ms figuring this out");
			}
			if (!matches)
			{
				Logger.AddLog("Sequence contents don't match up.  Rewriting it.");
				doBeforeWriting();

				// Only a write reported as failed by WriteSequence leads to another attempt.
				// Exceptions from the writes themselves propagate straight out.
				for (int i = 0; i < 5; i++)
				{
					var (didWrite, reason) = WriteSequence(sequence);
					if (didWrite)
					{
						(checkSucceeded, matches) = CheckSequenceContentsRetrying(sequence);
						if (!checkSucceeded)
						{
							// ReSharper disable once NotResolvedInText
							throw new ShouldNeverHappenException("Could not verify contents of: " + sequence.Name + " after rewriting it.");
						}
						if (!matches)
						{
							// ReSharper disable once NotResolvedInText
							throw new ShouldNeverHappenException("Contents of: " + sequence.Name + " still do not match what is expected even after re-writing it");
						}
						return;
					}

					Logger.AddLog("Could not write sequence: " + sequence.Name + ": " + reason);
				}

				// ReSharper disable once NotResolvedInText
				throw new ShouldNeverHappenException("Could not rewrite sequence: " + sequence.Name + ". Failed after 5 attempts!");
			}
			sw.Stop();

			Logger.AddLog($"Spent {sw.ElapsedMilliseconds}ms making sure sequence {sequence.Name} exists");
		}

		/// <summary>
		/// Makes up to 11 checks (1 plus 10 retries). It retries only while Success is false, so a
		/// definite mismatch (true, false) returns immediately.
		/// </summary>
		private (bool Success, bool Match) CheckSequenceContentsRetrying(OnboardSequence sequence)
		{
			var (success, match) = CheckSequenceContents(sequence);
			for (var attempt = 0; !success && attempt < 10; attempt++)
			{
				Logger.AddLog("Sequence check failed.  Checking again...");
				(success, match) = CheckSequenceContents(sequence);
			}

			return (success, match);
		}

		/// <summary>
		/// Sends "list" and waits up to 3 s for "\r\n&gt;". A timeout or any exception inside gives
		/// (false, false), which the retrying caller treats as "try again". A wrong line count or
		/// any differing line gives (true, false).
		/// </summary>
		private (bool Success, bool Match) CheckSequenceContents(OnboardSequence sequence)
			=> WrappedRun(() =>
			{
				Logger.AddLog("Checking line by line to see if the contents of " + sequence.Name + " match what we expect");
				_dataSource.WriteCommand("list " + sequence.Name);

				var (worked, consoleStuff) = _dataSource.ReadUntilExpected("\r\n>", 1, 3000);
				if (!worked)
				{
					Logger.AddLog("Timed out while trying to read the data from the sequence.");
					return (false, false);
				}

				var cleanedConsoleStuff = CleanUpResponse(consoleStuff);
				// The listing is split on CRLF only, while the expected text accepts any
				// line-ending style. Both drop empty entries, so blank lines never count toward
				// the line comparison.
				var cleanedArray = cleanedConsoleStuff.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
				var expectedArray = sequence.Content.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);

				if (cleanedArray.Length != expectedArray.Length)
				{
					Logger.AddLog($"{sequence.Name} is supposed to have {expectedArray.Length} but has {cleanedArray.Length}");
					Logger.AddLog("Sequence is supposed to look like this:");
					Logger.AddLog(sequence.Content ?? "");
					return (true, false);
				}

				for (var i = 0; i < cleanedArray.Length ; i++)
				{
					// Each listed line has its first 6 characters dropped as the line-number
					// column before trimming. A listed line shorter than 6 characters makes
					// Substring throw, which WrappedRun turns into (false, false).
					const int offsetForLineNumbers = 6;
					var cleanedObserved = cleanedArray[i].Substring(offsetForLineNumbers).Trim();

					var trimmed = expectedArray[i].Trim();
					if (cleanedObserved != trimmed)
					{
						Logger.AddLog($"Line: {i + 1} doesn't match up.  It's supposed to be '{trimmed}' but is instead '{cleanedObserved}'");
						return (true, false);
					}
				}
				Logger.AddLog(sequence.Name + " checks out!  No need to write it again!");
				return (true, true);
			}, "Checking the version of sequence: " + sequence.Name)
				.ResultOrDefault((false, false));
		#endregion

		#region IMotorController Interface
		/// <summary>
		/// Set only by Initialize. Nothing in this class sets it back to false.
		/// </summary>
		public bool IsInitialized { get; private set; }
		
		/// <summary>
		/// M reading exactly 1 means home is found. Each time that is true, SetupTurnarounds
		/// rewrites the starting speed and the acceleration and deceleration times.
		/// </summary>
		public void CheckHomeFinding()
			=> WrappedRun(() =>
			{
				const string command = "M";
				const string preamble = "M=";
				IsHomeFound = SendCommandThenReadNumberRetrying(command, preamble, NumericResponseType.Number) == 1;
				if (IsHomeFound)
					SetupTurnarounds();
			}, "check home finding");

		/// <summary>
		/// IN8 reading 0 sets Triggered and skips the B check. Otherwise B decides: 0 gives
		/// NotTriggered, and any other value gives TriggeredSoftware. Both non-clear states block
		/// CanMove.
		/// </summary>
		public void CheckEmergencyStop()
			=> WrappedRun(() =>
			{
				const string command = "IN8";
				const string preamble = "IN8=";
				if (SendCommandThenReadNumberRetrying(command, preamble, NumericResponseType.Number) == 0)
				{
					OnEstopStatusChanged(EstopStatus.Triggered);
					return;
				}

				//Using this logic violates locks because its
				//nested within the same wrapped run...
				//but this situation is known to be OK...
				const string mCommand = "B";
				const string preamble2 = "B=";
				var tryM = SendCommandThenReadNumberRetrying(mCommand, preamble2, NumericResponseType.Number);
				var estopStatus = (tryM == 0) ? EstopStatus.NotTriggered : EstopStatus.TriggeredSoftware;
				OnEstopStatusChanged(estopStatus);

			}, "check for whether the e-stop is triggered");

		public bool IsHomeFound { get; private set; }

		/// <summary>
		/// Each read goes through InitializeMaxSpeed. That means a device round trip on every read
		/// until a positive value has been cached.
		/// </summary>
		public decimal MaxInchesPerSecond => InitializeMaxSpeed();
		
		// The speed stored by the scx11 is actually user-unit/sec.
		// the speed output by the scx11 is the user unit per second.
		// so we can just read the speed and store it.
		// Since this is memoized, this is OK to do,
		// since the speed only gets set through us, anyway.
		private decimal _maxScx11Speed;
		/// <summary>
		/// Returns the cache when it is above 0. Otherwise it reads POS[99], and if that is 0 it
		/// writes the same value as DefaultMaxSpeed and uses the echo. A successful read is cached,
		/// but a cached 0 is re-read next time. A failed read returns DefaultMaxSpeed without
		/// caching, so the next call tries the device again.
		/// </summary>
		private decimal InitializeMaxSpeed()
		{
			if (_maxScx11Speed > 0)
			{
				return _maxScx11Speed;
			}

			var maybeSpeed = WrappedRun(() =>
			{
				var command = "POS[99]";
				var prefix = "POS[99]=";
				var maxSpeed = SendCommandThenReadNumberRetrying(command, prefix, NumericResponseType.Number);
				// the device will return zero if the variable has never been set before...
				if (maxSpeed == 0)
				{
					command = FormattableString.Invariant($"POS[99] = {0.315M}");
					prefix = "POS[99]=";
					maxSpeed = SendCommandThenReadNumberRetrying(command, prefix, NumericResponseType.Number);
				}

				return maxSpeed;
			}, "initialize max speed for the motor controller");

			if (maybeSpeed.WasSuccess)
			{
				_maxScx11Speed = maybeSpeed.Result;
				return _maxScx11Speed;
			}

			// If for some reason something goes wrong horribly
			return DefaultMaxSpeed;
		}

		/// <summary>
		/// Echo is turned off first and its prompt is consumed. EnableVerbose then writes VERBOSE=1
		/// unless the cached flags already say verbose is on.
		/// </summary>
		private void EnableVerboseDisableEcho()
		{
			AddLogLine("Turning Echo Off");
			_dataSource.WriteCommand("echo 0");
			AddLogLine($"Reading second chunk: '{_dataSource.ReadUntilExpected(">", 1, ReadingTimeoutInMs)}'");

			EnableVerbose();
		}

		/// <summary>
		/// Refreshes M first. If home is already found, the callback gets true at once, still
		/// inside the lock. Otherwise a HomeFindingSequence is stored in _runningSequence and
		/// started, and it drives the callback.
		/// </summary>
		public void FindHome(IMotorControllerState stateMachine, Action<bool> onHomeFound)
		{
			WrappedRun(() =>
			{
				CheckHomeFinding();
				if (IsHomeFound)
				{
					onHomeFound(true);
				}
				else
				{
					SequenceBase homeFindingSequence = new HomeFindingSequence(stateMachine, onHomeFound);
					_runningSequence = homeFindingSequence;
					homeFindingSequence.Run();
				}
			}, "run the home finding sequence");
		}

		/// <summary>
		/// Sets starting speed 0, acceleration time 0.025 and deceleration time 0.025. Each setter
		/// rethrows on failure through ThrowIfFailure, so this outer WrappedRun reports the first
		/// failure and skips the later steps.
		/// </summary>
		private void SetupTurnarounds()
			=> WrappedRun(() =>
			{
				SetStartingSpeed(MovementSpeed.FromInchesPerSecond(0.000M, MaxInchesPerSecond));

				SetAccelerationTime(0.025M);
				SetDecelerationTime(0.025M);
			}, "Setting up turnarounds");

		// Required command for the SCX11!
		public void RunHomeFindingSequence()
			=> WrappedRun(() => RunSequence(SequenceNumber.HomeFinding), "run home finding sequence");

		#region Alarm Stuff
		public event EventHandler<AlarmEventArgs> AlarmStatusChanged;
		public event EventHandler<EstopStatusEventArgs> EstopStatusChanged;

		/// <summary>
		/// After ALMCLR, CheckForAlarm re-reads the code. AlarmStatusChanged fires only if the
		/// status actually flipped.
		/// </summary>
		public void ClearAlarm()
			=> WrappedRun(() =>
			{
				_dataSource.WriteCommand("ALMCLR");
				EnhancedReadUntilExpected(">", timeout: ReadingTimeoutInMs);
				CheckForAlarm();
			}, "clear the alarm");

		/// <summary>
		/// C# lock is reentrant for the same thread, so the many nested WrappedRun calls in this
		/// class do not deadlock. Each exception raises OnException with the message "An error
		/// occurred while trying to ..." and returns a failure. Void wrappers that ignore the
		/// result therefore swallow the error after the event.
		/// </summary>
		private CallResult<TResult, Exception> WrappedRun<TResult>(Func<TResult> funcToRun, string thingToAttempt)
		{
			lock (_lockObject)
			{
				try
				{
					return CallResult<TResult, Exception>.FromResult(funcToRun());
				}
				catch (Exception e)
				{
					OnException?.Invoke(this, new NotifyExceptionEventArgs($"An error occurred while trying to {thingToAttempt}", e));
					return CallResult<TResult, Exception>.FromFailure(e);
				}
			}
		}

		/// <summary>
		/// Adapts an Action to the generic overload. Success is reported as true.
		/// </summary>
		private CallResult<bool, Exception> WrappedRun(Action action, string thingToAttempt)
			=> WrappedRun(() =>
			{
				action();
				return true;
			}, thingToAttempt);
		

		/// <summary>
		/// Events stay queued during the check so none fire halfway through, and the finally block
		/// re-enables and flushes them even when the check throws. Verbose is switched off, so the
		/// raw ALM reply is the code, and it stays off until EnableVerbose runs. A non-"00" code is
		/// read a second time and the second reading decides, for example "6E" then "6E" gives an
		/// alarm with reason DriverAlarm. A "00" code only matters if an alarm was set before.
		/// </summary>
		public void CheckForAlarm()
			=> WrappedRun(() =>
					{
						DisableEvents();
						try
						{
						DisableVerbose();
						string searchCommand = "ALM";

						_dataSource.WriteCommand(searchCommand);
						var info = EnhancedReadUntilExpected(">", false);
						var alarmCode = CleanUpResponse(info);

						//Required behavior; SCX11 Software 1.02 will not flicker output if already in XX state; replicating EX-710-2 behavior here.
						if (alarmCode != "00")
						{
							_dataSource.WriteCommand(searchCommand);
							var info2 = EnhancedReadUntilExpected(">", false);
							var alarmCode2 = CleanUpResponse(info2);
							OnAlarmStatusChanged(alarmCode2 != "00", alarmCode2);
						}
						else if (AlarmStatus)
						{
							OnAlarmStatusChanged(alarmCode != "00", alarmCode);
						}

						}
						finally
						{
							EnableEvents();
						}
					}, "check for alarms");

		#endregion

		/// <summary>
		/// Writes B = 0 and waits for the prompt. EstopStatus is not updated here, so
		/// CheckEmergencyStop must run before CanMove can become true again.
		/// </summary>
		public void ClearEmergencyStop()
			=> WrappedRun(() =>
			{
				_dataSource.WriteCommand(FormattableString.Invariant($"B = {0}"));
				_dataSource.ThrowingReadUntilExpected(">");
			}, "clear emergency stop");

		#region Writing/Reading from the ESC e/1750A

		/// <summary>
		/// Makes up to 3 tries of an empty command. A reply containing "&gt;&gt;Command: " means
		/// the line editor is open, and it is quit without saving. Three read failures throw
		/// TimeoutException.
		/// </summary>
		private void EnsureNotEditingSequence()
		{
			for (int trialNum = 0; trialNum < 3; trialNum++)
			{
				_dataSource.WriteCommand("");
				var (ok, response) = _dataSource.ReadUntilEitherExpected(">", ">>Command: ", 3, ReadingTimeoutInMs, 50);
				if (ok)
				{
					if (response.Contains(">>Command: "))
					{
						EndEditSequence(false);
					}

					return;
				}
			}


			// ReSharper disable once NotResolvedInText
			throw new TimeoutException("Timed out when trying to ensure not editing sequence");
		}

		/// <summary>
		/// Parses the existing line count from the editor banner, for example "Lines:   : 12" gives
		/// 12. It returns -1 when no count is shown, and WriteSequence then skips the delete step.
		/// </summary>
		private int BeginEditSequence(string sequenceName)
		{
			// edit does NOT start recording if we're currently recording.  It just terminates the recording process!
			_dataSource.WriteCommand("edit " + sequenceName);
			var beginEditResponse = _dataSource.ThrowingReadUntilExpected(">>Command: ");
			Regex r = new Regex(@"Lines:\s+: (\d+)");
			var match = r.Match(beginEditResponse);
			if (match.Success)
			{
				return int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
			}

			return -1;
		}
		private (bool Success, string FailureReason) WriteSequence(OnboardSequence sequence)
		{
			var numLines = BeginEditSequence(sequence.Name);
			if (numLines > 0)
			{
				_dataSource.WriteCommand($"d 1 {numLines}");
				_dataSource.ReadUntilExpected(">>Command: ", 1, ReadingTimeoutInMs);
			}
			_dataSource.WriteCommand("i");
			_dataSource.ReadUntilExpected(") ", 1, ReadingTimeoutInMs);

			foreach (var sequenceLine in sequence.Content.Split(new[] { "\r\n" }, StringSplitOptions.None))
			{
				_dataSource.WriteCommand(sequenceLine);
				_dataSource.ReadUntilExpected(") ", 1, ReadingTimeoutInMs);
			}
			_dataSource.WriteCommand("");
			_dataSource.ReadUntilExpected(">>Command: ", 1, ReadingTimeoutInMs);

			return EndEditSequence(true);
		}

		/// <summary>
		/// Sends "q". Without a save prompt it reports success. With saveChanges it answers "y" and
		/// waits up to 60 s. Success requires no "Translation Error" and a match of "Saving"
		/// followed by dots and "OK". Without saveChanges it answers "n" and reports success.
		/// </summary>
		private (bool Success, string FailureReason) EndEditSequence(bool saveChanges)
		{
			_dataSource.WriteCommand("q");
			var (success, whatWasRead) = _dataSource.ReadUntilEitherExpected(">", "Save Changes? [y/n]", 3, ReadingTimeoutInMs, 50);
			if (!success)
			{
				// ReSharper disable once NotResolvedInText
				throw new TimeoutException("Timed out waiting to read: '>' or 'Save Changes? [y/n]' from: " + _dataSource.SourceDescription);
			}

			if (whatWasRead.Contains("Save Changes? [y/n]"))
			{
				if (saveChanges)
				{

					_dataSource.WriteCommand("y");
					var sw = new Stopwatch();
					sw.Start();
					var (noTimeout, result) = _dataSource.ReadUntilExpected(">", 1, 60000);
					sw.Stop();
					Logger.AddLog($"Took: {sw.Elapsed.TotalSeconds:F2} seconds to write to memory...");
					Logger.AddLog($"'{(noTimeout, result)}'");

					if (!noTimeout)
					{
						return (false, "Timed out waiting for sequence to finish writing");
					}
					if (result.Contains("Translation Error"))
					{
						return (false, "Code is garbled.  Got a translation error");
					}

					Regex r = new Regex("Saving[\\.]+OK");
					if (r.IsMatch(result))
					{
						return (true, "");
					}

					return (false, "Did not find the OK for saving");
				}

				_dataSource.WriteCommand("n");
				EnhancedReadUntilExpected(">", timeout: ReadingTimeoutInMs);
				return (true, "");
			}

			return (true, "");
		}

		/// <summary>
		/// Normalizes the speed in steps, and each SetSpeed replaces Speed with the device echo, so
		/// later checks see the corrected value. Traced examples: 150% becomes 100%, 4% becomes
		/// 10%, and 37% becomes floor(3.7) × 10 = 30%. A failed read yields 10%.
		/// </summary>
		private void InitializeSpeed()
		{
			Speed = ReadSpeed();

			// If we've got a speed that isn't a "Normal" speed (round 10%) then
			// set it to be a round speed
			if (!Speed.IsAccurate)
			{
				SetSpeed(MovementSpeed.FromPercentage(Convert.ToInt32(Speed.Percentage), MaxInchesPerSecond));
			}

			if (Speed.Percentage > 100)
			{
				SetSpeed(MovementSpeed.FromPercentage(100, MaxInchesPerSecond));
			}

			if (Speed.Percentage < 10)
			{
				SetSpeed(MovementSpeed.FromPercentage(10, MaxInchesPerSecond));
			}

			if (Speed.Percentage % 10 != 0)
			{
				var newSpeedModulo = Math.Floor(Speed.Percentage / 10) * 10;
				SetSpeed(MovementSpeed.FromPercentage(newSpeedModulo, MaxInchesPerSecond));
			}
		}

		/// <summary>
		/// Sends "vr" with up to 3 decimals in invariant culture. Speed is rebuilt from the echoed
		/// VR value, so any rounding by the device shows up there. The SpeedSet event carries the
		/// requested value, not the echo.
		/// </summary>
		public void SetSpeed(MovementSpeed speed)
			=> WrappedRun(() =>
			{
				var speedToSet = speed.InchesPerSecond;
				var cmd = FormattableString.Invariant($"vr {speedToSet:0.###}");

				var actualSpeed = SendCommandThenReadNumberRetrying(cmd, "VR=", NumericResponseType.Speed);
				this.Speed = MovementSpeed.FromInchesPerSecond(actualSpeed, MaxInchesPerSecond);

				EventHappened?.Invoke(this, new MotorControllerEventArgs(MotorControllerEventType.SpeedSet, (double)speedToSet));
			}, "setting speed for the motor controller");

		/// <summary>
		/// Reads VR with unit/sec suffix stripping. On any failure it falls back to 10% of
		/// MaxInchesPerSecond.
		/// </summary>
		private MovementSpeed ReadSpeed()
			=> WrappedRun(() =>
			{
				AddLogLine("Getting Speed", ref _numGetSpeedHeaderLogs);

				var actualSpeed = SendCommandThenReadNumberRetrying("vr", "VR=", NumericResponseType.Speed);

				return MovementSpeed.FromInchesPerSecond(actualSpeed, MaxInchesPerSecond);
			}, "getting movement speed")
				.ResultOrDefault(MovementSpeed.FromPercentage(10, MaxInchesPerSecond));

		/// <summary>
		/// Goes through the string retry, so the value is accepted only after two consecutive
		/// identical non-empty replies. ParseResponse uses the result as the unit suffix for
		/// positions and speeds.
		/// </summary>
		private string ReadUserUnits()
			=> WrappedRun(() =>
			{
				var searchCommand = "UU";
				var prefix = "UU=";

				// Expecting it in the format of: 'UU=inch' or 'UU=mm' etc.

				return SendCommandThenReadStringRetrying(searchCommand, prefix);
			}, "getting the user units")
				.Result;

		public MovementSpeed Speed { get; private set; }

		public MovementSpeed StartingSpeed { get; private set; }

		/// <summary>
		/// Unlike SetSpeed, failure is rethrown through ThrowIfFailure, so the caller's WrappedRun
		/// reports it.
		/// </summary>
		private void SetStartingSpeed(MovementSpeed speed)
			=> WrappedRun(() =>
			{
				var cmd = FormattableString.Invariant($"vs {speed.InchesPerSecond:0.###}");

				var actualSpeed = SendCommandThenReadNumberRetrying(cmd, "VS=", NumericResponseType.Speed);
				this.StartingSpeed = MovementSpeed.FromInchesPerSecond(actualSpeed, MaxInchesPerSecond);
			}, "Setting Starting Speed")
			.ThrowIfFailure();

		/// <summary>
		/// Holds the echoed TA value, not the requested one.
		/// </summary>
		public decimal AccelerationTime { get; private set; }
		private void SetAccelerationTime(decimal accelerationTime)
			=> WrappedRun(() =>
			{
				var cmd = FormattableString.Invariant($"ta {accelerationTime:0.###}");

				AccelerationTime = SendCommandThenReadNumberRetrying(cmd, "TA=", NumericResponseType.Number);
			}, "Setting Acceleration Time").ThrowIfFailure();

		/// <summary>
		/// Holds the echoed TD value, not the requested one.
		/// </summary>
		public decimal DecelerationTime { get; private set; }
		private void SetDecelerationTime(decimal decelerationTime)
			=> WrappedRun(() =>
			{
				var cmd = FormattableString.Invariant($"td {decelerationTime:0.###}");

				DecelerationTime = SendCommandThenReadNumberRetrying(cmd, "TD=", NumericResponseType.Number);
			}, "Setting Deceleration Time").ThrowIfFailure();

		#endregion

		/// <summary>
		/// Writes the position rounded to 3 decimals and requires the echo to match at 3 decimals.
		/// For example 1.23456 is sent as 1.235 and matched against "1.235". A mismatch is resent
		/// up to 50 times.
		/// </summary>
		public void SetIndexedPosition(int index, decimal position)
			=> WrappedRun(() =>
			{
				var cmd = FormattableString.Invariant($"POS[{index}]={position:0.###}");
				SendCommandThenReadBackVerifiedNumber(cmd, position, $"POS[{index}]=", NumericResponseType.Number);
			}, "set an indexed position");

		/// <summary>
		/// The SCX11 is not exactly super reliable in the low signal area...
		/// </summary>
		private decimal SendCommandThenReadNumberRetrying(in string command, in string responsePrefix, NumericResponseType responseType)
		{
			// Makes up to 3 writes, each followed by up to 3 reads, so at most 9 reads. A null
			// parse, meaning a bare ">" or text that is not a number, reads again without
			// resending, which picks up the next prompt-terminated chunk. Timeouts and parse
			// exceptions propagate immediately. After 9 nulls, HandleUnexpectedCondition throws.
			const int threeWhole = 3;

			for (var retryNum = 0; retryNum < threeWhole; retryNum++)
			{
				_dataSource.WriteCommand(command);
				for (var readRetry = 0; readRetry < threeWhole; readRetry++)
				{
					var response = ReadNumberFromSource(in responsePrefix, responseType);
					if (response != null)
					{
						return response.Value;
					}

					AddLogLine("Got invalid output from: " + command);
					AddLogLine(this.GetLogs());
				}
			}

			HandleUnexpectedCondition("Could not get a number back from this command: '" + command + "' after 3 separate attempts with 3 separate inner attempts to pull the value from it.");
			// Unreachable trick to make nullable happy
			return -0xDEAD;
		}

		private string SendCommandThenReadStringRetrying(in string command, in string responsePrefix)
		{
			// Uses the same 3 writes by 3 reads pattern as the numeric retry, but for string
			// replies.
			string SendAndRead(string cmdToSend, string responsePrefix1)
			{
				const int threeWhole = 3;

				for (var retryNum = 0; retryNum < threeWhole; retryNum++)
				{
					_dataSource.WriteCommand(cmdToSend);
					for (var readRetry = 0; readRetry < threeWhole; readRetry++)
					{
						var response = ReadStringFromSource(in responsePrefix1);
						if (response != null)
							return response;

						AddLogLine("Got invalid output from: " + cmdToSend);
						AddLogLine(this.GetLogs());
					}
				}

				HandleUnexpectedCondition("Could not get a number back from this command: '" + cmdToSend + "' after 3 separate attempts with 3 separate inner attempts to pull the value from it.");
				// Unreachable trick to make nullable happy
				return "";
			}

			// Sometimes the motion controller just flakes out
			// esp. with reading positions.
			// There's also a chance that it thinks it's not in verbose
			// mode and then reports a position at the exact
			// instant that it does turn on verbose and thinks it
			// did a really long syntax parse...

			// Validate by doing it several times...

			int attempts = 0;
			// Accepts a reply only when two consecutive calls return the same non-empty string,
			// for example "inch", "mm", "mm" returns "mm" on the third call. If five calls never
			// match consecutively, it throws.
			string lastResult = null;
			do
			{
				var prevResult = lastResult;
				lastResult = SendAndRead(command, responsePrefix);

				if (!string.IsNullOrEmpty(prevResult) && !string.IsNullOrEmpty(lastResult) && prevResult == lastResult)
				{
					return lastResult;
				}

				attempts++;
			} while (attempts < 5);

			// ReSharper disable once NotResolvedInText
			throw new ShouldNeverHappenException("Could not read and verify response when sending " + command);
		}

		/// <summary>
		/// Verbose is forced on first, so the reply carries the prefix that ParseResponse strips.
		/// </summary>
		private void SendCommandThenReadBackVerifiedNumber(in string command, in decimal expected, in string responsePrefix, in NumericResponseType responseType)
		{
			EnableVerbose();
			ActualSendCommandReadBackVerifiedNumber(in command, in expected, in responsePrefix, in responseType);
		}

		/// <summary>
		/// Skips the write only when the state is known to be verbose. The flags are set before the
		/// write, so the VERBOSE= reply is parsed with prefix stripping.
		/// </summary>
		private void EnableVerbose()
		{
			if (_verboseKnown && _isVerbose)
			{
				return;
			}

			if (_dataSource is LoggingDataReadWriteSource lds)
				lds.AddLog("ENABLING VERBOSE.  Expecting all responses past this point to have verbose prefixed!", true);

			_isVerbose = true;
			_verboseKnown = true;
			const string command = "VERBOSE=1";
			const decimal expectedValue = 1;
			const string responsePrefix = "VERBOSE=";
			const NumericResponseType responseType = NumericResponseType.Number;
			ActualSendCommandReadBackVerifiedNumber(command, expectedValue, responsePrefix, responseType);
		}

		/// <summary>
		/// The flags flip before the write, so the reply is parsed as non-verbose. The empty prefix
		/// makes the number parser use the whole cleaned reply.
		/// </summary>
		private void DisableVerbose()
		{
			if (_verboseKnown && !_isVerbose)
			{
				return;
			}

			if (_dataSource is LoggingDataReadWriteSource lds)
				lds.AddLog("DISABLING VERBOSE.  Expecting all responses past this point to ***NOT*** have verbose prefixed!", true);

			_isVerbose = false;
			_verboseKnown = true;
			const string command = "VERBOSE=0";
			const string responsePrefix = "";
			SendCommandThenReadNumberRetrying(command, responsePrefix, NumericResponseType.Number);
		}

		/// <summary>
		/// Compares both values as "0.###" strings, for example expected 1 and reply 1.000 both
		/// become "1". Each attempt includes the full 3 by 3 retry. After 50 mismatches it throws
		/// with every value it saw.
		/// </summary>
		private void ActualSendCommandReadBackVerifiedNumber(in string cmd, in decimal expectedValue, in string preamble, in NumericResponseType responseType)
		{
	
			const int maxAttempts = 50;
			List<decimal> originalValues = new List<decimal>();

			string expectedString = expectedValue.ToString("0.###");

			// Try to set it up to 50 times, outside of that it's time to throw an error
			for (int i = 0; i < maxAttempts; i++)
			{
				var responseValue = SendCommandThenReadNumberRetrying(cmd, preamble, responseType);

				var responseValueString = responseValue.ToString("0.###");
				if (responseValueString == expectedString)
				{
					return;
				}

				originalValues.Add(responseValue);
			}

			HandleUnexpectedCondition(
				$"Sent Command: '{cmd}' expecting to get back value: '{expectedValue:0.###}'" +
				", but got back these values instead: '" + string.Join("', '", originalValues.Select(v => v.ToString("0.###"))) + "'");
		}

		/// <summary>
		/// Position replies have the prefix and the " {UserUnit}" suffix stripped, for example
		/// "PC=1.5 inch" gives 1.5 when UserUnit is "inch". PeriodicUpdateAction runs after the
		/// lock is released, whether or not the read succeeded.
		/// </summary>
		public CallResult<decimal, Exception> GetPosition()
		{
			var reading = WrappedRun(() =>
			{
				AddLogLine("Getting Position", ref _numGetPositionHeaderLogs);

				const string command = "pc";
				const string prefix = "PC=";

				var ret = SendCommandThenReadNumberRetrying(command, prefix, NumericResponseType.Position);
				return ret;
			}, "getting position from the motor controller");

			PeriodicUpdateAction?.Invoke();
			return reading;

		}

		//Note: This will throw exceptions if response did not match expected.
		private string ReadStringFromSource(in string responsePrefix)
		{
			var readInData = EnhancedReadUntilExpected(">");

			var ret = ParseStringFromSource(in readInData, in responsePrefix);

			return ret;
		}

		/// <summary>
		/// A bare "&gt;" gives null, so the caller reads again. With a prefix the text after it is
		/// returned, and without one the whole cleaned reply is. Events queued during the read are
		/// dispatched after the reply is parsed, unless events are disabled.
		/// </summary>
		private string ParseStringFromSource(in string readInData, in string responsePrefix)
		{
			if (readInData == ">")
			{
				AddLogLine("STOP THE FREAKING PRESSES!  ACTUALLY CAUGHT AN INSTANCE OF JUST RETURNING A '>'");
				MarkLogInteresting();
				return null;
			}

			var cleanedResponse = CleanUpResponse(readInData);

			AddLogLine("After junk removal: '" + cleanedResponse + "'", ref _numGetPositionParseLogs);


			string responseValue;
			if (!string.IsNullOrEmpty(responsePrefix))
			{
				var responseType = NumericResponseType.Number;
				responseValue = ParseResponse(in cleanedResponse, in responsePrefix, in responseType);
			}
			else
			{
				responseValue = cleanedResponse;
			}

			if (_queuedEvents.Count > 0)
			{
				DispatchQueuedEvents();
			}

			return responseValue;
		}

		private decimal? ReadNumberFromSource(in string responsePrefix, NumericResponseType responseType)
		{
			var readInData = EnhancedReadUntilExpected(">");

			var ret = ParseNumberFromSource(in readInData, in responsePrefix, in responseType);

			return ret;
		}

		/// <summary>
		/// Has the same flow as the string parser, plus an invariant-culture decimal parse with
		/// NumberStyles.Any. Unparsable text raises OnWarning and returns null, which makes the
		/// caller read again.
		/// </summary>
		private decimal? ParseNumberFromSource(in string readInData, in string responsePrefix, in NumericResponseType responseType)
		{
			if (readInData == ">")
			{
				AddLogLine("STOP THE FREAKING PRESSES!  ACTUALLY CAUGHT AN INSTANCE OF JUST RETURNING A '>'");
				MarkLogInteresting();
				return null;
			}

			var cleanedResponse = CleanUpResponse(readInData);

			AddLogLine("After junk removal: '" + cleanedResponse + "'", ref _numGetPositionParseLogs);

			var responseValue = string.IsNullOrEmpty(responsePrefix) ? cleanedResponse : ParseResponse(in cleanedResponse, in responsePrefix, in responseType);

			if (_queuedEvents.Count > 0)
			{
				DispatchQueuedEvents();
			}

			if (decimal.TryParse(responseValue, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal ret))
			{
				return ret;
			}

			WarnUnexpectedCondition("Unexpected data while trying to read a number from '" + cleanedResponse + "'");
			return null;
		}

		/// <summary>
		/// Non-verbose replies are returned unchanged. In verbose mode, Number returns everything
		/// after the prefix, Position cuts at " {UserUnit}", and Speed cuts at " {UserUnit}/sec".
		/// For example "VR=0.2 inch/sec" gives "0.2".
		/// </summary>
		private string ParseResponse(in string response, in string verbosePrefix, in NumericResponseType responseType)
		{
			if (_isVerbose)
			{
				var indexStartNoPrefix = response.IndexOf(verbosePrefix, StringComparison.Ordinal);
				if (indexStartNoPrefix == -1)
				{
					HandleUnexpectedCondition("Expected '" + EscapeLineBreaks(in response) + "' to have a response prefix of '" + verbosePrefix + "' but it's not here...");
				}

				indexStartNoPrefix += verbosePrefix.Length;
				switch (responseType)
				{
					case NumericResponseType.Number:
						{
							var ret = response.Substring(indexStartNoPrefix);
							return ret;

						}
					case NumericResponseType.Position:
						{
							var unitSuffix = " " + UserUnit;
							var end = response.IndexOf(unitSuffix, StringComparison.Ordinal);
							if (end == -1)
							{
								HandleUnexpectedCondition("Expected '" + EscapeLineBreaks(in response) + "' to have an suffix of '" + unitSuffix + "' but it's not here...");
							}
							var ret = response.Substring(indexStartNoPrefix, end - indexStartNoPrefix);
							return ret;
						}

					case NumericResponseType.Speed:
						{
							var unitSuffix = " " + UserUnit + "/sec";
							var end = response.IndexOf(unitSuffix, StringComparison.Ordinal);
							if (end == -1)
							{
								HandleUnexpectedCondition("Expected '" + EscapeLineBreaks(in response) + "' to have an suffix of '" + unitSuffix + "' but it's not here...");
							}
							var ret = response.Substring(indexStartNoPrefix, end - indexStartNoPrefix);
							return ret;
						}

					default:
						throw new ShouldNeverHappenException($"Cannot Parse Unexpected Response Type: {responseType}");
				}
			}
			
			return response;
		}

		/// <summary>
		/// Always throws, appending the data source log. Callers therefore need a dummy return
		/// after it to satisfy the compiler.
		/// </summary>
		private void HandleUnexpectedCondition(string reason)
			=> throw new Exception(
				"Unexpected condition while handling stuff from motion controller " +
				reason +
				":\n\n" +
				this.GetLogs());

		/// <summary>
		/// Reports the problem through OnWarning without throwing, with the data source log in the
		/// inner exception message.
		/// </summary>
		private void WarnUnexpectedCondition(string reason)
			=> OnWarning?.Invoke(this, 
				new NotifyExceptionEventArgs(reason,
					new Exception(
						"Unexpected condition while handling stuff from motion controller:\n\n" +
						this.GetLogs())));


		/// <summary>
		/// Only a LoggingDataReadWriteSource keeps a log. Any other source yields an empty string.
		/// </summary>
		private string GetLogs()
		{
			var data = (_dataSource as LoggingDataReadWriteSource)?.Log ?? new List<string>();
			return string.Join("\n", data);
		}

		/// <summary>
		/// Returns the text of DEBUG events collected by DispatchEvent.
		/// </summary>
		public string GetDebugLogs()
			=> string.Join("\n", _debugLog.GetLogs());

		// ReSharper disable once InconsistentNaming
		string ILogsRetrievable.GetLogs()
			=> GetLogs();

		/// <summary>
		/// Keeps only the text before the first "\r\n&gt;", for example "PC=1.5 inch\r\n&gt;" gives
		/// "PC=1.5 inch". A read without that sequence throws through HandleUnexpectedCondition.
		/// </summary>
		private string CleanUpResponse(in string readInData)
		{
			AddLogLine("Read this in: '" + readInData + "'", ref _numGetPositionReadLogs);

			var indexOfFirstNewlineNoVerbose = readInData.IndexOf("\r\n>", StringComparison.Ordinal);
			if (indexOfFirstNewlineNoVerbose == -1)
			{
				HandleUnexpectedCondition("Expected '" + readInData.Replace("\r", "\\r").Replace("\n", "\\n") + "' to have a \\r\\n> in it somewhere (usually at the end).");
			}

			return readInData.Substring(0, indexOfFirstNewlineNoVerbose);
		}

		/// <summary>
		/// While this flag is set, parsers still queue events but the dispatch loop does nothing.
		/// </summary>
		private void DisableEvents()
		{
			_eventsDisabled = true;
		}

		/// <summary>
		/// Clears the flag and immediately flushes everything that queued while events were off.
		/// </summary>
		private void EnableEvents()
		{
			_eventsDisabled = false;
			DispatchQueuedEvents();
		}

		/// <summary>
		/// Dispatches in arrival order. Because the flag is checked on each pass, a handler that
		/// disables events stops the drain.
		/// </summary>
		private void DispatchQueuedEvents()
		{
			while (_eventsDisabled == false && _queuedEvents.Count > 0)
			{
				DispatchEvent(_queuedEvents.Dequeue());
			}
		}

		//NOTE THIS CHANGES the state of the scx11 motion controller; Do not make this
		//Into a readonly property
		private void RunSequence(SequenceNumber sequence)
		{
			// Only one sequence started through RunSequence may be active. SequenceEnded must
			// clear the flag before the next start, otherwise this throws. MoveTo, DeadManWait and
			// IncreaseRemoteDeadmanTimer write N directly and leave the flag alone.
			if (_sequenceRunning)
			{
				throw new ShouldNeverHappenException($"Trying to run sequence {sequence}, but one is already marked as running.");
			}
				
			if (_dataSource is LoggingDataReadWriteSource lds)
				lds.AddLog($"Running Sequence: {sequence}", true);

			_sequenceRunning = true;
			_dataSource.WriteCommand(FormattableString.Invariant($"N = {(int)sequence}"));
			EnhancedReadUntilExpected(">", timeout: ReadingTimeoutInMs);
		}

		/// <summary>
		/// Does nothing unless home is found and the e-stop is clear. It also skips when already
		/// moving toward a target within 0.003: after 1.000, a request for 1.002 is skipped but
		/// 1.004 is sent. LastMoveToPosition is assigned after WrappedRun whatever its outcome.
		/// </summary>
		public void MoveTo(decimal position)
		{
			if(!CanMove)
				return;
		
			// Optimization: 
			if (IsMoving && LastMoveToPosition.HasValue && Math.Abs(LastMoveToPosition.Value - position) < 0.003M)
				return;
			
			WrappedRun(() =>
			{
				AddLogLine($"Moving to {position:F3}", ref _numMovingToLogs);
				// The target goes into RemoteMovePositionIndex first, and that slot is read back
				// and verified before the move sequence is started.
				SetIndexedPosition(OnboardVariables.RemoteMovePositionIndex, position);

				_dataSource.WriteCommand($"N = {(int)SequenceNumber.RemoteMove}");
				EnhancedReadUntilExpected(">", timeout: ReadingTimeoutInMs);

				IsMoving = true;
			}, $"Moving to {position:F3}");

			LastMoveToPosition = position;
		}

		/// <summary>
		/// Returns a false task when CanMove is false. Otherwise the GuaranteedMoveSequence is
		/// given RunGuaranteedMoveSequence as the way to start the onboard sequence, and its Run
		/// task is returned.
		/// </summary>
		public Task<bool> GuaranteedMove(
				IMotorControllerState state, 
				decimal position, 
				MovementSpeed speed,
				decimal? pauseTimeAfter = null)
		{
			if (!CanMove)
				return Task.FromResult(false);

			var task = WrappedRun(() =>
			{
				if( _dataSource is LoggingDataReadWriteSource logDs )
					logDs.AddLog($"Running Guaranteed move to: {position}", true);
				
				SequenceBase guaranteedSequence = new GuaranteedMoveSequence(state, position, speed, pauseTimeAfter, RunGuaranteedMoveSequence);
				_runningSequence = guaranteedSequence;
				return guaranteedSequence.Run();
			}, $"run a guaranteed move to {position}");
			return task.Result;
		}

		private void RunGuaranteedMoveSequence()
			=> WrappedRun(() => RunSequence(SequenceNumber.GuaranteedMove), "run guaranteed move sequence");

		/// <summary>
		/// Pairs with RunSequence. Calling it when no sequence is marked running throws.
		/// </summary>
		public void SequenceEnded()
		{
			if (!_sequenceRunning)
			{
				throw new ShouldNeverHappenException("SequenceEnded called when marked as no sequence running.");
			}

			if (_dataSource is LoggingDataReadWriteSource lds)
				lds.AddLog("SequenceEnded()", true);
				
			_sequenceRunning = false;
			_runningSequence = null;
		}

		/// <summary>
		/// Disposes any running sequence, then stops the device only when the data source reports
		/// it is ready.
		/// </summary>
		public void Dispose()
		{
			_runningSequence?.Dispose();
			if( _dataSource.IsReady )
				SoftStop();
		}

		/// <summary>
		/// Starts from the text left over by the previous read, appends new reads, and strips alarm
		/// text and event markers. Unless told otherwise, it also strips the incompatible-settings
		/// error. It loops until the expected text remains after stripping. For example, a buffer
		/// "PC=1 inch\r\n&gt;abc" read for "&gt;" returns "PC=1 inch\r\n&gt;" and keeps "abc". The
		/// timeout is checked only after each inner read returns.
		/// </summary>
		private string EnhancedReadUntilExpected(string expected, bool allowIncompatibleMotionSettings = true, int timeout = 1000)
		{
			// Run the original ReadUntilExpected, 
			// search for the "gotchas", 
			// manifest them into this class when the read function runs
			// (so we can dispatch these events AFTER a write has been called)
			
			// This will hit infinite loops if we don't properly throw an exception
			// or find what we were looking for...
			
			var stuffRead = _leftOversFromLastRead;
			_leftOversFromLastRead = string.Empty;

			_readingStopwatch.Restart();
			
			do
			{
				stuffRead += _dataSource.ThrowingReadUntilExpected(expected);
				stuffRead = SearchForAlarmOutput(stuffRead);
				stuffRead = SearchForEvents(stuffRead);
				
				if (allowIncompatibleMotionSettings)
					stuffRead = RemoveIncompatibleMotionSettingsOutput(stuffRead);

				if (_readingStopwatch.ElapsedMilliseconds > timeout)
				{
					throw new TimeoutException("Timed out waiting to read: '" + expected + "' from: " + _dataSource.SourceDescription);
				}
			} while (!stuffRead.Contains(expected));

			var indexOfExpected = stuffRead.IndexOf(expected, StringComparison.Ordinal);
			_leftOversFromLastRead = stuffRead.Substring(indexOfExpected + expected.Length);
			stuffRead = stuffRead.Substring(0, indexOfExpected + expected.Length);

			return stuffRead;
		}

		/// <summary>
		/// Removes only the first occurrence of the error text in the buffer.
		/// </summary>
		private static string RemoveIncompatibleMotionSettingsOutput(string stuffRead)
		{
			var indexOf = stuffRead.IndexOf(IncompatibleMotionSettingsOutput, StringComparison.Ordinal);
			if (indexOf != -1)
			{
				var before = stuffRead.Substring(0, indexOf);
				var after = stuffRead.Substring(indexOf + IncompatibleMotionSettingsOutput.Length);
				return before + after;
			}

			return stuffRead;
		}

		/// <summary>
		/// The parentheses are escaped so the alarm text matches literally. Any match sets the
		/// alarm with a descriptive string as its code, which DetermineAlarmReason maps to Unknown.
		/// Matches are cut out left to right, each index shifted by the length already removed, for
		/// example matches at 10 and 60 of length L are cut at 10 and 60 − L.
		/// </summary>
		private string SearchForAlarmOutput(string stuffRead)
		{
			var retVal = stuffRead;
			var alarmRegex = new Regex(" Error: Action is not allowed. (Alarm is ON)".Replace("(", @"\(").Replace(")", @"\)"));
			var matches = alarmRegex.Matches(stuffRead);
			if (matches.Count == 0)
			{
				return retVal;
			}

			OnAlarmStatusChanged(true, "Found alarm code: ' Error: Action is not allowed. (Alarm is ON)' in '" + stuffRead + "'");

			// For some reason, the above shenanigans keeps on reading even when its 
			// detected the alarm output that (should be) the last item in the string...

			// So we fix it here
			var removed = 0;

			for (var matchIndex = 0; matchIndex < matches.Count; matchIndex++)
			{
				var match = matches[matchIndex];
				var indexOf = match.Index - removed;
				var before = indexOf == 0 ? "" : retVal.Substring(0, indexOf);
				var indexOfAfter = indexOf + match.Length;
				var after = retVal.Substring(indexOfAfter);
				retVal = before + after;

				removed += match.Length;
			}

			return retVal;
		}

		//Should only be called On Command Send
		private void OnEstopStatusChanged(EstopStatus status)
		{
			if (EstopStatus == status)
			{
				return;
			}

			if (status != EstopStatus.NotTriggered)
			{
				//We got an E-Stop, and there's no Deadman Switch event, so we didn't get a Home-Finding Success
				ClearHomeFound();
				EventHappened?.Invoke(this, new MotorControllerEventArgs(MotorControllerEventType.EstopTriggered, null));
			}

			EstopStatus = status;
			EstopStatusChanged?.Invoke(this, new EstopStatusEventArgs(status));
		}

		/// <summary>
		/// Fires only on a change of the boolean status, so a new code with the same status is not
		/// reported. Raising an alarm also clears home found and raises
		/// SequenceEndedBeforeCompletion.
		/// </summary>
		private void OnAlarmStatusChanged(bool alarmStatus, string code)
		{
			if (AlarmStatus == alarmStatus)
			{
				return;
			}

			AlarmStatus = alarmStatus;
			AlarmReason = DetermineAlarmReason(code);

			AlarmStatusChanged?.Invoke(this, new AlarmEventArgs(alarmStatus, AlarmReason, code));

			if (alarmStatus)
			{
				//We got an Alarm, so we didn't get a Home Finding Success
				ClearHomeFound();
				EventHappened?.Invoke(this, new MotorControllerEventArgs(MotorControllerEventType.SequenceEndedBeforeCompletion, null));
			}
		}

		/// <summary>
		/// Only the exact codes listed are recognized. The descriptive strings from
		/// SearchForAlarmOutput fall through to Unknown.
		/// </summary>
		private static AlarmReason DetermineAlarmReason(string alarmCode)
		{
			return alarmCode switch
			{ 
				"00" => AlarmReason.None, 
				"68" => AlarmReason.PanicStop, 
				"6E" => AlarmReason.DriverAlarm, 
				_ => AlarmReason.Unknown
			};
		}

		void IMotorController.ClearHomeFound() => ClearHomeFound();

		public event EventHandler<DebugDataEventArgs> DebugData;

		/// <summary>
		/// The M=0 echo is not verified. CheckHomeFinding then re-reads M, so IsHomeFound reflects
		/// whatever the device reports afterwards.
		/// </summary>
		private void ClearHomeFound()
		{
			WrappedRun(() =>
			{
				// m=0 clears out home found if the home sequence is no longer running
				const string showPosition = "M=0";
				const string preamble = "M=";
				SendCommandThenReadNumberRetrying(showPosition, preamble, NumericResponseType.Number);
			},"Clear Home Finding");
			CheckHomeFinding();
		}

		public bool AlarmStatus { get; private set; }

		public AlarmReason AlarmReason { get; private set; }

		/// <summary>
		/// Matches "{{KIND text}}\r\n" with an optional "&gt;" and queues "KIND text", for example
		/// "{{END MOVE}}\r\n&gt;" becomes "END MOVE". A match at the very end with no "&gt;" stops
		/// the loop and stays in the buffer. Matches before it in the loop are already queued and
		/// removed.
		/// </summary>
		private string SearchForEvents(string stuffRead)
		{
			var retVal = stuffRead;
			var eventRegex = new Regex(@"{{(BEGIN|END|ERROR|ESTOP|DEADMAN|DEBUG\:) ([^}]+)}}\r\n(>?)");
			var matches = eventRegex.Matches(stuffRead);
			if (matches.Count == 0)
			{
				return retVal;
			}

			var removed = 0;

			for (var matchIndex = 0; matchIndex < matches.Count; matchIndex++)
			{
				var match = matches[matchIndex];

				// The trailing marker is left untouched so a later pass can see it together with
				// its prompt. Only then is it queued and stripped.
				if (match.Index + match.Length == stuffRead.Length && match.Groups[3].Value == "")
				{
					//Ignore EOS
					return retVal;
				}

				_queuedEvents.Enqueue(match.Groups[1].Value + " " + match.Groups[2].Value);
				var indexOf = match.Index - removed;
				var before = indexOf == 0 ? "" : retVal.Substring(0, indexOf);
				var indexOfAfter = indexOf + match.Length;
				var after = retVal.Substring(indexOfAfter);
				retVal = before + after;
				removed += match.Length;
			}

			return retVal;
		}

		/// <summary>
		/// Labels in _eventMap become EventHappened. "ESTOP TRIGGERED" and "ESTOP RELEASED" update
		/// EstopStatus; a release sets TriggeredSoftware, which still blocks CanMove. DEADMAN
		/// labels raise a warning. "DEBUG: " labels go to the debug log and DebugData. Any other
		/// label throws KeyNotFoundException out of the read that dispatched it.
		/// </summary>
		private void DispatchEvent(string eventLabel)
		{
			if (_dataSource is LoggingDataReadWriteSource lds)
				lds.AddLog("DISPATCHING EVENT: " + eventLabel, true);

			if (_eventMap.ContainsKey(eventLabel))
			{
				EventHappened?.Invoke(this, new MotorControllerEventArgs(_eventMap[eventLabel], null));
			}
			else
			{
				if (eventLabel == "ESTOP TRIGGERED")
				{
					OnEstopStatusChanged(EstopStatus.Triggered);
				}
				else if (eventLabel == "ESTOP RELEASED")
				{
					OnEstopStatusChanged(EstopStatus.TriggeredSoftware);
				}
				else if (eventLabel.StartsWith("DEADMAN TRIGGERED"))
				{
					OnWarning?.Invoke(this, new NotifyExceptionEventArgs(
								"DEAD MAN SWITCH TRIGGERED WHILE SOFTWARE RUNNING!",
								new Exception("Dead man switch triggered while the software is running.  Exact message was: '" + eventLabel + "'.  Must be one hell of a delay somewhere!  Here are the motor controller logs\n\n: " + GetLogs())));
				}
				else if (eventLabel.StartsWith("DEBUG: "))
				{
					var strippedDebugPrefix = eventLabel.Substring("DEBUG: ".Length);
					_debugLog.Add(strippedDebugPrefix);
					DebugData?.Invoke(this, new DebugDataEventArgs(strippedDebugPrefix));
				}
				else
				{
					throw new KeyNotFoundException();
				}
			}
		}
		
		/// <summary>
		/// The SequenceEndedBeforeCompletion event is raised before the stop command is sent. A
		/// failure in the stop is reported only through OnException.
		/// </summary>
		public void SoftStop()
			=> WrappedRun(() =>
					{
						if( _dataSource is LoggingDataReadWriteSource lds1 )
							lds1.AddLog($"SoftStop() called.  Dispatching a SequenceEndedBeforeCompletion event...", true);

						EventHappened?.Invoke(this, new MotorControllerEventArgs(MotorControllerEventType.SequenceEndedBeforeCompletion, null));
						if( _dataSource is LoggingDataReadWriteSource lds )
							lds.AddLog($"SoftStop() - Doing the Stopping...", true);
						DoTheStopping();
					}, "soft stop the motor controller");

		/// <summary>
		/// Performs the same stop as SoftStop but without raising SequenceEndedBeforeCompletion.
		/// </summary>
		void IKillDeadManSwitch.KillDeadManSwitch()
		{
			if( _dataSource is LoggingDataReadWriteSource lds )
				lds.AddLog($"Killing Dead man switch...", true);
			WrappedRun(DoTheStopping, "killing the deadman switch for Guaranteed Moves");
		}
		
		/// <summary>
		/// Sets the wait time, then starts the DeadManWait sequence by writing N directly, so
		/// _sequenceRunning is not touched.
		/// </summary>
		public void DeadManWait(decimal amountBeforeAdditionalTime)
			=> WrappedRun(() =>
				{
					((IGuaranteedMoveCompatible) this).SetDeadManWaitTime(amountBeforeAdditionalTime);
					_dataSource.WriteCommand($"N = {(int) SequenceNumber.DeadManWait}");
					EnhancedReadUntilExpected(">", timeout: ReadingTimeoutInMs);
				}, "Calling a dead man wait period");

		void IGuaranteedMoveCompatible.SetDeadManWaitTime(decimal amountBeforeAdditionalTime)
			=> WrappedRun(() =>
			{
				// Adds 10 to the given amount, for example 5 becomes "D = 15". The echo is parsed
				// but not compared against the sent value.
				var timeTotal = amountBeforeAdditionalTime + 10;
				var cmd = FormattableString.Invariant($"D = {timeTotal}");
				const string responsePrefix = "D=";
				SendCommandThenReadNumberRetrying(cmd, responsePrefix, NumericResponseType.Number);
			}, "Setting dead man wait time");

		/// <summary>
		/// Sends the command only while IsMoving is true. It writes N directly rather than going
		/// through RunSequence.
		/// </summary>
		public void IncreaseRemoteDeadmanTimer()
			=> WrappedRun(() =>
			{
				if (IsMoving)
				{
					_dataSource.WriteCommand($"N = {5}");
					EnhancedReadUntilExpected(">", timeout: ReadingTimeoutInMs);
				}

			}, "increase the remote deadman switch timer");

		/// <summary>
		/// S=1 is written with verified read-back, which turns verbose on. Clearing
		/// LastMoveToPosition means the next MoveTo is never skipped as a repeat.
		/// </summary>
		private void DoTheStopping()
		{
			const string stopCommand = "S=1";
			const decimal verboseValue = 1;
			const string prefix = "S=";
			const NumericResponseType responseType = NumericResponseType.Number;
			SendCommandThenReadBackVerifiedNumber(stopCommand, verboseValue, prefix, responseType);
			IsMoving = false;
			LastMoveToPosition = null;
		}

		private decimal? LastMoveToPosition { get; set; }

		public bool IsMoving { get; private set; }

		/// <summary>
		/// Creates the instance on first call. Every call, including the first, replaces the data
		/// source on that same object, and the logger argument is used only on the first call.
		/// </summary>
		public static Scx11Source GetScx11Source(IDataReadWriteSource source, IJankLogger logger)
		{
			// Only want one SCX11!  Ever!
			if (_instance == null)
			{
				_instance = new Scx11Source(logger);
			}
			((IMotorController) _instance).ReplaceDataSource(source);
			return _instance;
		}

		/// <summary>
		/// Accepts only the exact text "Scx11Source", which is the part after "|" in
		/// ReaderIdentifier.
		/// </summary>
		public static (HardwarePiece Piece, HardwareFormat Format) ParseBuilder(string readerPart)
		{
			if(  readerPart == "Scx11Source" )
				return (HardwarePiece.MotorController, HardwareFormat.Scx11);
			throw new NotSupportedException("Can't parse reader builder from: " + readerPart);
		}

		/// <summary>
		/// Formed as the source identifier, then "|", then the class tag that ParseBuilder
		/// recognizes.
		/// </summary>
		public string ReaderIdentifier => _dataSource.SourceIdentifier + "|Scx11Source";

		/// <summary>
		/// Write-only hook, invoked after every GetPosition call.
		/// </summary>
		public Action PeriodicUpdateAction { private get; set; }

		public event EventHandler<MotorControllerEventArgs> EventHappened;

		public EstopStatus EstopStatus { get; private set; }

		/// <summary>
		/// Gates MoveTo and GuaranteedMove. A software-triggered e-stop blocks movement just as a
		/// hardware one does.
		/// </summary>
		public bool CanMove => IsHomeFound && EstopStatus == EstopStatus.NotTriggered;

		public event EventHandler<NotifyExceptionEventArgs> OnException;
		public event EventHandler<NotifyExceptionEventArgs> OnWarning;

		// These are the event names and the labels that the SCX11 sends to the PC.
		private readonly Dictionary<string, MotorControllerEventType> _eventMap
			= new Dictionary<string, MotorControllerEventType>
			{
				{ "BEGIN HOME FINDING", MotorControllerEventType.BeginSequence },
				{ "END HOME FINDING", MotorControllerEventType.FinishedHomeFinding },
				{ "BEGIN MOVE", MotorControllerEventType.BeginRemoteMove },
				{ "END MOVE", MotorControllerEventType.FinishedRemoteMove },
				{ "ERROR HOME FINDING", MotorControllerEventType.ErrorHomeFinding }
			};
		
		/// <summary>
		/// Null until Initialize reads UU. Position and speed parsing need it for their suffixes.
		/// </summary>
		private string UserUnit { get; set; }
		
		/// <summary>
		/// Taken by WrappedRun. Reentrancy lets wrapped methods call each other on the same thread.
		/// </summary>
		private readonly object _lockObject = new object();

		/// <summary>
		/// Cached verbose state of the device, used by ParseResponse to decide whether prefixes and
		/// suffixes are present.
		/// </summary>
		private bool _isVerbose;
		/// <summary>
		/// While false, EnableVerbose and DisableVerbose both send their command regardless of
		/// _isVerbose.
		/// </summary>
		private bool _verboseKnown;
		/// <summary>
		/// Set only while CheckForAlarm runs, so events parsed during the alarm check wait in the
		/// queue.
		/// </summary>
		private bool _eventsDisabled;
		/// <summary>
		/// Holds labels from SearchForEvents until dispatch. The 10 is only the initial capacity,
		/// not a limit.
		/// </summary>
		private readonly Queue<string> _queuedEvents = new Queue<string>(10);

		/// <summary>
		/// Text read past the expected marker, which the next EnhancedReadUntilExpected call uses
		/// as its starting buffer.
		/// </summary>
		private string _leftOversFromLastRead = string.Empty;
		/// <summary>
		/// Restarted at the start of each EnhancedReadUntilExpected call to enforce its timeout.
		/// </summary>
		private readonly Stopwatch _readingStopwatch = new Stopwatch();

		/// <summary>
		/// Stores the text of DEBUG events for GetDebugLogs.
		/// </summary>
		private readonly CircularLog _debugLog = new CircularLog(12);
		
		#region Logging Variables
		/// <summary>
		/// These counters are passed by ref to AddLogLine, one per kind of repeated log message.
		/// </summary>
		private int _numGetPositionHeaderLogs;
		private int _numGetPositionReadLogs;
		private int _numGetPositionParseLogs;
		private int _numMovingToLogs;
		private int _numGetSpeedHeaderLogs;
		#endregion
		
		/// <summary>
		/// Removed from reads by RemoveIncompatibleMotionSettingsOutput unless the caller disables
		/// that.
		/// </summary>
		private const string IncompatibleMotionSettingsOutput = " Error: Action is not allowed. (Motion or I/O settings incompatible)";
		/// <summary>
		/// The confirmation prompt that SaveParameters waits for before answering Y.
		/// </summary>
		private const string SavePrompt = "Enter Y to proceed, other key to cancel.";
		/// <summary>
		/// Default wait for most single prompt reads, and also the default timeout of
		/// EnhancedReadUntilExpected.
		/// </summary>
		private const int ReadingTimeoutInMs = 1000;

		/// <summary>
		/// Returned by InitializeMaxSpeed when the device read fails. It is not cached.
		/// </summary>
		static readonly decimal DefaultMaxSpeed = 0.315M;
		
		#endregion Instance
		
		
		/// <summary>
		/// Makes CR and LF visible in error messages, for example "a\r\n" becomes "a\\r\\n".
		/// </summary>
		internal static string EscapeLineBreaks(in string s)
			=> s.Replace("\r", "\\r").Replace("\n", "\\n");

		/// <summary>
		/// Set by RunSequence and cleared by SequenceEnded. It guards against starting a second
		/// sequence through RunSequence.
		/// </summary>
		private bool _sequenceRunning;

		/// <summary>
		/// Selects which unit suffix ParseResponse strips: none for Number, " {UserUnit}" for
		/// Position and " {UserUnit}/sec" for Speed.
		/// </summary>
		private enum NumericResponseType
		{
			Number = 0,
			Position = 1,
			Speed = 2,
		}
	}
}
