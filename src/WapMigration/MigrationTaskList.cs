/*
 * Runs the migration to the packaged Windows app as a visible task list. It first copies data
 * files if needed, then checks side loading. If side loading is off, it schedules the elevated
 * code-signing tool, shuts the app down and ends the run there. Otherwise it opens the app
 * installer for the package on the configured update channel and shuts down.
 */
using System.ComponentModel;
using System.Windows.Controls;
using Galroza.Config;
using Galroza.Util;
using Galroza.Util.Wpf;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows;
using Galroza.Services.FilePaths;

namespace Galroza.WapMigration
{
    public class MigrationTaskList : ITaskListRunner
    {
        private readonly MachineOptions _options;

        public AsyncObservableCollection<TaskDescription> Tasks { get; } = new AsyncObservableCollection<TaskDescription>();
        
        public MigrationTaskList(MachineOptions options)
        {
            _options = options;
        }

        /// <summary>
        /// Declared for the interface but never raised here.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public Task Execute()
        {
            // Marked done in both branches, so the list shows the step as complete even when
            // nothing had to be copied.
            var copyData = new TaskDescription { Text = "Copying data files to Documents folder" };
            Tasks.Add(copyData);
            if (DataFileCopying.NeedsToCopy())
            {
                copyData.MarkInProgress("In Progress");
                DataFileCopying.PerformCopy();
                copyData.MarkDone("Done");
            }
            else
            {
                copyData.MarkDone("Done");
            }

            var codeSigning = new TaskDescription { Text = "Enabling Side Loading" };
            Tasks.Add(codeSigning);
            if (SideLoadingCheck.SideLoadingIsAlreadyEnabled())
            {
                codeSigning.MarkDone("Done");
            }
            else
            {
                // this runs the codesigning tool, and stops execution right here
                codeSigning.MarkInProgress("In Progress");
                SideLoadingCheck.EnableSideLoading();
                return Task.CompletedTask;
                // tool will re-run 'Galroza' application after adding the certificates, and the user plays the "UAC Prompt for Admin" game
            }

            var runInstaller = new TaskDescription() { Text = "Installing Windows 10 App" };
            Tasks.Add(runInstaller);
            runInstaller.MarkInProgress("In Progress");
            // Opened through the shell as an ms-appinstaller URI; the machine's update channel
            // becomes part of the source host name.
            Process.Start(new ProcessStartInfo($"ms-appinstaller:?source=http://{_options.UpdateChannel}.dl.example/Galroza.Wap.appinstaller") { UseShellExecute = true });
            // The app exits right after handing off to the installer, so no later task entries are
            // added.
            Application.Current.Shutdown();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Never assigned, so it is always false.
        /// </summary>
        public bool Finished { get; }
    }
}
