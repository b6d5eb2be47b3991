/*
 * Flash bar that offers to remove older installed copies and stays visible while
 * UninstallPreviousVersionsStatus reports any. The button uninstalls them and recreates the
 * desktop shortcut. It then re-raises Visible, so the bar re-reads HasAnyPreviousVersions and
 * hides if none remain.
 */
using System.Windows.Input;
using System.Windows.Media;
using Galroza.Model.Wpf;
using Galroza.ViewModels;
using Prism.Commands;
using Prism.Mvvm;
using Galroza.WapMigration;
using Galroza.Services.FilePaths;

namespace Galroza.HomeScreen;

public class UninstallPreviousVersionsFlashBar : BindableBase, IFlashBarViewModel
{
    private UninstallPreviousVersionsStatus UninstallStatus { get; }
    public string StatusText { get; } = "We recommend uninstalling the previous copies of the software";
    public string ButtonText { get; } = "Uninstall Previous Software";
    public bool ButtonVisible { get; } = true;
    /// <summary>
    /// Close does nothing and CloseVisible defaults to false, so this bar can't be dismissed from
    /// its close control.
    /// </summary>
    public ICommand CloseCommand { get; } = new DelegateCommand(() => { });
    public Brush Background { get; } = GalrozaColors.GalrozaYellow;
    public Brush Foreground { get; } = GalrozaColors.GalrozaBlack;
    public UninstallPreviousVersionsFlashBar(UninstallPreviousVersionsStatus uninstallStatus)
    {
        UninstallStatus = uninstallStatus;
        CommandToRun = new DelegateCommand(
            () =>
            {
                UninstallStatus.UninstallOldVersions();
                DesktopShortcutCreation.CreateShortcut();
                RaisePropertyChanged(nameof(Visible));
            }
        );
    }

    public ICommand CommandToRun { get; }
    public bool CloseVisible { get; }

    /// <summary>
    /// Computed on each read. Only the button's RaisePropertyChanged makes bindings re-read it.
    /// </summary>
    public bool Visible => UninstallStatus.HasAnyPreviousVersions;
}
