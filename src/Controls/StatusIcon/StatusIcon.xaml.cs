/*
 * Code-behind for a status icon control that exposes its status, label and visibility command as
 * dependency properties, so XAML can bind them.
 */
using System.Windows;
using System.Windows.Input;
using Galroza.Infrastructure;

namespace Galroza.Controls.StatusIcon
{
    public partial class StatusIcon
    {
        /// <summary>
        /// An icon whose Status is never set reports WorkingAsExpected, the registered default.
        /// </summary>
        public static readonly DependencyProperty StatusProperty =
            DependencyProperty.Register(nameof(Status), typeof(IconStatus), typeof(StatusIcon),
                new PropertyMetadata(IconStatus.WorkingAsExpected));

        /// <summary>
        /// Label and ToggleVisibilityCommand have no metadata, so both default to null.
        /// </summary>
        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register(nameof(Label), typeof(string), typeof(StatusIcon));

        public static readonly DependencyProperty ToggleVisibilityCommandProperty =
            DependencyProperty.Register(nameof(ToggleVisibilityCommand), typeof(ICommand), typeof(StatusIcon));

        public StatusIcon()
        {
            InitializeComponent();
        }

        public IconStatus Status
        {
            get => (IconStatus) GetValue(StatusProperty);
            set => SetValue(StatusProperty, value);
        }

        public string Label
        {
            get => (string) GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        public ICommand ToggleVisibilityCommand
        {
            get => (ICommand) GetValue(ToggleVisibilityCommandProperty);
            set => SetValue(ToggleVisibilityCommandProperty, value);
        }
    }
}
