/*
 * Observable collection whose change notifications reach WPF handlers on their dispatcher thread
 * even when items are changed from another thread. Each write holds a lock that the constructor
 * registers with the binding system. OnCollectionChanged either runs the handlers in place or
 * re-raises itself synchronously on the dispatcher of the first handler bound to one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Reflection;
using System.Windows.Data;

namespace FenbeTor.Logic.RCLibrary
{
    public class AsyncObservableCollection<T> : ObservableCollection<T>
    {
        /// <summary>
        /// Static in a generic class, so every collection with the same T shares one lock.
        /// </summary>
        private static object _syncLock = new object();
        /// <summary>
        /// Handlers are stored in this override's own field, which OnCollectionChanged reads
        /// directly.
        /// </summary>
        public override event NotifyCollectionChangedEventHandler CollectionChanged;
        public AsyncObservableCollection()
        {
            enableCollectionSynchronization(this, _syncLock);
        }

        // writes take the lock handed to the binding system, so it never reads the list half changed
        protected override void InsertItem(int index, T item) { lock (_syncLock) base.InsertItem(index, item); }
        protected override void SetItem(int index, T item) { lock (_syncLock) base.SetItem(index, item); }
        protected override void RemoveItem(int index) { lock (_syncLock) base.RemoveItem(index); }
        protected override void MoveItem(int oldIndex, int newIndex) { lock (_syncLock) base.MoveItem(oldIndex, newIndex); }
        protected override void ClearItems() { lock (_syncLock) base.ClearItems(); }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            using (BlockReentrancy())
            {
                NotifyCollectionChangedEventHandler eventHandler = CollectionChanged;
                if (eventHandler == null)
                {
                    return;
                }

                var dispatcherObject =
                    from NotifyCollectionChangedEventHandler nh in eventHandler.GetInvocationList()
                    select new Tuple<NotifyCollectionChangedEventHandler, DispatcherObject>(nh, nh.Target as DispatcherObject)
                    into a where a.Item2 != null select a;

                // Only the first dispatcher found is used for every handler. When no handler's
                // target is a DispatcherObject, none is found and the handlers run on the current
                // thread.
                var dispatcher = dispatcherObject.Select(a => a.Item2.Dispatcher).FirstOrDefault();

                if (dispatcher != null && dispatcher.CheckAccess() == false)
                {
                    System.Threading.Monitor.Exit(_syncLock);     // the UI thread may need the lock while this write waits for it
                    // Invoke blocks until the nested call has run every handler; it runs on the
                    // dispatcher thread, where CheckAccess is true.
                    dispatcher.Invoke(DispatcherPriority.DataBind, (Action)(() => OnCollectionChanged(e)));
                    System.Threading.Monitor.Enter(_syncLock);
                }
                else
                {
                    foreach (var handler in eventHandler.GetInvocationList())
                    {
                        ((NotifyCollectionChangedEventHandler)handler).Invoke(this, e);
                    }
                }
            }
        }
        private static void enableCollectionSynchronization(System.Collections.IEnumerable collection, object lockObject)
        {
            // Looked up by reflection and skipped when the method isn't found, so the collection
            // still works without binding-side synchronization.
            var method = typeof(System.Windows.Data.BindingOperations).GetMethod("EnableCollectionSynchronization", new Type[] { typeof(System.Collections.IEnumerable), typeof(object) });
            if (method != null)
                method.Invoke(null, new object[] { collection, lockObject });
        }
    }
}
