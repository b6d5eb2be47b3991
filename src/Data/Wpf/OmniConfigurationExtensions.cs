/*
 * Supplies Omni machine layout values: a fixed image placement, and a metronome placement that
 * changes with the configured pulley. Each call builds a new object.
 */
using System.Windows;

using Galroza.Data.Domain;

namespace Galroza.Data.Wpf
{
    public static class OmniConfigurationExtensions
    {
        /// <summary>
        /// Zero margin on all four sides, unlike Alpha's negative bottom margin.
        /// </summary>
        public static MachineImageDimensions ImageDimensions()
        {
            return new MachineImageDimensions(
                margin: new Thickness(0),
                height: 870
            );
        }

        /// <summary>
        /// Each of the four listed pulleys maps to its own margin and size. For example,
        /// RoundPulleyAboveHip yields a 240 by 375 box offset 1125 from the left and 255 from the
        /// top. A null config throws here because PulleyUsed is read directly.
        /// </summary>
        public static MetronomeDimensions Dimensions(this OmniConfiguration config)
        {
            switch (config.PulleyUsed)
            {
                case Pulley.UpperArmsGreenLongRopeAndLightBlueStrap:
                    return new MetronomeDimensions(
                        margin: new Thickness(left: 770, top: 455, right: 0, bottom: 0),
                        width: 545,
                        height: 200
                    );
                case Pulley.LargeUpwardPulley:
                    return new MetronomeDimensions(
                        margin: new Thickness(left: 835, top: 355, right: 0, bottom: 0),
                        width: 240,
                        height: 500
                    );
                case Pulley.RoundPulleyAboveHip:
                    return new MetronomeDimensions(
                        margin: new Thickness(left: 1125, top: 255, right: 0, bottom: 0),
                        width: 240,
                        height: 375
                    );
                case Pulley.LowerPulleyWithRopeAndNormalStrap:
                    return new MetronomeDimensions(
                        margin: new Thickness(left: 745, top: 525, right: 0, bottom: 0),
                        width: 500,
                        height: 200
                    );
                // Any Pulley value not listed above gets a 100 by 100 box at zero margin rather
                // than null.
                default:
                    return new MetronomeDimensions(new Thickness(0), 100, 100);
            }
        }
    }
}
