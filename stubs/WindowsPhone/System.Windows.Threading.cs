// Stand-in for the Windows Phone platform: the single UI dispatcher and DispatcherTimer.
//
// Host API: Dispatcher.Current (also Deployment.Current.Dispatcher and every element's Dispatcher)
// is the one UI queue. BeginInvoke posts from any thread and never runs inline. The host runs the
// queue on its UI thread with RunOne() / Pump(); PendingCount tells what is queued and
// WaitForWork(ms) blocks until something is posted. DispatcherTimers fire from Pump()/RunDueTimers()
// when due; AdvanceTime(span) moves the dispatcher clock forward so a driver can make timers due.
// An exception thrown by a queued action goes to Application.UnhandledException; when not handled
// it is rethrown to the caller of RunOne/Pump.
using System;
using System.Collections.Generic;
using System.Threading;

namespace System.Windows.Threading
{
    public sealed class DispatcherOperation
    {
        internal DispatcherOperation(Delegate method, object[] args)
        {
            this.Method = method;
            this.Args = args;
        }

        internal Delegate Method { get; private set; }

        internal object[] Args { get; private set; }

        public DispatcherOperationStatus Status { get; internal set; }
    }

    public enum DispatcherOperationStatus
    {
        Pending,
        Completed
    }

    public sealed class Dispatcher
    {
        private static readonly Dispatcher current = new Dispatcher();
        private readonly Queue<DispatcherOperation> queue = new Queue<DispatcherOperation>();
        private readonly List<DispatcherTimer> timers = new List<DispatcherTimer>();
        private readonly object sync = new object();
        private TimeSpan offset = TimeSpan.Zero;

        private Dispatcher()
        {
        }

        public static Dispatcher Current
        {
            get { return current; }
        }

        public int PendingCount
        {
            get
            {
                lock (this.sync)
                {
                    return this.queue.Count;
                }
            }
        }

        // The dispatcher clock used by timers: real time plus what AdvanceTime added.
        public DateTime Now
        {
            get
            {
                lock (this.sync)
                {
                    return DateTime.UtcNow + this.offset;
                }
            }
        }

        public DispatcherOperation BeginInvoke(Action a)
        {
            return this.Post(new DispatcherOperation(a, null));
        }

        public DispatcherOperation BeginInvoke(Delegate d, params object[] args)
        {
            return this.Post(new DispatcherOperation(d, args));
        }

        private DispatcherOperation Post(DispatcherOperation op)
        {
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
            Application.Guard(delegate
            {
                op.Status = DispatcherOperationStatus.Completed;
                Action a = op.Method as Action;
                if (a != null)
                {
                    a();
                }
                else
                {
                    op.Method.DynamicInvoke(op.Args);
                }
            });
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

        // Moves the dispatcher clock forward (timers become due sooner).
        public void AdvanceTime(TimeSpan span)
        {
            lock (this.sync)
            {
                this.offset += span;
            }
        }

        // Fires the Tick of every running timer that is due; returns how many fired.
        public int RunDueTimers()
        {
            List<DispatcherTimer> due = new List<DispatcherTimer>();
            DateTime now = this.Now;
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

        // The timers that are running (for a driver that wants to fire one directly).
        public IList<DispatcherTimer> RunningTimers
        {
            get
            {
                lock (this.sync)
                {
                    return this.timers.FindAll(t => t.IsEnabled);
                }
            }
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
            this.Due = Dispatcher.Current.Now + this.Interval;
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
