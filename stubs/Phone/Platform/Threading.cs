// Stands in for System.Windows.Threading: the UI thread's Dispatcher, DispatcherTimer and the SynchronizationContext that posts to it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace System.Windows.Threading
{
	public class Dispatcher
	{
		private static readonly Stopwatch Clock = Stopwatch.StartNew();

		private readonly object gate = new object();
		private readonly Queue<KeyValuePair<long, Action>> queue = new Queue<KeyValuePair<long, Action>>();
		private readonly List<DispatcherTimer> timers = new List<DispatcherTimer>();
		private readonly Thread thread;
		private bool woken;

		internal Dispatcher()
		{
			thread = Thread.CurrentThread;
		}

		internal static long Now { get { return Clock.Elapsed.Ticks; } }

		public bool CheckAccess()
		{
			return Thread.CurrentThread == thread;
		}

		public void BeginInvoke(Action a)
		{
			lock (gate)
			{
				queue.Enqueue(new KeyValuePair<long, Action>(Now, a));
				Monitor.PulseAll(gate);
			}
		}

		public void BeginInvoke(Delegate d, params object[] args)
		{
			BeginInvoke(() => d.DynamicInvoke(args));
		}

		internal void AddTimer(DispatcherTimer timer)
		{
			lock (gate)
			{
				if (!timers.Contains(timer))
					timers.Add(timer);
				Monitor.PulseAll(gate);
			}
		}

		internal void RemoveTimer(DispatcherTimer timer)
		{
			lock (gate)
				timers.Remove(timer);
		}

		// The timer that is due first, if it is due now.
		private DispatcherTimer DueTimer(long now)
		{
			DispatcherTimer first = null;
			foreach (var t in timers)
				if (t.Due <= now && (first == null || t.Due < first.Due))
					first = t;
			return first;
		}

		// Whether a posted action or a timer is waiting to run now.
		internal bool HasDueWork
		{
			get
			{
				lock (gate)
					return queue.Count > 0 || DueTimer(Now) != null;
			}
		}

		// Runs one piece of work that is due, oldest first (a posted action or a timer's tick);
		// false when there was none. Exceptions reach the caller.
		internal bool RunOne()
		{
			Action action = null;
			DispatcherTimer timer;
			lock (gate)
			{
				var now = Now;
				timer = DueTimer(now);
				if (queue.Count > 0 && (timer == null || queue.Peek().Key <= timer.Due))
				{
					action = queue.Dequeue().Value;
					timer = null;
				}
				else if (timer != null)
					timer.Due = now + Math.Max(timer.Interval.Ticks, 1);
			}
			if (action != null)
				action();
			else if (timer != null)
				timer.RaiseTick();
			return action != null || timer != null;
		}

		// Makes Wait return (the console phone has input).
		internal void Wake()
		{
			lock (gate)
			{
				woken = true;
				Monitor.PulseAll(gate);
			}
		}

		// Waits until work is posted, Wake is called or the next timer is due, at most the given time.
		internal void Wait(TimeSpan most)
		{
			lock (gate)
			{
				if (queue.Count > 0 || woken)
				{
					woken = false;
					return;
				}
				var wait = most.Ticks;
				foreach (var t in timers)
					wait = Math.Min(wait, t.Due - Now);
				if (wait > 0)
					Monitor.Wait(gate, TimeSpan.FromTicks(wait));
				woken = false;
			}
		}
	}

	public class DispatcherTimer
	{
		private TimeSpan interval;

		public TimeSpan Interval
		{
			get { return interval; }
			set
			{
				interval = value;
				// A running timer starts counting the new interval from now.
				if (IsEnabled)
					Due = Dispatcher.Now + interval.Ticks;
			}
		}

		public bool IsEnabled { get; private set; }

		internal long Due;

		public event EventHandler Tick;

		public void Start()
		{
			if (IsEnabled)
				return;
			IsEnabled = true;
			Due = Dispatcher.Now + interval.Ticks;
			Deployment.Current.Dispatcher.AddTimer(this);
		}

		public void Stop()
		{
			IsEnabled = false;
			Deployment.Current.Dispatcher.RemoveTimer(this);
		}

		internal void RaiseTick()
		{
			if (Tick != null)
				Tick(this, EventArgs.Empty);
		}
	}

	public class DispatcherSynchronizationContext : SynchronizationContext
	{
		private readonly Dispatcher dispatcher;

		public DispatcherSynchronizationContext(Dispatcher dispatcher)
		{
			this.dispatcher = dispatcher;
		}

		public override void Post(SendOrPostCallback d, object state)
		{
			dispatcher.BeginInvoke(() => d(state));
		}

		public override void Send(SendOrPostCallback d, object state)
		{
			if (dispatcher.CheckAccess())
			{
				d(state);
				return;
			}
			using (var done = new ManualResetEventSlim())
			{
				dispatcher.BeginInvoke(() =>
				{
					try { d(state); }
					finally { done.Set(); }
				});
				done.Wait();
			}
		}

		public override SynchronizationContext CreateCopy()
		{
			return this;
		}
	}
}
