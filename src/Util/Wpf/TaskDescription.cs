namespace Galroza.Util.Wpf
{
    /// <summary>
    ///     One line of a task list shown while a long job runs (migrations, data fixes, logging in): what is being done and
    ///     how far it got.
    /// </summary>
    public class TaskDescription : BindableBase
    {
        private string _text;
        private string _status;
        private TaskState _state;

        /// <summary>
        /// Builds a row that is already in progress, with the status text "In Progress".
        /// </summary>
        public static TaskDescription CreateInProgressTask(string text)
        {
            var task = new TaskDescription { Text = text };
            task.MarkInProgress("In Progress");
            return task;
        }

        public string Text
        {
            get => _text;
            set => SetProperty(ref _text, value);
        }

        public string Status
        {
            get => _status;
            // Status and State are changed only together, through the Mark methods.
            private set => SetProperty(ref _status, value);
        }

        public TaskState State
        {
            get => _state;
            private set => SetProperty(ref _state, value);
        }

        public void MarkInProgress(string status) => Mark(TaskState.InProgress, status);

        public void MarkDone(string status) => Mark(TaskState.Done, status);

        public void MarkFailed(string status) => Mark(TaskState.Failed, status);

        /// <summary>
        /// State is set before Status, so handlers of the State change still see the old status
        /// text.
        /// </summary>
        private void Mark(TaskState state, string status)
        {
            State = state;
            Status = status;
        }
    }

    public enum TaskState
    {
        /// <summary>
        /// The default state of a new TaskDescription until a Mark method runs.
        /// </summary>
        NotStarted,
        InProgress,
        Done,
        Failed
    }
}
