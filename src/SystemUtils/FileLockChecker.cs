/*
 * Tells whether a file is locked by trying to open it read-write with no sharing, and polls that
 * test until the lock clears or a time limit passes. Only sharing and lock violations count as
 * locked; any other IOException, such as a missing file, reads as unlocked.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Galroza.SystemUtils

{
    public static class FileLockChecker
    {
        private const int ErrorSharingViolation = 32;
        private const int ErrorLockViolation = 33;

        private static bool CheckForLock(string filePath)
        {

            FileStream stream = null;

            try
            {
                stream = File.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException ex)
            {
                // Other IOExceptions fall through to false, while exceptions that aren't
                // IOException, such as access denied, reach the caller.
                if (IsFileLocked(ex)) { return true; }
            }
            finally
            {
                if (stream != null) { stream.Close(); }
            }

            return false;
        }

        private static bool IsFileLocked(Exception exception)
        {
            // Keeps the low 16 bits of the HRESULT, where the Win32 error code sits, so an HRESULT
            // whose low word is 32 matches ErrorSharingViolation.
            int errorCode = Marshal.GetHRForException(exception) & ((1 << 16) - 1);
            return errorCode == ErrorSharingViolation || errorCode == ErrorLockViolation;
        }

        public static async Task<bool> WaitForLocksToClearUp(string fileName, TimeSpan waitAmount, int eachWaitMillis = 250)
        {
            DateTime startTime = DateTime.Now;
            // With a one-second waitAmount and the default 250 ms, this makes about four checks
            // before time runs out.
            while (CheckForLock(fileName) && DateTime.Now - startTime < waitAmount)
            {
                await Task.Delay(eachWaitMillis);

            }

            TimeSpan howLong = DateTime.Now - startTime;
            // A loop that ran out of time still gets one last check, so a lock released during the
            // final delay counts as cleared.
            if (howLong < waitAmount || !CheckForLock(fileName))
            {
                Console.WriteLine($"Took {howLong.TotalSeconds:F2} seconds to verify the locks cleared up");
                return true;
            }
            else
            {
                Console.WriteLine($"After {howLong.TotalSeconds:F2} seconds, locks still NOT cleared up on {fileName}");
                return false;
            }

        }

    }
}
