/*
 * Holds one colour and its own observable list of Direct2D points, together with a fixed offset
 * giving where those points begin in the graph's data. Only a colour change raises
 * PropertyChanged. Anyone who needs to see point edits must subscribe to Points, as the line scene
 * does.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Microsoft.WindowsAPICodePack.DirectX.Direct2D1;

namespace Galroza.GraphMode.Visuals
{
    /// <summary>
    /// One single-coloured run of points of a scene, remembering where its points start in the graph's data
    /// </summary>
    public class SceneSegment : ISceneSegment
    {
        private Color _color;

        public SceneSegment(Color color, int pointCollectionStartOffset)
        {
            _color = color;
            // The offset is set only here and cannot be changed afterwards.
            PointCollectionStartOffset = pointCollectionStartOffset;
            Points = new ObservableCollection<Point2F>();
        }

        public Color Color
        {
            get => _color;
            set
            {
                _color = value;
                // CallerMemberName supplies "Color" as the property name.
                NotifyPropertyChanged();
            }
        }

        public ObservableCollection<Point2F> Points { get; }

        public int PointCollectionStartOffset { get; }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
