/*
 * Converts absolute-time samples into TimeSpanDataPoints whose times are offsets from the first
 * sample. MakeTimeSpanData also labels each point's Direction by comparing encoder readings with
 * the point before it. ToTimeSpanDataPoints instead lets a caller-supplied function rewrite each
 * point, given the point produced just before it. Neither method copies the raw or tared readings,
 * so those fields stay zero and unflagged in the output.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
// ReSharper disable LoopCanBeConvertedToQuery

namespace Galroza.Data.GraphTypes
{
    public static class GraphPointCollectionExtensions
    {
        public static ObservableCollection<TimeSpanDataPoint> MakeTimeSpanData(this ObservableCollection<GraphModeDataPoint> detailedData, bool positiveIsConcentric, Direction defaultDirection)
        {
            var timeSpanData = new ObservableCollection<TimeSpanDataPoint>();
            // Null or empty input yields an empty collection rather than null.
            if (detailedData == null || !detailedData.Any())
                return timeSpanData;
            // The first sample's time becomes zero, and every later time is measured from it.
            var startTime = detailedData.First().Time;
            // Starting from the all-default point makes IsDefault true for the first sample, so
            // that point keeps defaultDirection. A previous point at time zero with zero value, no
            // encoder or speed and direction NotSetYet also counts as default.
            var lastPoint = default(TimeSpanDataPoint);
            foreach (var point in detailedData.Select(point => new TimeSpanDataPoint
                                                               {
                                                                   Time = point.Time - startTime,
                                                                   Value = point.Value,
                                                                   HasEncoder = point.HasEncoder,
                                                                   EncoderValue = point.EncoderValue,
                                                                   HasSpeed = point.HasSpeed,
                                                                   SpeedValue = point.SpeedValue,
                                                                   Direction = defaultDirection
                                                               }))
            {
                var newPoint = point;
                if (newPoint.HasEncoder && !lastPoint.IsDefault())
                    newPoint.Direction = TimeSpanDataPointCollectionExtensions.DetermineDirection(point, lastPoint, positiveIsConcentric);
                // Storing the relabelled point lets its direction carry forward across later
                // samples whose encoder reading does not change.
                lastPoint = newPoint;
                timeSpanData.Add(newPoint);
            }
            return timeSpanData;
        }

        public static ObservableCollection<TimeSpanDataPoint> ToTimeSpanDataPoints(this ObservableCollection<GraphModeDataPoint> detailedData,
            Func<TimeSpanDataPoint, TimeSpanDataPoint, TimeSpanDataPoint> nextPoint = null)
        {
            var timeSpanData = new ObservableCollection<TimeSpanDataPoint>();
            if (detailedData == null || !detailedData.Any())
                return timeSpanData;
            var startTime = detailedData.First().Time;
            // The first call to nextPoint sees this synthetic point at time zero with value zero,
            // not a real sample.
            var previousPoint = new TimeSpanDataPoint { Time = TimeSpan.Zero, Value = 0 };
            foreach (var point in detailedData)
            {
                var newPoint = new TimeSpanDataPoint
                               {
                                   Time = point.Time - startTime,
                                   Value = point.Value,
                                   HasEncoder = point.HasEncoder,
                                   EncoderValue = point.EncoderValue,
                                   HasSpeed = point.HasSpeed,
                                   SpeedValue = point.SpeedValue
                               };
                if (nextPoint != null)
                    newPoint = nextPoint(newPoint, previousPoint);
                previousPoint = newPoint;
                timeSpanData.Add(newPoint);
            }
            return timeSpanData;
        }
    }
}
