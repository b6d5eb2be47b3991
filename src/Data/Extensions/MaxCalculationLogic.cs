/*
 * Derives concentric and eccentric peak loads, and inroad percentages, from an ExerciseSet.
 * CalculateMaxes updates the set in place and stamps MaxAlgorithm with the current version, so
 * later calls skip sets already computed by that version. Both methods handle static-mode sets and
 * some hardware revisions separately. Otherwise they rebuild time-span data from DetailedData and
 * take the peaks for each direction with GetMaxPoints.
 */
using Galroza.Data.Domain;
using Galroza.Data.GraphTypes;
using System.Collections.ObjectModel;
using System.Linq;

namespace Galroza.Data.Extensions
{
    public static class MaxCalculationLogic
    {
        public static void CalculateMaxes(this ExerciseSet set, ObservableCollection<TimeSpanDataPoint> timeSpanDataPoints = null)
        {
            // Unknown hardware leaves the maxes and MaxAlgorithm untouched, so the set is
            // considered again on every later call.
            if (set.HardwareRevision == Model.HardwareRevision.Unknown)
                return;

            // A null version means the maxes were never computed, and any older version is
            // recomputed.
            if (set.MaxAlgorithm == null || set.MaxAlgorithm < ExerciseSet.MaxAlgorithmVersion)
            {
                if (set.HardwareRevision < Model.HardwareRevision.AlphaWithRfid) 
                {
                    //few sets have been done with BETA, but they are not trusted
                    set.EccentricMax = set.MaxLoad;
                    set.ConcentricMax = 0;
                }
                else if (set.RepScheme == "StaticModeData")
                {
                    set.EccentricMax = 0;
                    set.ConcentricMax = set.MaxLoad;
                }
                else
                {
                    // Points supplied by the caller are used as given instead of being rebuilt
                    // from DetailedData.
                    var localTimeSpanDataPoints = timeSpanDataPoints ?? set.DetailedData.MakeTimeSpanData(set.ExerciseConfiguration.PositiveIsConcentric, set.BuildDefaultDirection());

                    // Casting to double? makes Max return null instead of throwing when there are
                    // no peaks, so an empty direction yields 0.
                    double concentricMax = localTimeSpanDataPoints.GetMaxPoints(Direction.Concentric).Max(p => (double?)p.Value) ?? 0;
                    double eccentricMax = localTimeSpanDataPoints.GetMaxPoints(Direction.Eccentric).Max(p => (double?)p.Value) ?? 0;

                    set.ConcentricMax = concentricMax;
                    set.EccentricMax = eccentricMax;
                }

                set.MaxAlgorithm = ExerciseSet.MaxAlgorithmVersion;
            }
        }

        public static (string concentricInroad, string eccentricInroad) CalculateInroadsForSet(this ExerciseSet set)
        {
            // Inroads are computed only for AlphaWithRfid hardware, and every other revision shows
            // dashes.
            if (set.HardwareRevision != Model.HardwareRevision.AlphaWithRfid)
                return ("----", "----");

            if (set.RepScheme == "StaticModeData")
                return ("----", "----");

            var localTimeSpanDataPoints = set.DetailedData.MakeTimeSpanData(set.ExerciseConfiguration.PositiveIsConcentric, set.BuildDefaultDirection());

            var concentricPeaks = localTimeSpanDataPoints.GetMaxPoints(Direction.Concentric);
            var eccentricPeaks = localTimeSpanDataPoints.GetMaxPoints(Direction.Eccentric);

            return (CalculateInroad(concentricPeaks), CalculateInroad(eccentricPeaks));
        }

        private static string CalculateInroad(System.Collections.Generic.List<TimeSpanDataPoint> peaks)
        {
            if (peaks.Count < 2)
            {
                return "----";
            }

            var maxValue = peaks.Max(p => p.Value);
            // Compares the highest peak with the final one. For example, a max of 200 and a last
            // peak of 150 give (200-150)/200*100 = 25%. A last peak within 0.001 of the max shows
            // MAX.
            var secondMaxValue = peaks.Last().Value;

            return System.Math.Abs(maxValue - secondMaxValue) < 0.001 ? "MAX" : $"{((maxValue - secondMaxValue) / maxValue * 100):F0}%";
        }
    }
}
