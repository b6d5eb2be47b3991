/*
 * Supplies fixed WPF layout values for the Alpha machine: where the metronome sits and how the
 * machine image is placed. Each call builds a new object.
 */
using System.Windows;

using Galroza.Data.Domain;

namespace Galroza.Data.Wpf
{
    public static class AlphaConfigurationExtensions
    {
        /// <summary>
        /// Only the left and top margins offset the metronome; the width and height stay the same
        /// for every Alpha configuration.
        /// </summary>
        public static MetronomeDimensions Dimensions()
        {
            return new MetronomeDimensions(
                margin: new Thickness(left: 1068, top: 315, right: 0, bottom: 0), 
                width: 535, 
                height: 200
            );
        }

        /// <summary>
        /// The negative bottom margin lets the image extend 20 units past its container's bottom
        /// edge.
        /// </summary>
        public static MachineImageDimensions ImageDimensions()
        {
            return new MachineImageDimensions(
                margin: new Thickness(left: 0, top: 0, right: 0, bottom: -20), 
                height: 860
            );
        }
    }
}
