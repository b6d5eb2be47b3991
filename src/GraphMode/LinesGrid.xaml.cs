/*
 * Draws a grid of evenly spaced vertical and horizontal lines using the tiled VerticalLines and
 * HorizontalLines brushes. RecreateLines recomputes their Viewbox and Viewport from the control's
 * actual size, ColumnWidth, Rows and LineThickness. It runs on load, on every resize and whenever
 * ColumnWidth or Rows change. Graph sets Height and ColumnWidth and then calls it directly.
 */
using System.Windows;
using System.Windows.Media;

namespace Galroza.GraphMode
{
    /// <summary>
    /// Interaction logic for LinesGrid.xaml
    /// </summary>
    public partial class LinesGrid
    {
        public static readonly DependencyProperty ColumnWidthProperty = DependencyProperty.Register(nameof(ColumnWidth), typeof(double), typeof(LinesGrid),
            new PropertyMetadata((double)30, ColumnWidth_Changed));

        public static readonly DependencyProperty RowsProperty = DependencyProperty.Register(nameof(Rows), typeof(int), typeof(LinesGrid), new PropertyMetadata(1, Rows_Changed));

        public static readonly DependencyProperty LineThicknessProperty =
            DependencyProperty.Register(nameof(LineThickness), typeof(double), typeof(LinesGrid),
            new PropertyMetadata((double)1));

        public static readonly DependencyProperty LineBrushProperty = DependencyProperty.Register(nameof(LineBrush), typeof(Brush), typeof(LinesGrid), new PropertyMetadata(Brushes.Black));

        public LinesGrid()
        {
            // Lets bindings in the XAML that have no explicit source resolve against this
            // control's own properties.
            DataContext = this;
            InitializeComponent();
            Loaded += LinesGrid_Loaded;
        }

        public int Rows
        {
            get { return (int)GetValue(RowsProperty); }
            set { SetValue(RowsProperty, value); }
        }

        public double LineThickness
        {
            get { return (double)GetValue(LineThicknessProperty); }
            set { SetValue(LineThicknessProperty, value); }
        }

        public Brush LineBrush
        {
            get { return (Brush)GetValue(LineBrushProperty); }
            set { SetValue(LineBrushProperty, value); }
        }

        public double ColumnWidth
        {
            get { return (double)GetValue(ColumnWidthProperty); }
            set { SetValue(ColumnWidthProperty, value); }
        }

        /// <summary>
        /// Any change to the column width rebuilds the tiles at once.
        /// </summary>
        private static void ColumnWidth_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((LinesGrid)d).RecreateLines();
        }

        private static void Rows_Changed(object sender, DependencyPropertyChangedEventArgs e)
        {
            ((LinesGrid)sender).RecreateLines();
        }

        private void LinesGrid_Loaded(object sender, RoutedEventArgs e)
        {
            RecreateLines();
        }

        /// <summary>
        /// Any resize, including Graph assigning Height, recomputes the tile geometry for the new
        /// size.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            RecreateLines();
        }

        internal void RecreateLines()
        {
            // Before layout the size is zero, and the viewport math below would divide by it.
            if (ActualWidth <= 0 || ActualHeight <= 0)
            {
                return;
            }

            // This count can be fractional: a width of 300 with ColumnWidth 30 gives 10, and a
            // width of 310 gives about 10.33.
            double numColumns = ActualWidth / ColumnWidth;

            //Vertical lines
            const double viewboxHeight = 1;
            double viewboxWidth = ColumnWidth;
            VerticalLines.Viewbox = new Rect(0, 0, viewboxWidth, viewboxHeight);


            //Horizontal lines
            double viewboxWidth2 = 1;
            // With a height of 200, thickness 1 and 4 rows, the viewbox height is 50.
            double viewboxHeight2 = (ActualHeight / (LineThickness * Rows));
            HorizontalLines.Viewbox = new Rect(0, 0, viewboxWidth2, viewboxHeight2);

            // This takes one line thickness, as a fraction of the width, off the unit before
            // dividing by the column count: (1 - 1/300) / 10 ≈ 0.0997 of the width per tile.
            double viewportWidth = (1 - LineThickness / ActualWidth) / numColumns;
            VerticalLines.Viewport = new Rect(0, 0, viewportWidth, 1);
            // Same rule for rows: with a height of 200, thickness 1 and 4 rows, (1 - 0.005) / 4 =
            // 0.24875 of the height per tile.
            double viewportHeight = (1 - LineThickness / ActualHeight) / Rows;
            HorizontalLines.Viewport = new Rect(0, 0, 1, viewportHeight);

        }
    }
}
