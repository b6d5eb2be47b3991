// Stands in for RunProcessAsTask: runs a process to its end as a Task, with its output, exit code and run time.

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace RunProcessAsTask
{
    /// <summary>
    /// This result holds only the exit code, output lines and run time, whereas the library's
    /// ProcessResults also carries the finished Process object.
    /// </summary>
    public sealed class ProcessResults
    {
        public ProcessResults(int exitCode, string[] standardOutput, string[] standardError, TimeSpan runTime)
        {
            ExitCode = exitCode;
            StandardOutput = standardOutput;
            StandardError = standardError;
            RunTime = runTime;
        }

        public int ExitCode { get; }

        public string[] StandardOutput { get; }

        public string[] StandardError { get; }

        public TimeSpan RunTime { get; }
    }

    public static class ProcessEx
    {
        public static async Task<ProcessResults> RunAsync(ProcessStartInfo processStartInfo, CancellationToken cancellationToken)
        {
            processStartInfo.UseShellExecute = false;
            processStartInfo.RedirectStandardOutput = true;
            processStartInfo.RedirectStandardError = true;

            var standardOutput = new List<string>();
            var standardError = new List<string>();
            var stopwatch = Stopwatch.StartNew();

            using (var process = new Process { StartInfo = processStartInfo, EnableRaisingEvents = true })
            {
                process.OutputDataReceived += (s, e) =>
                {
                    if (e.Data != null)
                        lock (standardOutput) standardOutput.Add(e.Data);
                };
                process.ErrorDataReceived += (s, e) =>
                {
                    if (e.Data != null)
                        lock (standardError) standardError.Add(e.Data);
                };

                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                try
                {
                    await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    try
                    {
                        process.Kill(true);
                    }
                    catch (InvalidOperationException)
                    {
                        // It ended on its own in the meantime.
                    }
                    throw;
                }

                stopwatch.Stop();
                lock (standardOutput)
                lock (standardError)
                {
                    return new ProcessResults(process.ExitCode, standardOutput.ToArray(), standardError.ToArray(), stopwatch.Elapsed);
                }
            }
        }
    }
}
