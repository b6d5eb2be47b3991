using System.ComponentModel;
using System.Threading.Tasks;

namespace Galroza.Util.Wpf
{
    /// <summary>
    ///     A job that shows its progress as a list of <see cref="TaskDescription" />s and raises PropertyChanged for
    ///     "Finished" when it is done.
    /// </summary>
    public interface ITaskListRunner : INotifyPropertyChanged
    {
        AsyncObservableCollection<TaskDescription> Tasks { get; }

        bool Finished { get; }

        /// <summary>
        /// Callers can await this, while Finished tells bindings that cannot await.
        /// </summary>
        Task Execute();
    }
}
