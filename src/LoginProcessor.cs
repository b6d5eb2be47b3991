/*
 * Drives the new-user login step as a visible task list. It waits briefly, hands the OAuth
 * response to the state machine to get a user, and makes that user the current session user. It
 * then appends a closing message and raises Finished so bound views can react.
 */
using System.Threading.Tasks;
using Galroza.Infrastructure.Events;
using Galroza.Services.DataSync.OAuth.Flow.NewUser;
using Galroza.Util;
using Galroza.Util.Wpf;

namespace Galroza
{
    internal class LoginProcessor : BindableBase, ITaskListRunner
    {
        private readonly GalrozaStateMachine _fsm;
        private readonly NewUserResponseUrl _response;
        private bool _finished;

        public LoginProcessor(GalrozaStateMachine fsm, NewUserResponseUrl response)
        {
            _fsm = fsm;
            _response = response;
        }

        /// <summary>
        /// Entries are appended in the order steps start, so a bound list shows progress from top
        /// to bottom.
        /// </summary>
        public AsyncObservableCollection<TaskDescription> Tasks { get; } = new AsyncObservableCollection<TaskDescription>();

        public async Task Execute()
        {
            var processResponseTask = TaskDescription.CreateInProgressTask("Setting user up in the database...");
            Tasks.Add(processResponseTask);

            // Wait a bit for new user db insertion
            await Task.Delay(500);

            var user = await _fsm.ProcessUserResponse(_response);
            processResponseTask.MarkDone("Done");

            _fsm.SetCurrentSessionUser(user, true);

            // Nothing in this class marks this entry done; Finished signals the end instead.
            var finalMessage = TaskDescription.CreateInProgressTask("Continue on with your workout.  Your data should be synced up when you're done...");
            Tasks.Add(finalMessage);
            Finished = true;
        }

        public bool Finished
        {
            get => _finished;
            // Raises change notification on every set, even when the value does not change.
            private set
            {
                _finished = value;
                NotifyPropertyChanged(nameof(Finished));
            }
        }
    }
}
