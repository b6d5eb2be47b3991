using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Galroza.Util.Wpf.VisualTreeLinq;

namespace Galroza.Behaviors
{
    /// <summary>
    /// Attached behaviour: a click on any registered button disables every registered button until
    /// ReEnableButtons is called. The list is static, so it spans every window.
    /// </summary>
    public class DisableAfterClickBehavior
    {
        public static readonly DependencyProperty EnabledProperty =
            DependencyProperty.RegisterAttached("Enabled", typeof(Boolean),
            typeof(DisableAfterClickBehavior), new PropertyMetadata(false, OnEnabledChanged));



        private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {

            var btn = d as Button;
            if (btn == null)
            {
                return;
            }

            if ((bool)e.NewValue == false)
            {
                RemoveButton(btn);
                return;
            }


            AddButton(btn);
        }

        private static void AddButton(Button btn)
        {
            // Drops a pending reload handler so a button is not registered twice.
            btn.Loaded -= HandleButtonLoaded;
            btn.Click += DisableAfterClick;
            btn.Unloaded += HandleButtonUnloaded;
            CurrentButtons.Add(btn);
        }

        private static void RemoveButton(Button btn)
        {
            btn.Click -= DisableAfterClick;
            btn.Unloaded -= HandleButtonUnloaded;
            CurrentButtons.Remove(btn);
        }

        /// <summary>
        /// Unregisters on unload so the static list does not hold the button. It re-registers on
        /// the next load if Enabled is still true.
        /// </summary>
        private static void HandleButtonUnloaded(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (!(sender is Button))
            {
                throw new ArgumentException("Sender of unload event was somehow not a button!");
            }

            RemoveButton(btn);
            btn.Loaded += HandleButtonLoaded;
        }

        private static void HandleButtonLoaded(object sender, RoutedEventArgs e)
        {
            var btn = (Button)sender;
            btn.Loaded -= HandleButtonLoaded;
            if (GetEnabled(btn))
            {
                AddButton(btn);
            }
        }

        private static void DisableAfterClick(object sender, RoutedEventArgs e)
        {
            // Disables all registered buttons, not only the one clicked.
            foreach (var btn in CurrentButtons)
            {
                btn.IsEnabled = false;
            }

        }

        private static List<Button> CurrentButtons { get; } = new List<Button>();

        public static void SetEnabled(DependencyObject element, bool value)
        {
            element.SetValue(EnabledProperty, value);
        }

        public static bool GetEnabled(DependencyObject element)
        {
            return (bool)element.GetValue(EnabledProperty);
        }

        public static void ReEnableButtons()
        {
            foreach (var b in CurrentButtons)
            {
                b.IsEnabled = true;
            }
        }

        /// <summary>
        /// Enables disabled buttons on a provided parent of the currently clicked button.
        /// To be used in nested user controls, to re-enable buttons that were somehow disabled by the events of the users control.
        /// However, we don't want to just call the static method above, because it might enable buttons from another part of the UI that aren't in the same scope as the provided dependency object.
        /// So this method enables only the buttons descendant from the dependency object while also having the EnabledProperty set.
        /// This method is therefore much more precise.
        /// </summary>
        public static void ReEnableButtons(FrameworkElement parent)
        {
            // Only local values of Enabled count, not styled ones. Every element with a local
            // value must be a Button, or the Cast throws.
            foreach (var btn in parent.DescendantsAndSelf().Where(d => d.ReadLocalValue(EnabledProperty)!= DependencyProperty.UnsetValue).Cast<Button>())
            {
                if (((Boolean)btn.GetValue(EnabledProperty)) == true)
                {
                    btn.IsEnabled = true;
                }
                
            }
        }
    }
}
