/*
 * Shows a task runner's task list and completion state, relaying the runner's property changes
 * under this view model's own property names. Close is available only once the runner reports
 * Finished, and with autoFinish it runs itself at that moment. ExecuteTasks runs the runner and
 * resumes on the captured context.
 */
using System.Collections.ObjectModel;
using Galroza.Util;
using Galroza.Util.Wpf;
using System.Threading.Tasks;
using Prism.Commands;

namespace Galroza.ViewModels
{
    public class TaskListDisplayViewModel : BindableBase 
    {
        private readonly ITaskListRunner _taskListRunner;
        private string _title;
        private readonly bool _autoFinish;
		
        public TaskListDisplayViewModel(ITaskListRunner taskListRunner, System.Action closeAction, string title, bool autoFinish = false)
        {
            _taskListRunner = taskListRunner;
            _title = title;
            _autoFinish = autoFinish;
            _taskListRunner.PropertyChanged += _taskListRunner_PropertyChanged;
            // Close stays disabled until the runner is finished; the caller's action does the
            // actual closing.
            CloseCommand = new DelegateCommand(closeAction, () => Finished);
        }

        private void _taskListRunner_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // The runner's Tasks maps to TaskList here; other property names are ignored.
                case "Tasks":
                    NotifyPropertyChanged("TaskList");
                    break;
                case "Finished":
                    NotifyPropertyChanged("Finished");
                    CloseCommand.RaiseCanExecuteChanged();
                    // Auto-close happens only in response to a Finished change notification, so a
                    // runner already finished before this handler was attached does not trigger
                    // it.
                    if(CloseCommand.CanExecute() && _autoFinish){ CloseCommand.Execute(); }
                    break;
            }
        }
		
        public async Task ExecuteTasks()
        {
            // ConfigureAwait(true) resumes on the captured synchronization context after the
            // runner completes.
            await _taskListRunner.Execute().ConfigureAwait(true);
        }
        public ObservableCollection<TaskDescription> TaskList { get { return _taskListRunner.Tasks; } }
        
        public bool Finished
        {
            get { return _taskListRunner.Finished; }
        }
		
        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                NotifyPropertyChanged("Title");
            }
        }

        public DelegateCommand CloseCommand { get; set; }
    }
}
