/*
 * Code-behind for the top status bar control: dependency properties let the host bind a display
 * string, mute flags and an extra icon panel. Two click handlers take a screenshot and close the
 * main window. The screenshot handler climbs the element tree to the enclosing window, renders it
 * to a bitmap and writes it as a PNG to the desktop.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace Galroza.Screens.MainShell
{
    /// <summary>
    /// Non-generic subclass of BindingProxy fixed to TopStatusDisplayViewModel; it adds no members
    /// of its own.
    /// </summary>
    public class TopStatusProxy : Galroza.Util.Wpf.BindingProxy<TopStatusDisplayViewModel>
    {
    }

    public partial class TopStatusDisplay : UserControl
    {
        public static readonly DependencyProperty DisplayStringProperty =
            DependencyProperty.Register(
                nameof(DisplayString), typeof(string),
                typeof(TopStatusDisplay), new PropertyMetadata(null));

        public string DisplayString
        {
            get => (string)GetValue(DisplayStringProperty);
            set => SetValue(DisplayStringProperty, value);
        }

        public static readonly DependencyProperty MuteProperty =
            DependencyProperty.Register(
                nameof(Mute), typeof(bool),
                typeof(TopStatusDisplay), new PropertyMetadata(false));

        public bool Mute
        {
            get => (bool)GetValue(MuteProperty);
            set => SetValue(MuteProperty, value);
        }

        public static readonly DependencyProperty DisplayMuteIconProperty =
            DependencyProperty.Register(
                nameof(DisplayMuteIcon), typeof(bool),
                typeof(TopStatusDisplay), new PropertyMetadata(false));

        public bool DisplayMuteIcon
        {
            get => (bool) GetValue(DisplayMuteIconProperty);
            set => SetValue(DisplayMuteIconProperty, value);
        }

        public static readonly DependencyProperty OtherIconsProperty =
            DependencyProperty.Register(
                nameof(OtherIcons), typeof(Panel),
                typeof(TopStatusDisplay), new PropertyMetadata(default(Panel)));

        /// <summary>
        /// Panel supplied by the host for additional icons; null unless set.
        /// </summary>
        public Panel OtherIcons
        {
            get => (Panel)GetValue(OtherIconsProperty);
            set => SetValue(OtherIconsProperty, value);
        }


        public TopStatusDisplay()
        {
            InitializeComponent();
        }

        private void ScreenshotButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Walks up the logical Parent chain and stops at the first Window, or at the root
            // element when no window encloses this control.
            FrameworkElement parent = this;
            while (parent.Parent != null)
            {
                if (parent.Parent is FrameworkElement fwParent)
                {
                    parent = fwParent;
                    if (parent is Window)
                    {
                        break;
                    }
                }
            }

            // Create the Bitmap
            RenderTargetBitmap rtb = new RenderTargetBitmap((int)parent.ActualWidth, (int)parent.ActualHeight, 96d, 96d, PixelFormats.Pbgra32);
            // render
            rtb.Render(parent);

            // Encoder
            PngBitmapEncoder pngEncoderForWritingThePngImageToFile = new PngBitmapEncoder();
            // The bitmap is sized from ActualWidth and ActualHeight truncated to whole pixels at
            // 96 DPI, so a 1280.7 by 720.4 window yields a 1280 by 720 image.
            pngEncoderForWritingThePngImageToFile.Frames.Add(BitmapFrame.Create(rtb));

            // The name is the desktop path plus the date and a 12-hour time with AM/PM;
            // File.Create overwrites an existing file, so two shots taken within the same second
            // share one file.
            using (FileStream fs = File.Create(Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + @"\ARX Screen Shot " + string.Format("{0:yyyy_MM_dd}_at_{0:hh_mm_ss_tt}", DateTime.Now) + ".png"))
            {
                pngEncoderForWritingThePngImageToFile.Save(fs);
                MessageBox.Show("Saved to Desktop!");
            }

        }

        private void ExitButtonClick(object sender, RoutedEventArgs e)
        {
            // Null-conditional: does nothing when the application has no main window.
            Application.Current.MainWindow?.Close();
        }
    }
}
