using Prism.Mvvm;

namespace Galroza.ViewModels
{
    /// <summary>
    ///     The progress of a data export: which client (by the first letter of their last name) and how far through their exercises.
    /// </summary>
    public class ExportProgressViewModel : BindableBase
    {
        private bool _progressVisible;
        private string _title = "";
        private double _progress;

        public bool ProgressVisible
        {
            get => _progressVisible;
            set => SetProperty(ref _progressVisible, value);
        }

        public string Title
        {
            get => _title;
            private set => SetProperty(ref _title, value);
        }

        /// <summary>
        ///     Percent of the current client's exercises done.
        /// </summary>
        public double Progress
        {
            get => _progress;
            private set => SetProperty(ref _progress, value);
        }

        /// <summary>
        /// Tuple order is last-name letter, client number, exercise number, exercise count; ('S',
        /// 2, 3, 12) gives the title "Exporting client 2 (S)".
        /// </summary>
        public void HandleExportProgress((char, int, int, int) progress)
        {
            var (lastNameLetter, clientNumber, exerciseNumber, exerciseCount) = progress;
            Title = $"Exporting client {clientNumber} ({lastNameLetter})";
            // For example, exercise 3 of 12 gives 25; a zero count gives 0 instead of dividing by
            // zero.
            Progress = exerciseCount > 0 ? 100.0 * exerciseNumber / exerciseCount : 0;
        }
    }
}
