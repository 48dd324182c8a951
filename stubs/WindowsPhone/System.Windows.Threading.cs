// Stand-in for the Windows Phone platform: the single UI dispatcher and DispatcherTimer.
//
// Host API: Dispatcher.Current (also Deployment.Current.Dispatcher and every element's Dispatcher)
// is the one UI queue. BeginInvoke posts from any thread and never runs inline. The host runs the
// queue on its UI thread with Pump(); WaitForWork(ms) blocks until something is posted.
// DispatcherTimers fire from Pump() when due. An exception thrown by a queued action goes to
// Application.UnhandledException; when not handled it is rethrown to the caller of Pump.
using System;
using System.Collections.Generic;
using System.Threading;

namespace System.Windows.Threading
{
    public sealed class DispatcherOperation
    {
        internal DispatcherOperation(Action method)
        {
            this.Method = method;
        }

        internal Action Method { get; private set; }
    }

    public sealed class Dispatcher
    {
        private static readonly Dispatcher current = new Dispatcher();
        private readonly Queue<DispatcherOperation> queue = new Queue<DispatcherOperation>();
        private readonly List<DispatcherTimer> timers = new List<DispatcherTimer>();
        private readonly object sync = new object();

        private Dispatcher()
        {
        }

        public static Dispatcher Current
        {
            get { return current; }
        }

        public DispatcherOperation BeginInvoke(Action a)
        {
            DispatcherOperation op = new DispatcherOperation(a);
            lock (this.sync)
            {
                this.queue.Enqueue(op);
                Monitor.PulseAll(this.sync);
            }
            return op;
        }

        // Runs one queued action on the calling thread; false when the queue was empty.
        public bool RunOne()
        {
            DispatcherOperation op;
            lock (this.sync)
            {
                if (this.queue.Count == 0)
                {
                    return false;
                }
                op = this.queue.Dequeue();
            }
            Application.Guard(op.Method);
            return true;
        }

        // Runs queued actions and due timers until none is left; returns how many ran.
        public int Pump()
        {
            int n = 0;
            while (true)
            {
                int t = this.RunDueTimers();
                n += t;
                if (this.RunOne())
                {
                    n++;
                }
                else if (t == 0)
                {
                    return n;
                }
            }
        }

        // Blocks until an action is queued or the time-out passes; true when something is queued.
        public bool WaitForWork(int millisecondsTimeout)
        {
            lock (this.sync)
            {
                if (this.queue.Count > 0)
                {
                    return true;
                }
                Monitor.Wait(this.sync, millisecondsTimeout);
                return this.queue.Count > 0;
            }
        }

        // Fires the Tick of every running timer that is due; returns how many fired.
        public int RunDueTimers()
        {
            List<DispatcherTimer> due = new List<DispatcherTimer>();
            DateTime now = DateTime.UtcNow;
            lock (this.sync)
            {
                foreach (DispatcherTimer t in this.timers)
                {
                    if (t.IsEnabled && t.Due <= now)
                    {
                        due.Add(t);
                    }
                }
            }
            foreach (DispatcherTimer t in due)
            {
                if (!t.IsEnabled)
                {
                    continue;
                }
                t.Due = now + (t.Interval > TimeSpan.Zero ? t.Interval : TimeSpan.FromMilliseconds(1));
                Application.Guard(t.RaiseTick);
            }
            return due.Count;
        }

        internal void AddTimer(DispatcherTimer t)
        {
            lock (this.sync)
            {
                if (!this.timers.Contains(t))
                {
                    this.timers.Add(t);
                }
            }
        }

        internal void RemoveTimer(DispatcherTimer t)
        {
            lock (this.sync)
            {
                this.timers.Remove(t);
            }
        }
    }

    public class DispatcherTimer
    {
        public DispatcherTimer()
        {
        }

        public TimeSpan Interval { get; set; }

        public bool IsEnabled { get; private set; }

        internal DateTime Due { get; set; }

        public event EventHandler Tick;

        public void Start()
        {
            this.Due = DateTime.UtcNow + this.Interval;
            this.IsEnabled = true;
            Dispatcher.Current.AddTimer(this);
        }

        public void Stop()
        {
            this.IsEnabled = false;
            Dispatcher.Current.RemoveTimer(this);
        }

        // For a driver: raises Tick now (on the calling UI thread).
        public void RaiseTick()
        {
            if (this.Tick != null)
            {
                this.Tick(this, EventArgs.Empty);
            }
        }
    }
}
