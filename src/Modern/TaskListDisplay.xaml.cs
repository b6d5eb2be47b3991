/*
 * Starts the view model's tasks once, the first time a layout pass completes with the panel
 * visible, non-zero in size and the tasks not yet finished.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Galroza.ViewModels;

namespace Galroza.Modern;

public partial class TaskListDisplay : StackPanel
{
    private bool _executeCalled;

    public TaskListDisplay(TaskListDisplayViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        LayoutUpdated += OnLayoutUpdated;
    }

    private async void OnLayoutUpdated(object sender, EventArgs eventArgs)
    {
        var viewModel = (TaskListDisplayViewModel)DataContext;
        if (IsVisible && !viewModel.Finished && ActualWidth > 0.0 && ActualHeight > 0.0 && !_executeCalled)
        {
            // Set before awaiting because LayoutUpdated fires repeatedly and would otherwise start
            // the tasks again while they run.
            _executeCalled = true;
            await viewModel.ExecuteTasks();
        }
    }
}
