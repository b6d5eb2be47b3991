/*
 * Checks that Serialize turns a collection of graph data points into gzip-compressed bytes, and
 * that DeserializeAsGraphData reads them back as an equal collection.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Galroza.Data.CustomType;
using Galroza.Data.GraphTypes;
using Xunit;

namespace Galroza.Tests.Foundation
{
    public class GzipTests
    {
        [Fact]
        public void GraphDataIsStoredGzipCompressedAndReadsBackUnchanged()
        {
            var start = new DateTime(2024, 3, 1, 9, 30, 0);
            // 500 samples 10 ms apart, with a smooth sine value and an encoder value rising by
            // 0.01 per sample.
            var points = new ObservableCollection<GraphModeDataPoint>(Enumerable.Range(0, 500).Select(i => new GraphModeDataPoint
            {
                Time = start.AddMilliseconds(i * 10),
                Value = Math.Round(100 * Math.Sin(i / 25.0), 3),
                HasEncoder = true,
                EncoderValue = i / 100.0
            }));

            var stored = points.Serialize();
            var read = stored.DeserializeAsGraphData();

            // 0x1f 0x8b are the two bytes every gzip stream starts with.
            Assert.Equal(new byte[] { 0x1f, 0x8b }, stored.Take(2));
            // The stored bytes must be under a quarter of the length of the plain JSON text of the
            // same points.
            Assert.True(stored.Length < Newtonsoft.Json.JsonConvert.SerializeObject(points).Length / 4);
            Assert.Equal(points, read);
        }
    }
}
