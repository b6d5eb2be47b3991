using System.Collections.ObjectModel;
using System.Threading;

namespace Galroza.Util
{
    /// <summary>
    ///     An <see cref="ObservableCollection{T}" /> that background threads may change: each change is made on the
    ///     synchronization context (the UI thread) that created the collection, so bound views see it in order.
    /// </summary>
    public class AsyncObservableCollection<T> : ObservableCollection<T>
    {
        /// <summary>
        /// Captured at construction, so build the collection on the UI thread; without a context,
        /// changes run on the calling thread.
        /// </summary>
        private readonly SynchronizationContext _context = SynchronizationContext.Current;

        protected override void InsertItem(int index, T item) => OnOwningContext(() => base.InsertItem(index, item));

        protected override void RemoveItem(int index) => OnOwningContext(() => base.RemoveItem(index));

        protected override void SetItem(int index, T item) => OnOwningContext(() => base.SetItem(index, item));

        protected override void MoveItem(int oldIndex, int newIndex) => OnOwningContext(() => base.MoveItem(oldIndex, newIndex));

        protected override void ClearItems() => OnOwningContext(() => base.ClearItems());

        private void OnOwningContext(System.Action change)
        {
            // Already on the owning context: the change runs directly.
            if (_context == null || SynchronizationContext.Current == _context)
            {
                change();
            }
            else
            {
                // Send waits until the change is applied, so the collection has changed when the
                // call returns.
                _context.Send(_ => change(), null);
            }
        }
    }
}
