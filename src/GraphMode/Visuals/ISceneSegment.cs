using System.ComponentModel;
using System.Windows.Media;
using Microsoft.WindowsAPICodePack.DirectX.Direct2D1;
using System.Collections.ObjectModel;

namespace Galroza.GraphMode.Visuals
{
    /// <summary>
    /// Interface representing what any part of a graph scene should expose in order to be renderable
    /// </summary>
    public interface ISceneSegment : INotifyPropertyChanged
    {
        Color Color { get; set; }
        /// <summary>
        /// No setter: callers edit this collection in place, and ObservableCollection reports each
        /// change.
        /// </summary>
        ObservableCollection<Point2F> Points { get; }
    }
}
