using System;
using System.Windows;

namespace Galroza.Util.Wpf
{
    /// <summary>
    ///     A resource that carries a view model (<see cref="Data" />) to bindings outside the visual tree's DataContext
    ///     (menus, columns, tooltips): bind to {Binding Data, Source={StaticResource Proxy}}.
    /// </summary>
    public class BindingProxy<T> : Freezable
    {
        /// <summary>
        /// As a Freezable, a resource of this type picks up the DataContext where it is declared,
        /// though it is outside the visual tree.
        /// </summary>
        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register(nameof(Data), typeof(T), typeof(BindingProxy<T>), new UIPropertyMetadata(null));

        public T Data
        {
            get => (T)GetValue(DataProperty);
            set => SetValue(DataProperty, value);
        }

        /// <summary>
        /// Cloning needs a new instance of the exact closed generic type, hence GetType() and not a
        /// fixed type.
        /// </summary>
        protected override Freezable CreateInstanceCore() => (Freezable)Activator.CreateInstance(GetType());
    }
}
