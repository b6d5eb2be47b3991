using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Galroza.Util.Wpf.VisualTreeLinq;

namespace Galroza.Util.Wpf.Extensions
{
    public static class BindingExtensions
    {
        /// <summary>
        ///     Sets each binding on the dependency property of that name (e.g. "Visibility", "Label").
        /// </summary>
        public static void ApplyBindings(this DependencyObject target, Dictionary<string, BindingBase> bindings)
        {
            foreach (var (propertyName, binding) in bindings)
            {
                // Looks up by name on the target's own type, and an unknown name throws. Bindings
                // already set earlier in the loop stay in place.
                var property = DependencyPropertyDescriptor.FromName(propertyName, target.GetType(), target.GetType())?.DependencyProperty
                               ?? throw new ArgumentException($"{target.GetType().Name} has no dependency property named {propertyName}", nameof(bindings));
                BindingOperations.SetBinding(target, property, binding);
            }
        }

        public static void ClearBindings(this FrameworkElement element, List<DependencyProperty> properties)
        {
            foreach (var property in properties)
            {
                // Clearing also drops the bound value, so the property falls back to its style or
                // default value.
                BindingOperations.ClearBinding(element, property);
            }
        }

        /// <summary>
        ///     Binds <paramref name="target" />'s <paramref name="targetProperty" /> to the attached property of the first
        ///     element in <paramref name="content" /> (or, without content, in <paramref name="root" />) that sets it;
        ///     when no element sets it, the target gets <paramref name="defaultValue" />.
        /// </summary>
        public static void TraverseAndBind<TTarget, TValue>(this FrameworkElement root, TTarget target, DependencyProperty targetProperty,
            DependencyProperty attachedProperty, TValue defaultValue, FrameworkElement content, bool bindTwoWay = false)
            where TTarget : DependencyObject
        {
            // ReadLocalValue sees only locally set values, not those set by styles. The first
            // match in DescendantsAndSelf order wins.
            var source = (content ?? root).DescendantsAndSelf()
                .FirstOrDefault(element => element.ReadLocalValue(attachedProperty) != DependencyProperty.UnsetValue);

            if (source == null)
            {
                // Cleared first: a TwoWay binding still in place would push defaultValue into the
                // old source rather than being replaced.
                BindingOperations.ClearBinding(target, targetProperty);
                target.SetValue(targetProperty, defaultValue);
                return;
            }

            // "(0)" refers to the first path parameter, the attached property, which a plain
            // property name would not resolve.
            BindingOperations.SetBinding(target, targetProperty, new Binding
            {
                Source = source,
                Path = new PropertyPath("(0)", attachedProperty),
                Mode = bindTwoWay ? BindingMode.TwoWay : BindingMode.OneWay
            });
        }
    }
}
