/*
 * Reads the JSON rep-scheme data stored on an exercise set and derives display strings and a
 * default direction from the set's RepScheme string. The scheme values map to modes:
 * "LoopingRepSequence" is automatic, "StaticModeData" is static, "Manual" is manual, and anything
 * else takes a fallback branch. RepSchemeBasedValue picks among fixed values.
 * RepSchemeBasedCreator runs only the delegate for the matching scheme, so JSON parsing happens
 * only on the automatic path. The automatic-mode helpers accept null sequence data and return a
 * neutral result for it.
 */
using System;
using System.Collections.Generic;
using Galroza.Data.Domain;
using Galroza.Data.GraphTypes;
using Galroza.Services.ForceCell.Model;
using Newtonsoft.Json;

namespace Galroza.Data.Extensions
{
    public static class ExerciseSetExtensions
    {
        /// <summary>
        /// Returns null for a null set or for any scheme other than "LoopingRepSequence", so
        /// callers can treat null as "not automatic"; otherwise it returns whatever Json.NET builds
        /// from SerializedRepSchemeData.
        /// </summary>
        public static LoopingRepSequenceData ReadSequenceData(this ExerciseSet set)
        {
            if (set == null)
            {
                return null;
            }

            if ("LoopingRepSequence" != set.RepScheme)
            {
                return null;
            }

            return JsonConvert.DeserializeObject<LoopingRepSequenceData>(set.SerializedRepSchemeData);
        }

        /// <summary>
        /// Deserializes the event stream column into a list without looking at RepScheme.
        /// </summary>
        public static IList<EventStreamData> ReadEventStreamData(this ExerciseSet set)
        {
            return JsonConvert.DeserializeObject<List<EventStreamData>>(set.SerializedEventStreamData);
        }

        /// <summary>
        /// Works like ReadSequenceData but for the "StaticModeData" scheme; both read
        /// SerializedRepSchemeData, so the scheme check decides which type that JSON is parsed as.
        /// </summary>
        public static StaticModeData ReadStaticData(this ExerciseSet set)
        {
            if (set == null)
            {
                return null;
            }

            if ("StaticModeData" != set.RepScheme)
            {
                return null;
            }

            return JsonConvert.DeserializeObject<StaticModeData>(set.SerializedRepSchemeData);
        }

        /// <summary>
        /// Gives a short label for the scheme; unknown schemes show "Manual", the same label as
        /// "Manual" itself.
        /// </summary>
        public static string BuildDisplayedRepScheme(this ExerciseSet set)
        {
            return set.RepSchemeBasedValue("Auto", "Static", "Manual", "Manual");
        }

        /// <summary>
        /// Uses the same mapping as the short label, but automatic mode reads "Automatic".
        /// </summary>
        public static string BuildLongRepScheme(this ExerciseSet set)
        {
            return set.RepSchemeBasedValue("Automatic", "Static", "Manual", "Manual");
        }

        /// <summary>
        /// Automatic sets get a concentric/eccentric time string, static sets get the literal
        /// "Static", and manual or unknown sets get their Speed formatted by ToDisplayedSpeed.
        /// </summary>
        public static string BuildDisplayedSpeed(this ExerciseSet set)
        {
            return set.RepSchemeBasedCreator(
                s =>
                    {
                        // The delegate parameter s is ignored here; the closure reads set, which
                        // is the same object the switch passes in.
                        var sequenceData = set.ReadSequenceData();
                        return AutoModeSpeed(sequenceData, set.Speed);
                    },
                s => "Static",
                s => s.Speed.ToDisplayedSpeed(),
                s => s.Speed.ToDisplayedSpeed());
        }

        /// <summary>
        /// Automatic sets start in the direction their sequence begins with, static sets default to
        /// Concentric, and manual or unknown sets default to Bidirectional.
        /// </summary>
        public static Direction BuildDefaultDirection(this ExerciseSet set)
        {
            return set.RepSchemeBasedCreator(
                s =>
                    {
                        var sequenceData = set.ReadSequenceData();
                        // ExerciseConfiguration is dereferenced here, so it must be non-null on
                        // automatic sets.
                        return AutoModeDefaultDirection(sequenceData, set.ExerciseConfiguration.PositiveIsConcentric);
                    },
                exerciseSet => Direction.Concentric,
                exerciseSet => Direction.Bidirectional,
                exerciseSet => Direction.Bidirectional);
        }

        /// <summary>
        /// Null sequence data gives Bidirectional; otherwise StartIsConcentric, read with the given
        /// positiveIsConcentric flag, chooses Concentric or Eccentric.
        /// </summary>
        public static Direction AutoModeDefaultDirection(this LoopingRepSequenceData sequenceData, bool positiveIsConcentric)
        {
            return sequenceData == null 
                       ? Direction.Bidirectional 
                       : (sequenceData.StartIsConcentric(positiveIsConcentric) ? Direction.Concentric : Direction.Eccentric);
        }

        /// <summary>
        /// Returns an empty string for null data and the formatted default speed when either end
        /// position is missing; otherwise it formats two times to at most one decimal, e.g. 2.26
        /// and 3.0 give "2.3s/3s".
        /// </summary>
        public static string AutoModeSpeed(this LoopingRepSequenceData data, int defaultSpeed)
        {
            if (data == null)
            {
                return string.Empty;
            }

            if (!data.StartPosition.HasValue || !data.EndPosition.HasValue)
            {
                return defaultSpeed.ToDisplayedSpeed();
            }

            // The distance is start minus end, so it is negative when the end position is the
            // larger value; the same distance feeds both time calculations.
            var repDistance = data.StartPosition.Value - data.EndPosition.Value;
            // The time is Item2 of the returned tuple; the two calls differ only in their last
            // argument, StartToEndSpeed here and EndToStartSpeed below.
            decimal concentricTime = SpeedCalculations.CalculateTimeForSpeed(
                repDistance,
                data.AccelerationTime,
                data.DecelerationTime,
                data.StartingSpeed.InchesPerSecond,
                data.StartToEndSpeed.InchesPerSecond).Item2;

            decimal eccentricTime = SpeedCalculations.CalculateTimeForSpeed(
                repDistance,
                data.AccelerationTime,
                data.DecelerationTime,
                data.StartingSpeed.InchesPerSecond,
                data.EndToStartSpeed.InchesPerSecond).Item2;

            return $"{concentricTime:0.#}s/{eccentricTime:0.#}s";
        }

        /// <summary>
        /// The match is exact and case-sensitive; a null RepScheme falls through to fallbackValue.
        /// </summary>
        private static T RepSchemeBasedValue<T>(this ExerciseSet set, T automaticValue, T staticValue, T manualValue, T fallbackValue)
        {
            return set.RepScheme switch
            {
                "Manual" => manualValue,
                "StaticModeData" => staticValue,
                "LoopingRepSequence" => automaticValue,
                _ => fallbackValue
            };
        }

        /// <summary>
        /// Only the chosen delegate is invoked, so the other delegates may do scheme-specific work,
        /// such as calling ReadSequenceData, without running for sets of other schemes.
        /// </summary>
        public static T RepSchemeBasedCreator<T>(this ExerciseSet set, Func<ExerciseSet, T> automaticFunc, Func<ExerciseSet, T> staticFunc, Func<ExerciseSet, T> manualFunc, Func<ExerciseSet, T> fallbackFunc)
        {
            return set.RepScheme switch
            {
                "Manual" => manualFunc(set),
                "StaticModeData" => staticFunc(set),
                "LoopingRepSequence" => automaticFunc(set),
                _ => fallbackFunc(set)
            };
        }
    }
}
