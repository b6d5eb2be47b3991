using System;
using System.ComponentModel;
using System.Windows;

namespace Galroza.Util.Wpf
{
    /// <summary>
    ///     Listens to changes of a dependency property on one object, for properties that have no changed event.
    /// </summary>
    public static class DependencyPropertyListening
    {
        /// <summary>
        /// The descriptor holds target and handler strongly. Each add needs a matching remove with
        /// the same handler before they can be collected.
        /// </summary>
        public static void AddValueChangedListener(DependencyObject target, DependencyProperty property, EventHandler handler)
        {
            // FromProperty gives null when the property does not apply to the target's type; then
            // nothing is added.
            DependencyPropertyDescriptor.FromProperty(property, target.GetType())?.AddValueChanged(target, handler);
        }

        public static void RemoveValueChangedListener(DependencyObject target, DependencyProperty property, EventHandler handler)
        {
            DependencyPropertyDescriptor.FromProperty(property, target.GetType())?.RemoveValueChanged(target, handler);
        }
    }
}
