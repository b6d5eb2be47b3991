/*
 * Immutable layout values for the machine image, a WPF margin and a height, built per machine
 * type.
 */
using System.Windows;

namespace Galroza.Data.Wpf
{
    public class MachineImageDimensions
    {
        public Thickness Margin { get; }
        public double Height { get; }

        public MachineImageDimensions(Thickness margin, double height)
        {
            Margin = margin;
            Height = height;
        }
    }
}
