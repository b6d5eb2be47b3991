/*
 * Shows a modal save or open dialog on the calling thread, then passes the chosen path to the
 * given action on a thread-pool task. Cancelling the dialog returns an already completed task and
 * never calls the action.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Galroza.Util.Wpf
{
    /// <summary>
    ///     Asks for a CSV file to write or read, then runs the export or import with it off the UI thread.
    /// </summary>
    public static class FileDialogUtils
    {
        /// <summary>
        /// The filter pairs display text with patterns, and the first pair is selected by default,
        /// so CSV files are shown unless the user picks "All files".
        /// </summary>
        private const string CsvFilter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*";

        public static Task ShowExportDialog(Action<string> export, string defaultFileName)
        {
            var dialog = new SaveFileDialog
            {
                FileName = defaultFileName,
                DefaultExt = ".csv",
                Filter = CsvFilter,
                AddExtension = true,
                OverwritePrompt = true
            };

            return dialog.ShowDialog() == true
                ? Task.Run(() => export(dialog.FileName))
                : Task.CompletedTask;
        }

        public static Task ShowImportDialog(Action<string> import)
        {
            var dialog = new OpenFileDialog
            {
                DefaultExt = ".csv",
                Filter = CsvFilter,
                CheckFileExists = true
            };

            return dialog.ShowDialog() == true
                ? Task.Run(() => import(dialog.FileName))
                : Task.CompletedTask;
        }
    }
}
