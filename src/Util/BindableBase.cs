using System.Runtime.CompilerServices;

namespace Galroza.Util
{
    /// <summary>
    ///     The project's bindable base: Prism's <see cref="global::Prism.Mvvm.BindableBase" /> plus the
    ///     NotifyPropertyChanged name that the older view models and domain objects call.
    /// </summary>
    public abstract class BindableBase : global::Prism.Mvvm.BindableBase
    {
        /// <summary>
        /// Lets older callers keep NotifyPropertyChanged; an omitted name becomes the calling
        /// member's name.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            RaisePropertyChanged(propertyName);
        }
    }
}
