/*
 * A control that only loads its XAML and exposes Text, FontSize and FontFamily as dependency
 * properties registered on itself for that XAML to use; it holds no other logic.
 */
using System.Windows;

namespace Galroza.AppControls
{
    /// <summary>
    /// Interaction logic for MachineDesignation.xaml
    /// </summary>
    public partial class MachineDesignation
    {
        public MachineDesignation()
        {
            InitializeComponent();
        }

        #region Text Dependency Property
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof (string), typeof (MachineDesignation), new PropertyMetadata(null));

        public string Text
        {
            get { return (string) GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }
        #endregion
        #region FontSize Dependency Property
        /// <summary>
        /// Registered with MachineDesignation as owner and a default of 20.0, so an instance with
        /// no FontSize set reports 20.0.
        /// </summary>
        public static readonly DependencyProperty FontSizeProperty =
            DependencyProperty.Register("FontSize", typeof (double), typeof (MachineDesignation), new PropertyMetadata(20.0));

        public double FontSize
        {
            get { return (double) GetValue(FontSizeProperty); }
            set { SetValue(FontSizeProperty, value); }
        }
        #endregion
        #region FontFamily Dependency Property

        /// <summary>
        /// Default is null until a family is assigned.
        /// </summary>
        public static readonly DependencyProperty FontFamilyProperty = 
            DependencyProperty.Register("FontFamily", typeof(System.Windows.Media.FontFamily), typeof(MachineDesignation), new PropertyMetadata(null));

        public System.Windows.Media.FontFamily FontFamily
        {
            get { return (System.Windows.Media.FontFamily)GetValue(FontFamilyProperty); }
            set { SetValue(FontFamilyProperty, value); }
        }

        #endregion

    }
}
