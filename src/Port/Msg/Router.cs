/*
 * Routes in-process messages by topic string to registered handlers, with separate registries for
 * zero to three typed arguments. Router holds no state of its own; each call goes to a static
 * nested registry class whose dictionary maps a topic to a Channel holding a multicast handler
 * delegate. Because those registries are static generic classes, they are shared by every Router
 * instance and kept apart per type-argument list, so a handler added with Add<int>('x') is not
 * reached by Send<string>('x') or Send('x'). The Safe variants put a one-argument registry behind
 * a reader-writer lock.
 */
using System.Collections.Generic;
using System.Threading;

namespace Port.Msg
{
    public class Router
    {
        public void Add(string topic, Handler action)
        {
            Message.Add(topic, action);
        }

        public void Add<T0>(string topic, Handler<T0> action)
        {
            Message<T0>.Add(topic, action);
        }
        
        /// <summary>
        /// Registers in the locked one-argument registry, which is separate from Message&lt;T0&gt;:
        /// a handler added here is reached only by SendSafe with the same topic and T0, never by
        /// Send&lt;T0&gt;.
        /// </summary>
        public void AddSafe<T0>(string topic, Handler<T0> action)
        {
            MessageSafe<T0>.Add(topic, action);
        }

        public void Add<T0, T1>(string topic, Handler<T0, T1> action)
        {
            Message<T0, T1>.Add(topic, action);
        }
        
        public void Add<T0, T1, T2>(string topic, Handler<T0, T1, T2> action)
        {
            Message<T0, T1, T2>.Add(topic, action);
        }
        
       
        /// <summary>
        /// Removing leaves the topic's channel in the registry even after its last handler goes, so
        /// channels already returned by GetChannel stay the live ones.
        /// </summary>
        public void Remove(string topic, Handler action)
        {
            Message.Remove(topic, action);
        }

        public void Remove<T0>(string topic, Handler<T0> action)
        {
            Message<T0>.Remove(topic, action);
        }
        
        public void RemoveSafe<T0>(string topic, Handler<T0> action)
        {
            MessageSafe<T0>.Remove(topic, action);
        }

        public void Remove<T0, T1>(string topic, Handler<T0, T1> action)
        {
            Message<T0, T1>.Remove(topic, action);
        }

        public void Remove<T0, T1, T2>(string topic, Handler<T0, T1, T2> action)
        {
            Message<T0, T1, T2>.Remove(topic, action);
        }

        
        /// <summary>
        /// A topic with no channel is ignored. Handlers run synchronously on the caller's thread,
        /// in the order they were added.
        /// </summary>
        public void Send(string topic)
        {
            Message.Send(topic);
        }

        public void Send<T0>(string topic, T0 t0)
        {
            Message<T0>.Send(topic, t0);
        }
        
        public void SendSafe<T0>(string topic, T0 t0)
        {
            MessageSafe<T0>.Send(topic, t0);
        }

        public void Send<T0, T1>(string topic, T0 t0, T1 t1)
        {
            Message<T0, T1>.Send(topic, t0, t1);
        }

        public void Send<T0, T1, T2>(string topic, T0 t0, T1 t1, T2 t2)
        {
            Message<T0, T1, T2>.Send(topic, t0, t1, t2);
        }


        /// <summary>
        /// Creates the channel when it is missing, so a channel can be taken before any handler
        /// exists; handlers added later through Add for the same topic and types go onto this same
        /// object.
        /// </summary>
        public Channel GetChannel(string topic)
        {
            return Message.GetChannel(topic);
        }

        public Channel<T0> GetChannel<T0>(string topic)
        {
            return Message<T0>.GetChannel(topic);
        }

        public Channel<T0, T1> GetChannel<T0, T1>(string topic)
        {
            return Message<T0, T1>.GetChannel(topic);
        }
        
        public Channel<T0, T1, T2> GetChannel<T0, T1, T2>(string topic)
        {
            return Message<T0, T1, T2>.GetChannel(topic);
        }
        
        
        #region Types
        
        /// <summary>
        /// Handler signatures for zero to three arguments; each channel stores one as a multicast
        /// delegate.
        /// </summary>
        public delegate void Handler();
        public delegate void Handler<T0>(T0 arg0);
        public delegate void Handler<T0, T1>(T0 arg0, T1 arg1);
        public delegate void Handler<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

        /// <summary>
        /// Registry for argument-less messages; its static dictionary is read and written without
        /// any lock.
        /// </summary>
        private class Message
        {
            private static readonly Dictionary<string, Channel> _channels = new Dictionary<string, Channel>();

            internal static void Add(string topic, Handler action)
            {
                Channel channel;
                // A channel is created on first Add, so Add, Remove, Send and GetChannel all act
                // on one Channel per topic.
                if (!_channels.TryGetValue(topic, out channel))
                {
                    channel = new Channel(topic);
                    _channels[topic] = channel;
                }

                // Combining onto a null handler yields just the new one; adding the same delegate
                // twice makes it run twice per send.
                channel.handler += action;
            }

            internal static void Remove(string topic, Handler action)
            {
                Channel channel;
                if (_channels.TryGetValue(topic, out channel) && channel != null)
                {
                    // Delegate removal takes out the last matching occurrence, and removing a
                    // delegate that was never added leaves the handler unchanged.
                    channel.handler -= action;
                }
            }

            internal static void Send(string topic)
            {
                Channel c;
                // Unlike GetChannel, Send never creates a channel for an unknown topic.
                if (_channels.TryGetValue(topic, out c) && c != null) 
                    c.Send();
            }
            
            internal static Channel GetChannel(string topic)
            {
                Channel channel;
                if (_channels.TryGetValue(topic, out channel) && channel != null)
                    return channel;
                channel = new Channel(topic);
                _channels[topic] = channel;
                return channel;
            }
        }

        public class Channel
        {
            internal readonly string topic;
            internal Handler handler;
            
            internal Channel(string topic)
            {
                this.topic = topic;
            }

            /// <summary>
            /// If one handler throws, the handlers after it do not run and the exception reaches
            /// the sender.
            /// </summary>
            public void Send()
            {
                handler?.Invoke();
            }
        }
        
        
        /// <summary>
        /// Same scheme as Message, but as a generic static class it gets its own dictionary for
        /// each T0, which keeps topics of different argument types apart.
        /// </summary>
        private class Message<T0>
        {
            private static readonly Dictionary<string, Channel<T0>> _channels = new Dictionary<string, Channel<T0>>();

            internal static void Add(string topic, Handler<T0> action)
            {
                Channel<T0> channel;
                if (!_channels.TryGetValue(topic, out channel))
                {
                    channel = new Channel<T0>(topic);
                    _channels[topic] = channel;
                }

                channel.handler += action;
            }

            internal static void Remove(string topic, Handler<T0> action)
            {
                Channel<T0> channel;
                if (_channels.TryGetValue(topic, out channel) && channel != null)
                {
                    channel.handler -= action;
                }
            }

            internal static void Send(string topic, T0 t0)
            {
                Channel<T0> c;
                if (_channels.TryGetValue(topic, out c) && c != null) 
                    c.Send(t0);
            }
            
            internal static Channel<T0> GetChannel(string topic)
            {
                Channel<T0> channel;
                if (_channels.TryGetValue(topic, out channel) && channel != null)
                    return channel;
                channel = new Channel<T0>(topic);
                _channels[topic] = channel;
                return channel;
            }
        }

        public class Channel<T0>
        {
            internal readonly string topic;
            internal Handler<T0> handler;

            internal Channel(string topic)
            {
                this.topic = topic;
            }

            public void Send(T0 t0)
            {
                // With no handlers, handler is null and Send does nothing.
                handler?.Invoke(t0);
            }
        }

        
        /// <summary>
        /// Two-argument version of the same registry, with one dictionary per (T0, T1) pair.
        /// </summary>
        private class Message<T0, T1>
        {
            private static readonly Dictionary<string, Channel<T0, T1>> _channels = new Dictionary<string, Channel<T0, T1>>();

            internal static void Add(string topic, Handler<T0, T1> action)
            {
                Channel<T0, T1> channel;
                if (!_channels.TryGetValue(topic, out channel))
                {
                    channel = new Channel<T0, T1>(topic);
                    _channels[topic] = channel;
                }

                channel.handler += action;
            }

            internal static void Remove(string topic, Handler<T0, T1> action)
            {
                Channel<T0, T1> channel;
                if (_channels.TryGetValue(topic, out channel) && channel != null)
                {
                    channel.handler -= action;
                }
            }

            internal static void Send(string topic, T0 t0, T1 t1)
            {
                Channel<T0, T1> c;
                if (_channels.TryGetValue(topic, out c) && c != null) 
                    c.Send(t0, t1);
            }
            
            internal static Channel<T0, T1> GetChannel(string topic)
            {
                Channel<T0, T1> channel;
                if (_channels.TryGetValue(topic, out channel) && channel != null)
                    return channel;
                channel = new Channel<T0, T1>(topic);
                _channels[topic] = channel;
                return channel;
            }
        }

        public class Channel<T0, T1>
        {
            internal readonly string topic;
            internal Handler<T0, T1> handler;

            internal Channel(string topic)
            {
                this.topic = topic;
            }

            public void Send(T0 t0, T1 t1)
            {
                handler?.Invoke(t0, t1);
            }
        }


        /// <summary>
        /// Three-argument version, with one dictionary per (T0, T1, T2).
        /// </summary>
        private class Message<T0, T1, T2>
        {
            private static readonly Dictionary<string, Channel<T0, T1, T2>> _channels = new Dictionary<string, Channel<T0, T1, T2>>();

            internal static void Add(string topic, Handler<T0, T1, T2> action)
            {
                Channel<T0, T1, T2> channel;
                if (!_channels.TryGetValue(topic, out channel))
                {
                    channel = new Channel<T0, T1, T2>(topic);
                    _channels[topic] = channel;
                }

                channel.handler += action;
            }

            internal static void Remove(string topic, Handler<T0, T1, T2> action)
            {
                Channel<T0, T1, T2> channel;
                if (_channels.TryGetValue(topic, out channel) && channel != null)
                {
                    channel.handler -= action;
                }
            }

            internal static void Send(string topic, T0 t0, T1 t1, T2 t2)
            {
                Channel<T0, T1, T2> c;
                if (_channels.TryGetValue(topic, out c) && c != null) 
                    c.Send(t0, t1, t2);
            }
            
            internal static Channel<T0, T1, T2> GetChannel(string topic)
            {
                Channel<T0, T1, T2> channel;
                if (_channels.TryGetValue(topic, out channel) && channel != null)
                    return channel;
                channel = new Channel<T0, T1, T2>(topic);
                _channels[topic] = channel;
                return channel;
            }
        }

        public class Channel<T0, T1, T2>
        {
            internal readonly string topic;
            internal Handler<T0, T1, T2> handler;

            internal Channel(string topic)
            {
                this.topic = topic;
            }

            public void Send(T0 t0, T1 t1, T2 t2)
            {
                handler?.Invoke(t0, t1, t2);
            }
        }

        /// <summary>
        /// Locked registry for one-argument messages. Its lock, one per T0, guards both the
        /// dictionary and every ChannelSafe it creates, since each channel is handed the same lock
        /// object.
        /// </summary>
        private class MessageSafe<T0>
        {
            /// <summary>
            /// Recursion support lets a handler running inside a send's lock call Add, Remove, Send
            /// or GetChannel for the same T0 on the same thread without the lock throwing.
            /// </summary>
            private static ReaderWriterLockSlim readerWriterLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
            private static readonly Dictionary<string, ChannelSafe<T0>> _channels = new Dictionary<string, ChannelSafe<T0>>();

            internal static void Add(string topic, Handler<T0> action)
            {
                // The write lock waits for every send in progress on other threads to finish
                // before the handler list changes.
                readerWriterLock.EnterWriteLock();
                ChannelSafe<T0> channel;
                if (!_channels.TryGetValue(topic, out channel))
                {
                    channel = new ChannelSafe<T0>(topic, readerWriterLock);
                    _channels[topic] = channel;
                }

                channel.handler += action;
                readerWriterLock.ExitWriteLock();
            }

            internal static void Remove(string topic, Handler<T0> action)
            {
                readerWriterLock.EnterWriteLock();
                ChannelSafe<T0> channel;
                if (_channels.TryGetValue(topic, out channel))
                {
                    channel.handler -= action;
                }
                readerWriterLock.ExitWriteLock();
            }

            internal static void Send(string topic, T0 t0)
            {
                // Only one thread at a time can hold an upgradeable read lock, so sends for the
                // same T0 run one after another across threads, while plain readers such as
                // GetChannel's lookup can still get in.
                readerWriterLock.EnterUpgradeableReadLock();
                try
                {
                    ChannelSafe<T0> c;
                    if (_channels.TryGetValue(topic, out c)) 
                        c.SendUnsafe(t0);
                }
                finally
                {
                    readerWriterLock.ExitUpgradeableReadLock();
                }
            }
            
            /// <summary>
            /// Looks up under a read lock first and takes the write lock only on a miss.
            /// </summary>
            internal static ChannelSafe<T0> GetChannel(string topic)
            {
                bool hasChannel = false;
                ChannelSafe<T0> channel;
                readerWriterLock.EnterReadLock();
                try
                {
                    hasChannel = _channels.TryGetValue(topic, out channel);
                }
                finally
                {
                    readerWriterLock.ExitReadLock();
                }
                
                // The read lock is released before the write lock is taken, because a thread
                // holding a plain read lock may not upgrade. In that gap another thread may have
                // added the channel, so the dictionary is checked again before one is created.
                if (!hasChannel)
                {
                    readerWriterLock.EnterWriteLock();
                    try
                    {
                        if (!_channels.TryGetValue(topic, out channel))
                            _channels[topic] = channel = new ChannelSafe<T0>(topic, readerWriterLock);
                    }
                    finally
                    {
                        readerWriterLock.ExitWriteLock();
                    }
                }

                return channel;
            }
        }

        /// <summary>
        /// Channel for the locked registry; it keeps the registry's lock so its own Send is ordered
        /// against Add and Remove.
        /// </summary>
        public class ChannelSafe<T0>
        {
            private readonly ReaderWriterLockSlim readerWriterLock;
            private readonly string topic;
            internal Handler<T0> handler;

            internal ChannelSafe(string topic, ReaderWriterLockSlim readerWriterLock)
            {
                this.topic = topic;
                this.readerWriterLock = readerWriterLock;
            }

            /// <summary>
            /// Invokes without locking; MessageSafe.Send calls it while already holding the lock.
            /// </summary>
            internal void SendUnsafe(T0 t0)
            {
                handler?.Invoke(t0);
            }
            
            public void Send(T0 to)
            {
                // The unlocked null check lets a channel with no handlers return without touching
                // the lock. The handler is checked again inside the lock because it may have been
                // removed in between.
                if (handler == null) 
                    return;
                
                readerWriterLock.EnterUpgradeableReadLock();
                try
                {
                    handler?.Invoke(to);
                }
                finally
                {
                    readerWriterLock.ExitUpgradeableReadLock();
                }
            }
        }
        #endregion
    }
}
