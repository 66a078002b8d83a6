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
        private static object _syncLock = new object();
        public override event NotifyCollectionChangedEventHandler CollectionChanged;
        public AsyncObservableCollection()
        {
            enableCollectionSynchronization(this, _syncLock);
        }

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

                var dispatcher = dispatcherObject.Select(a => a.Item2.Dispatcher).FirstOrDefault();

                if (dispatcher != null && dispatcher.CheckAccess() == false)
                {
                    dispatcher.Invoke(DispatcherPriority.DataBind, (Action)(() => OnCollectionChanged(e)));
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
            var method = typeof(System.Windows.Data.BindingOperations).GetMethod("EnableCollectionSynchronization", new Type[] { typeof(System.Collections.IEnumerable), typeof(object) });
            if (method != null)
                method.Invoke(null, new object[] { collection, lockObject });
        }
    }
}
