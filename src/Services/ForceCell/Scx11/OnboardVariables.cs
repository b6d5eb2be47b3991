/*
 * Builds the text of a motion drive's onboard program. The program has a config entry that resets
 * state and hands control to an OS loop, the loop itself, and the home-finding, move, remote-move,
 * dead-man wait, deadline-extend and e-stop sequences that the loop dispatches. Private helpers
 * return shared fragments (e-stop checks, soft-stop handling, motion waits, timer bounding and
 * remote dead-man checks), and several sequences splice these in, some with a trailing ret so the
 * enclosing sequence exits early. The sequences coordinate through single-letter drive variables.
 * The loop reads N to pick a sequence and S to soft-stop, and it records state in Z, A, C, R and
 * B.
 */
namespace Galroza.Services.ForceCell.Scx11
{
    using System;
    using Galroza.Model;

    internal static class OnboardVariables
    {
        internal const string SequenceCommandPrompt = ">>Command: ";
        internal const string NormalCommandPrompt = ">";
        internal const string NormalCommandPromptWithCarriageReturns = "\r\n>";

        internal const string SequenceEditPrompt = ") ";
        internal const string HomeFindingSequenceName = "arxhome";
        internal const string MoveSequenceName = "arxmove";
        internal const string RemoteMoveSequenceName = "remotemove";
        internal const string DeadManWaitSequenceName = "deadwait";
        internal const string EstopSequenceName = "estop";
        internal const string OsLoopSequenceName = "osloop";
        internal const string ConfigSequenceName = "config";
        internal const string IncreaseRemoteDeadmanWaitName = "rdwaitinc";

        /// <summary>
        /// Indexes into the drive's POS array that the generated ma commands target: 8 for the
        /// remote move, 4 as the retract position used after e-stop, dead-man and remote timeout,
        /// and 3 for the guaranteed move.
        /// </summary>
        internal const int RemoteMovePositionIndex = 8;
        internal const int RetractPositionIndex = 4;
        internal const int GuaranteedMoveIndex = 3;

        /// <summary>
        /// D is only read here, by the deadwait loop, so it must be assigned before deadwait is
        /// called.
        /// </summary>
        internal const string DeadManWaitAmountVariable = "D";
        private const string StartingTimeVariable = "T";
        private const string AmountWaitedVariable = "W";
        internal const string RemoteDeadmanTimeKillVariable = "V";
        /// <summary>
        /// Added to TIMER to form the remote deadline in V. With TIMER at 310000, V becomes 310002.
        /// </summary>
        private const int RemoteDeadmanTimePaddingAmount = 2;

        private const string InitialHomeFindingPositionVariable = "G";
        private const string HomeFindingTravelAmountVariable = "Q";
        internal const string HomeFindingStatusVariable = "M";
        internal const string SequenceToRunVariable = "N";
        internal const string ActualRunningSequenceVariable = "Z";
        private const string LastRunSequenceVariable = "A";
        private const string LastRunSequenceTimeVariable = "C";

        internal const string SoftStopVariable = "S";
        internal const string RunningSequenceStatusVariable = "R";
        internal const string EstopStatusVariable = "B";
        /// <summary>
        /// Values written to B. Dispatch in the OS loop only happens while B equals the all-clear
        /// value.
        /// </summary>
        private const int EstopStatusTriggered = 1;
        internal const int EstopStatusAllClear = 0;
        /// <summary>
        /// The e-stop counts as active when IN8 reads 0, so every generated check compares against
        /// EstopInputOn rather than 1.
        /// </summary>
        internal const string EstopInput = "IN8";
        internal const int EstopInputOn = 0;
        private const int SecondsPerHour = 3600;
        /// <summary>
        /// AmountOfTimerRange equals TimerUpperBound minus TimerLowerBound (432000 - 302400 =
        /// 129600), so wrapping TIMER down by it lands just above the lower bound.
        /// </summary>
        private const int TimerLowerBound = 302400;
        private const int TimerUpperBound = 432000;
        private const int AmountOfTimerRange = 129600;
        /// <summary>
        /// Emitted as "wait 0.005" at the end of every polling loop iteration.
        /// </summary>
        private static readonly decimal LoopIterationSleepAmountToKeepTheSystemFromOverheating = 0.005M;

        internal static string ConfigSequenceData()
        {
            // Clears the homed flag M and the e-stop flag B before entering the OS loop. Within
            // these sequences, B returns to 0 only here or in the timer lower-bound branch.
            return FormattableString.Invariant($@"{HomeFindingStatusVariable} = 0
                {EstopStatusVariable} = {EstopStatusAllClear}
                call {OsLoopSequenceName}");
        }

        internal static string OsLoopSequenceData()
        {
            // The order in each pass matters. E-stop and soft-stop are serviced first, and the
            // remote deadline is checked without returning. A requested sequence is dispatched
            // only while B is all clear, so after an e-stop no sequence runs until B is reset.
            return FormattableString.Invariant($@"loop
    {CheckForEstopLines()}
    {HandleSoftStopLines()}
    {RemoteDeadmanCheckLines(false)}
    if ({EstopStatusVariable} == {EstopStatusAllClear})
        {CheckAndRunLines(SequenceNumber.IncreaseRemoteDeadmanWait, IncreaseRemoteDeadmanWaitName)}
        {CheckAndRunLines(SequenceNumber.HomeFinding, HomeFindingSequenceName)}
        {CheckAndRunLines(SequenceNumber.GuaranteedMove, MoveSequenceName)}
        {CheckAndRunLines(SequenceNumber.RemoteMove, RemoteMoveSequenceName)}
        {CheckAndRunLines(SequenceNumber.DeadManWait, DeadManWaitSequenceName)}
    endif
    wait {LoopIterationSleepAmountToKeepTheSystemFromOverheating}
endl");
        }

        private static string TimerBoundingLines()
        {
            // Keeps TIMER within the bounds. If TIMER is below the lower bound, it and the M and B
            // flags are reset. Above the upper bound, TIMER drops by the range, and an armed V
            // drops by the same amount so the remaining deadline is kept. For example, TIMER
            // 432001 with V 432003 becomes 302401 with V 302403.
            return
                $@"# bounds check lines
if (TIMER < {TimerLowerBound})
    {HomeFindingStatusVariable} = 0
    {EstopStatusVariable} = 0
    TIMER = {TimerLowerBound}
endif
if (TIMER > {TimerUpperBound})
    TIMER = TIMER - {AmountOfTimerRange}
    if ({RemoteDeadmanTimeKillVariable} > 0)
        {RemoteDeadmanTimeKillVariable} = {RemoteDeadmanTimeKillVariable} - {AmountOfTimerRange}
    endif
endif";
        }

        private static string RemoteDeadmanCheckLines(bool includeReturnEarly)
        {
            // The check is armed only while V > 0. Once TIMER passes V, it soft-stops, waits for
            // motion to end, retracts if homed, and disarms V. It nests only the non-returning
            // motion wait, so the generated text does not recurse.
            return
                FormattableString.Invariant($@"{TimerBoundingLines()}
# remote deadman check lines
if ({RemoteDeadmanTimeKillVariable} > 0)
    if (TIMER > {RemoteDeadmanTimeKillVariable})
        sstop
        {WaitForMotionToEndLines()}
        if ({HomeFindingStatusVariable} == 1)
            ma POS[{RetractPositionIndex}]
            {WaitForMotionToEndLines()}
        endif
        {ResetRemoteDeadmanSwitchLines()}
        {(includeReturnEarly ? "ret" : "# not returning early")}
    endif
endif");
        }

        private static string ResetRemoteDeadmanSwitchLines()
        {
            // Setting V to 0 disarms every remote dead-man check, since each one requires V > 0.
            return FormattableString.Invariant($"{RemoteDeadmanTimeKillVariable} = {0}");
        }

        private static string CheckAndRunLines(SequenceNumber sequenceNumber, string sequenceName)
        {
            // Runs a sequence only when N holds its number. N is cleared before the call so the
            // request runs once, A and C record which sequence ran and when, and Z is set during
            // the call so the sequences can tell which caller invoked them.
            return
                FormattableString.Invariant($@"# check for {sequenceNumber} and run lines
if ({SequenceToRunVariable} == {(int) sequenceNumber})
    {ActualRunningSequenceVariable} = {(int) sequenceNumber}
    {SequenceToRunVariable} = {0}
    {LastRunSequenceVariable} = {(int) sequenceNumber}
    {LastRunSequenceTimeVariable} = TIMER
    call {sequenceName}
    {ActualRunningSequenceVariable} = {0}
endif");
        }

        private static string HandleSoftStopLines()
        {
            // On a soft-stop request, stops motion, clears S and R, and disarms the remote
            // deadline, then continues.
            return
                FormattableString.Invariant($@"# handle soft stop...
if ({SoftStopVariable} > 0)
   sstop
   {SoftStopVariable} = {0}
   {RunningSequenceStatusVariable} = {0}
   {ResetRemoteDeadmanSwitchLines()}
endif");
        }

        private static string HandleSoftStopAndReturnLines()
        {
            // Same as the non-returning version, but ends with ret so the enclosing sequence
            // exits.
            return
                FormattableString.Invariant($@"# handle soft stop and return...
if ({SoftStopVariable} > 0)
   sstop
   {SoftStopVariable} = {0}
    {RunningSequenceStatusVariable} = {0}
    {ResetRemoteDeadmanSwitchLines()}
   ret
endif");
        }

        private static string CheckForEstopAndReturnLines()
        {
            // Clears R before calling the e-stop sequence, then returns from the enclosing
            // sequence.
            return
                FormattableString.Invariant($@"# check for e-stop and return...
if ({EstopInput} == {EstopInputOn})
    {RunningSequenceStatusVariable} = {0}
    call {EstopSequenceName}
    ret
endif");
        }

        private static string CheckForEstopLines()
        {
            return FormattableString.Invariant($@"# check for e-stop
if ({EstopInput} == {EstopInputOn})
    call {EstopSequenceName}
endif");
        }

        internal static string EstopSequenceData()
        {
            // Stops motion and sets B. If homed, it retracts at velocity 2.5, then blocks until
            // IN8 leaves the active value before issuing a soft stop. The doubled braces in the
            // source produce {{...}} in the sas text.
            return
                FormattableString.Invariant($@"# e-stop hit!
hstop
{EstopStatusVariable} = {EstopStatusTriggered}
sas {{{{ESTOP TRIGGERED}}}}
if ({HomeFindingStatusVariable} == 1)
   mend
   vr 2.5
   ma POS[{RetractPositionIndex}]
endif
while ({EstopInput} == {EstopInputOn}); wend
sas {{{{ESTOP RELEASED}}}}
sstop");
        }

        private static string WaitForMotionToEndReturningLines(bool includeDeadManRemoteCheck = false)
        {
            // Polls while SIGMOVE is 1 and returns from the enclosing sequence on e-stop,
            // soft-stop or, when requested, an expired remote deadline.
            return
                FormattableString.Invariant($@"# wait for motion to end and return early if so...
while (SIGMOVE == 1)
    {(includeDeadManRemoteCheck ? RemoteDeadmanCheckLines(true) : "# remote deadman check would go here but not inserting")}
    {CheckForEstopAndReturnLines()}
    {HandleSoftStopAndReturnLines()}
    wait {LoopIterationSleepAmountToKeepTheSystemFromOverheating}
wend");
        }

        private static string WaitForMotionToEndLines()
        {
            // Services e-stop and soft-stop but keeps polling until motion ends, for callers that
            // must finish their own cleanup.
            return
                FormattableString.Invariant($@"# wait for motion to end without returning early
while (SIGMOVE == 1)
    {CheckForEstopLines()}
    {HandleSoftStopLines()}
    wait {LoopIterationSleepAmountToKeepTheSystemFromOverheating}
wend");
        }

        internal static string HomeFindingSequenceData()
        {
            // Records the start position in G before mghn and aborts once travel in the positive
            // direction exceeds 0.5. For example, starting at 10.0 and reading 10.6 gives Q = 0.6,
            // which triggers the error. M is set to 1 only if SIGHOME reads 1 after motion stops.
            return
                FormattableString.Invariant($@"sas {{{{BEGIN HOME FINDING}}}}
vr 1.0
vs 0.1
ta 0.1
td 0.1
while (SIGMOVE == 1) 
  {CheckForEstopAndReturnLines()}
  {HandleSoftStopLines()}
  wait {LoopIterationSleepAmountToKeepTheSystemFromOverheating}
wend
{InitialHomeFindingPositionVariable} = PC
mghn
while (SIGMOVE == 1)
  {HomeFindingTravelAmountVariable} = PC - {InitialHomeFindingPositionVariable}
  if ({HomeFindingTravelAmountVariable} > 0.5)
   sas {{{{ERROR HOME FINDING}}}}
   sstop
   ret
  endif
  {CheckForEstopAndReturnLines()}
  {HandleSoftStopLines()}
  wait {LoopIterationSleepAmountToKeepTheSystemFromOverheating}
wend
if (SIGHOME == 1)
  {HomeFindingStatusVariable} = 1
endif
sas {{{{END HOME FINDING}}}}");
        }

        internal static string IncreaseRemoteDeadmanWaitData()
        {
            // Pushes an armed deadline to TIMER + 2. If V is 0, it does nothing, so it cannot
            // re-arm a disarmed remote move.
            return
                FormattableString.Invariant($@"if ({RemoteDeadmanTimeKillVariable} > 0)
    {RemoteDeadmanTimeKillVariable} = TIMER + {RemoteDeadmanTimePaddingAmount}
endif");
        }

        internal static string GuaranteedMoveSequenceData()
        {
            // Sets R to 1 and waits for motion to end, returning on stop, both before and after
            // moving to POS[3]. It then falls into the dead-man wait.
            return
                FormattableString.Invariant($@"sas {{{{BEGIN MOVE}}}}
{RunningSequenceStatusVariable} = {EstopStatusTriggered}
{WaitForMotionToEndReturningLines()}
ma POS[{GuaranteedMoveIndex}]
{WaitForMotionToEndReturningLines()}
sas {{{{END MOVE}}}}
# dead man wait time is specified before this is called
call {DeadManWaitSequenceName}");
        }

        internal static string DeadManWaitSequenceData()
        {
            // Sets R to 2 and loops until TIMER - T reaches D, returning early on e-stop or
            // soft-stop. For example, with D = 5 and T = 310000, the loop ends once TIMER reaches
            // 310005. It then retracts, labels the message by Z, and waits for the move.
            return
                FormattableString.Invariant($@"{StartingTimeVariable} = TIMER
{RunningSequenceStatusVariable} = {2}
{AmountWaitedVariable} = {0}
while ({AmountWaitedVariable} < {DeadManWaitAmountVariable})
   {AmountWaitedVariable} = TIMER - {StartingTimeVariable}
   {CheckForEstopAndReturnLines()}
   {HandleSoftStopAndReturnLines()}
   wait {LoopIterationSleepAmountToKeepTheSystemFromOverheating}
wend
ma POS[{RetractPositionIndex}]
if ({ActualRunningSequenceVariable} == {2})
    sas {{{{DEADMAN TRIGGERED MOVE}}}}
endif
if ({ActualRunningSequenceVariable} == {4})
    sas {{{{DEADMAN TRIGGERED WAIT}}}}
endif
{WaitForMotionToEndReturningLines()}");
        }

        internal static string RemoteMoveSequenceData()
        {
            // Waits for earlier motion, with the remote check able to return. It then arms V and
            // starts the move without waiting, leaving the OS loop to stop the move unless
            // rdwaitinc keeps extending V.
            return
                FormattableString.Invariant($@"{WaitForMotionToEndReturningLines(true)}
            {RemoteDeadmanTimeKillVariable} = TIMER + {RemoteDeadmanTimePaddingAmount}
ma POS[{RemoteMovePositionIndex}]");
        }
    }
}
