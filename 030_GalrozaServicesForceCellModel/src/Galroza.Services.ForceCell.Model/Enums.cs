namespace Galroza.Services.ForceCell.Model
{
    public enum MotorControllerEventType
    {
        // Motor Control System Events
        BeginSequence = 0,
        BeginRep = 1,
        BeginFirstHalf = 2,
        BeginPauseAfterFirstHalf = 3,
        BeginSecondHalf = 4,
        BeginPauseAfterSecondHalf = 5,
        EndRep = 6,
        EndSequence = 7,
        SequenceEndedBeforeCompletion = 8,
        BeginHomeFind = 9,
        HomeFindError = 10,
        EndHomeFind = 11,
        BeginGuaranteedMove = 12,
        EndGuaranteedMove = 13,
        SpeedSet = 14,
        WaitingTimeLeft = 15,
        EstopTriggered = 16,
    }

    public enum EstopStatus
    {
        AllClear = 0,
        EstopTriggered = 1,
        NeedsAllClear = 2,
    }
}
