// Stand-in for BepInEx's ThreadingHelper (runs queued work on the main thread); a plain stand-in, not the real loader.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace BepInEx
{
    public class ThreadingHelper : UnityEngine.MonoBehaviour, ISynchronizeInvoke
    {
        private static ThreadingHelper _instance;
        private readonly Queue<Action> _queue = new Queue<Action>();
        private Thread _mainThread;

        // Made on first use from the main thread; its Update runs the work other threads queued.
        public static ISynchronizeInvoke SynchronizingObject
        {
            get
            {
                // The helper is created here by whichever caller reads this first, and that
                // caller's thread becomes the main thread; in BepInEx the loader creates the
                // helper itself at startup.
                if (_instance == null)
                {
                    var go = new UnityEngine.GameObject("BepInEx_ThreadingHelper");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    _instance = go.AddComponent<ThreadingHelper>();
                    _instance._mainThread = Thread.CurrentThread;
                }
                return _instance;
            }
        }

        public bool InvokeRequired => Thread.CurrentThread != _mainThread;

        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            var result = new QueuedResult();
            lock (_queue)
            {
                _queue.Enqueue(() =>
                {
                    try
                    {
                        result.Value = method.DynamicInvoke(args);
                    }
                    catch (Exception ex)
                    {
                        result.Error = ex;
                    }
                    result.Finish();
                });
            }
            return result;
        }

        public object EndInvoke(IAsyncResult result)
        {
            var queued = (QueuedResult)result;
            queued.AsyncWaitHandle.WaitOne();
            if (queued.Error != null)
            {
                throw queued.Error;
            }
            return queued.Value;
        }

        public object Invoke(Delegate method, object[] args)
        {
            if (!InvokeRequired)
            {
                return method.DynamicInvoke(args);
            }
            return EndInvoke(BeginInvoke(method, args));
        }

        private void Update()
        {
            while (true)
            {
                Action next;
                lock (_queue)
                {
                    if (_queue.Count == 0)
                    {
                        return;
                    }
                    next = _queue.Dequeue();
                }
                next();
            }
        }

        private sealed class QueuedResult : IAsyncResult
        {
            private readonly ManualResetEvent _done = new ManualResetEvent(false);

            public object Value;
            public Exception Error;

            public bool IsCompleted { get; private set; }

            public WaitHandle AsyncWaitHandle => _done;

            public object AsyncState => null;

            public bool CompletedSynchronously => false;

            public void Finish()
            {
                IsCompleted = true;
                _done.Set();
            }
        }
    }
}
