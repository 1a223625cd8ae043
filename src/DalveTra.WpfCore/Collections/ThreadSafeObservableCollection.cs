/*
 * Raises collection-change notifications so that each subscriber runs on the thread that owns it.
 * A handler whose target is a dispatcher object on another thread is invoked through that object's
 * dispatcher; any other handler is called directly on the raising thread.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Threading;

namespace DalveTra.WpfCore.Collections
{ 
    public class ThreadSafeObservableCollection<T> : ObservableCollection<T>
    {
        public override event NotifyCollectionChangedEventHandler CollectionChanged;

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            using (BlockReentrancy())
            {
                var eventHandler = CollectionChanged;
                if (eventHandler == null) return;

                foreach (NotifyCollectionChangedEventHandler handler in eventHandler.GetInvocationList())
                {
                    var dispatcherObject = handler.Target as DispatcherObject;

                    if (dispatcherObject != null && !dispatcherObject.CheckAccess())
                    {
                        // Dispatcher.Invoke is synchronous, so the raising thread waits at
                        // DataBind priority until the owning thread has run the handler.
                        dispatcherObject.Dispatcher.Invoke(DispatcherPriority.DataBind, handler, this, e);
                    }
                    else
                    {
                        handler(this, e);
                    }
                }
            }
        }
    }
}
