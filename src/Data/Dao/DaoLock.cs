using System.Threading;
using System.Threading.Tasks;

namespace Galroza.Data.Dao
{
    /// <summary>
    /// One lock shared by every DAO, held by transactions run with <see cref="TransactionFlags.Locked"/>.
    /// </summary>
    public static class DaoLock
    {
        /// <summary>
        /// Count of one allows a single holder, and it is not reentrant.
        /// </summary>
        private static readonly SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);

        public static Task Lock()
        {
            return Semaphore.WaitAsync();
        }

        /// <summary>
        /// Call once per completed Lock.
        /// </summary>
        public static void Free()
        {
            Semaphore.Release();
        }
    }
}
