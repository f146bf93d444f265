// Stand-in for the WeakEvent NuGet package: an event source that holds its subscribers weakly.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace WeakEvent
{
    public class WeakEventSource<TEventArgs>
    {
        // A static handler is kept as it is; an instance handler as a weak target and its method.
        readonly List<(WeakReference Target, MethodInfo Method, EventHandler<TEventArgs> Static)> items = new List<(WeakReference, MethodInfo, EventHandler<TEventArgs>)>();

        public void Subscribe(EventHandler<TEventArgs> aHandler)
        {
            lock (items)
            {
                foreach (EventHandler<TEventArgs> d in aHandler?.GetInvocationList() ?? new Delegate[0])
                {
                    items.Add(d.Target == null ? (null, d.Method, d) : (new WeakReference(d.Target), d.Method, null));
                }
            }
        }

        public void Unsubscribe(EventHandler<TEventArgs> aHandler)
        {
            lock (items)
            {
                foreach (Delegate d in aHandler?.GetInvocationList() ?? new Delegate[0])
                {
                    int i = items.FindLastIndex(x => x.Method == d.Method && (x.Target == null ? d.Target == null : x.Target.Target == d.Target));
                    if (i >= 0)
                    {
                        items.RemoveAt(i);
                    }
                }
            }
        }

        public void Raise(object aSender, TEventArgs aArgs)
        {
            List<(WeakReference Target, MethodInfo Method, EventHandler<TEventArgs> Static)> live;
            lock (items)
            {
                items.RemoveAll(x => x.Target != null && !x.Target.IsAlive);
                live = items.ToList();
            }
            foreach (var x in live)
            {
                object target = x.Target?.Target;
                var handler = x.Static ?? (target == null ? null : (EventHandler<TEventArgs>)Delegate.CreateDelegate(typeof(EventHandler<TEventArgs>), target, x.Method));
                handler?.Invoke(aSender, aArgs);
            }
        }
    }
}
