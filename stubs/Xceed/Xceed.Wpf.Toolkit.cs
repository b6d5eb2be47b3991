// Stands in for Xceed Extended WPF Toolkit (Xceed.Wpf.Toolkit): the WatermarkTextBox, under the toolkit's XAML namespace.

using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class WatermarkTextBox : TextBox
    {
    }
}
