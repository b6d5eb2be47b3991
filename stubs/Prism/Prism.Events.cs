// Stands in for Prism (Prism.Core 6): Prism.Events, the event aggregator.

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Prism.Events
{
    public enum ThreadOption
    {
        PublisherThread,
        UIThread,
        BackgroundThread
    }

    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> _events = new Dictionary<Type, EventBase>();
        private readonly SynchronizationContext _synchronizationContext = SynchronizationContext.Current;

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEventType), out var existing))
                {
                    existing = new TEventType { SynchronizationContext = _synchronizationContext };
                    _events[typeof(TEventType)] = existing;
                }
                return (TEventType) existing;
            }
        }
    }

    public sealed class SubscriptionToken : IDisposable
    {
        private Action<SubscriptionToken> _unsubscribe;

        public SubscriptionToken(Action<SubscriptionToken> unsubscribe)
        {
            _unsubscribe = unsubscribe;
        }

        public void Dispose()
        {
            var unsubscribe = Interlocked.Exchange(ref _unsubscribe, null);
            unsubscribe?.Invoke(this);
        }
    }

    public abstract class EventBase
    {
        private readonly List<Subscription> _subscriptions = new List<Subscription>();

        internal SynchronizationContext SynchronizationContext { get; set; }

        public virtual void Unsubscribe(SubscriptionToken token)
        {
            lock (_subscriptions)
            {
                _subscriptions.RemoveAll(s => s.Token == token);
            }
        }

        internal SubscriptionToken InternalSubscribe(Delegate action, ThreadOption threadOption, bool keepSubscriberReferenceAlive)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            var token = new SubscriptionToken(Unsubscribe);
            var subscription = new Subscription(token, action, threadOption, keepSubscriberReferenceAlive, SynchronizationContext);
            lock (_subscriptions)
            {
                _subscriptions.Add(subscription);
            }
            return token;
        }

        internal void InternalPublish(Action<Delegate> invoke)
        {
            var live = new List<(Subscription Subscription, Delegate Action)>();
            lock (_subscriptions)
            {
                for (var i = _subscriptions.Count - 1; i >= 0; i--)
                {
                    var action = _subscriptions[i].GetAction();
                    if (action == null)
                        _subscriptions.RemoveAt(i);
                    else
                        live.Insert(0, (_subscriptions[i], action));
                }
            }

            foreach (var (subscription, action) in live)
                subscription.Invoke(() => invoke(action));
        }

        private sealed class Subscription
        {
            private readonly Delegate _strongAction;
            private readonly WeakReference _weakTarget;
            private readonly MethodInfo _method;
            private readonly Type _delegateType;
            private readonly ThreadOption _threadOption;
            private readonly SynchronizationContext _context;

            public Subscription(SubscriptionToken token, Delegate action, ThreadOption threadOption,
                bool keepAlive, SynchronizationContext context)
            {
                Token = token;
                _threadOption = threadOption;
                _context = context;
                // A closure object is referenced by nothing but its delegate, so it is held like the delegate.
                if (keepAlive || action.Target == null ||
                    action.Target.GetType().IsDefined(typeof(CompilerGeneratedAttribute), false))
                {
                    // Prism's own subscription holds a closure only through a weak reference when
                    // keepSubscriberReferenceAlive is false, so there a lambda that captures
                    // variables can be collected and stop being called; this stub keeps it.
                    _strongAction = action;
                }
                else
                {
                    _weakTarget = new WeakReference(action.Target);
                    _method = action.Method;
                    _delegateType = action.GetType();
                }
            }

            public SubscriptionToken Token { get; }

            public Delegate GetAction()
            {
                if (_strongAction != null)
                    return _strongAction;

                var target = _weakTarget.Target;
                return target == null ? null : Delegate.CreateDelegate(_delegateType, target, _method);
            }

            public void Invoke(Action call)
            {
                switch (_threadOption)
                {
                    // Without a captured context a UIThread subscriber is called on the
                    // publisher's thread here; Prism throws InvalidOperationException at Subscribe
                    // when the event aggregator was not created on the UI thread.
                    case ThreadOption.UIThread when _context != null:
                        _context.Post(_ => call(), null);
                        break;
                    case ThreadOption.BackgroundThread:
                        Task.Run(call);
                        break;
                    default:
                        call();
                        break;
                }
            }
        }
    }

    public class PubSubEvent : EventBase
    {
        public SubscriptionToken Subscribe(Action action)
        {
            return InternalSubscribe(action, ThreadOption.PublisherThread, false);
        }

        public SubscriptionToken Subscribe(Action action, ThreadOption threadOption, bool keepSubscriberReferenceAlive)
        {
            return InternalSubscribe(action, threadOption, keepSubscriberReferenceAlive);
        }

        public void Publish()
        {
            InternalPublish(action => ((Action) action)());
        }
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        public SubscriptionToken Subscribe(Action<TPayload> action)
        {
            return InternalSubscribe(action, ThreadOption.PublisherThread, false);
        }

        public void Publish(TPayload payload)
        {
            InternalPublish(action => ((Action<TPayload>) action)(payload));
        }
    }
}
