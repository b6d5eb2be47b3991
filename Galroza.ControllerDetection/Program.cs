/*
 * Runs one detection pass timed with a stopwatch, then times the two static WMI query variants 100
 * times each, then starts background polling and keeps the process alive. The handler is attached
 * to ControllerDetected around the first check, detached while benchmarking, and attached again
 * before polling, so detection changes are printed to the console.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Galroza.Services.ControllerDetection
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var detector = new WmiPsMoveNavControllerDetector();
            
            var sw = new Stopwatch();
            sw.Start();
            // Subscribe before CheckForController because it raises the event synchronously, and a
            // fresh detector always raises it on its first check.
            detector.ControllerDetected += OnControllerDetected;
            detector.CheckForController();
            sw.Stop();
            detector.ControllerDetected -= OnControllerDetected;

            Console.WriteLine($"Finished Detection in {sw.Elapsed.TotalSeconds:F2} seconds");
            Console.WriteLine();

            // The static query methods never raise ControllerDetected, so these runs print only
            // the benchmark lines.
            Benchmark("WMI Query (specialized) (no listeners)",
                WmiPsMoveNavControllerDetector.CheckForPluggedInController);
            Benchmark("WMI Query (general using LINQ) (no listeners)",
                WmiPsMoveNavControllerDetector.CheckForPluggedInControllerLargerQuery);
            
            Benchmark("WMI Query (specialized)", WmiPsMoveNavControllerDetector.CheckForPluggedInController);
            Benchmark("WMI Query (general using LINQ)", WmiPsMoveNavControllerDetector.CheckForPluggedInControllerLargerQuery);
            
            Console.WriteLine("Beginning detection of plugged in things...");
            detector.ControllerDetected += OnControllerDetected;
            CancellationTokenSource source = new CancellationTokenSource();
            // BeginPolling returns to this method at its first await, so control reaches the loop
            // below while polling continues. If the first check found the device with the right
            // driver, polling returns immediately.
            detector.BeginPolling(source.Token);

            // Keeps the process running so the polling continuations can keep printing updates.
            while (true)
            {
                Thread.Sleep(10);
            }
        }

        private static void OnControllerDetected(object sender, ControllerDetectionEventArgs eventArgs)
            => Console.WriteLine($"Detection Update: Plugged in? {eventArgs.IsPluggedIn}, Has Correct Driver? {eventArgs.HasCorrectDriver}");

        /// <summary>
        /// Runs thingToRun numTimes times and discards the results. Example: 2.5 seconds over 100
        /// runs prints 0.025 seconds per attempt and 40 per second.
        /// </summary>
        private static void Benchmark<TReturn>(string thingName, Func<TReturn> thingToRun, int numTimes = 100)
        {
            Console.WriteLine($"About to benchmark '{thingName}' by running it {numTimes} times");
            var sw = new Stopwatch();
            sw.Start();
            for (int i = 0; i < numTimes; i++)
            {
                thingToRun();
            }
            sw.Stop();
            Console.WriteLine($"{numTimes} interations in {sw.Elapsed.TotalSeconds:F3}: " +
                              $"{sw.Elapsed.TotalSeconds / numTimes:F3} seconds per attempts / " + $"{numTimes / sw.Elapsed.TotalSeconds:F3} times per second");
        }
    }
}
