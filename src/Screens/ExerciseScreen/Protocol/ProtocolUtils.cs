/*
 * Computes the pace readout for a running protocol. It compares current output with the ghost car
 * output at the same elapsed time, writes the signed difference as text and picks a colour pair
 * from the ratio of the two.
 */
using System;
using System.Windows.Media;
using Galroza.Model.Wpf;
using Galroza.Util.Wpf.Extensions;

namespace Galroza.Screens.ExerciseScreen.Protocol
{
    public static class ProtocolUtils
    {
        /// <summary>
        /// Bands the ratio current/previous into four ranges: below 0.97, from 0.97 to under 1.0,
        /// from 1.0 to under 1.03, and 1.03 or above. Example with a previous value of 200: 190
        /// gives 0.95, 198 gives 0.99, 204 gives 1.02 and 210 gives 1.05. A previous value within
        /// 0.001 of zero skips the division and falls in the top band.
        /// </summary>
        private static (Brush background, Brush foreground) GetUpdatedUpdateComputedOutputBrushes(double currentOutput, double previousOutputAtThisTime)
        {
            if (Math.Abs(previousOutputAtThisTime) < 0.001)
            {
                return (GalrozaColors.SecondLevelGoodBackground, GalrozaColors.SecondLevelGoodForeground);
            }

            var ratio = currentOutput / previousOutputAtThisTime;

            if (ratio < 0.97)
            {
                return (GalrozaColors.SecondLevelBadBackground, GalrozaColors.SecondLevelBadForeground);
            }

            if (ratio < 1.0)
            {
                return (GalrozaColors.FirstLevelBadBackground, GalrozaColors.FirstLevelBadForeground);
            }

            if (ratio < 1.03)
            {
                return (GalrozaColors.FirstLevelGoodBackground, GalrozaColors.FirstLevelGoodForeground);
            }

            return (GalrozaColors.SecondLevelGoodBackground, GalrozaColors.SecondLevelGoodForeground);
        }

        internal static void UpdateOutputPaceValues(
            this ProtocolBase protocol, double currentOutput,
            TimeSpan currentTime, ref int savedComputedGhostCarIndex
        )
        {
            // The index is passed by reference, so the value the call leaves is kept in the
            // caller's field for the next update.
            var previousOutputAtThisTime = Galroza.Services.ForceCell.Util.ProtocolNumberCrunching.CalculateOutputAtThisTime(
                protocol.ViewModel.GhostCarOutputPoints, currentTime, ref savedComputedGhostCarIndex
            );

            var difference = currentOutput - previousOutputAtThisTime;
            // Zero and gains get an explicit plus sign: 12.4 shows +12, and -7.6 shows -8.
            protocol.ComputedHelperValue = difference >= 0 ? $"+{difference:F0}" : difference.ToString("F0");

            var (background, foreground) = GetUpdatedUpdateComputedOutputBrushes(currentOutput, previousOutputAtThisTime);
            protocol.ComputedHelperValueBackgroundColor = background.ColorOrBlack();
            protocol.ComputedHelperValueForegroundColor = foreground.ColorOrBlack();
        }
    }
}
