/*
 * Waits until no process with the given name is running, with no overall time limit.
 */
using System.Diagnostics;
using System.Threading.Tasks;

namespace Galroza.SystemUtils

{
    public static class ProcessUtils
    {
        public static async Task WaitForProcessesToExit(string processName)

        {
            Process[] backupProcesses = Process.GetProcessesByName(processName);

            while (backupProcesses.Length != 0)
            {
                // Waits at most 2.5 s on the first match, then queries again, so new or exited
                // processes are picked up each round.
                await backupProcesses[0].WaitForExitAsync(2500);
                backupProcesses = Process.GetProcessesByName(processName);

            }


        }

    }

}
