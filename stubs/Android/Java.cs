// A stand-in for the Java API (Java.Lang, Java.Util) written for this project; it is not Java or Android itself.
using System;
using System.Threading;

namespace Java.Lang
{
	public class Object : Android.Runtime.IJavaObject
	{
		public void Dispose() { }
	}
}

namespace Java.Util
{
	public abstract class TimerTask : Java.Lang.Object
	{
		protected TimerTask() { }

		public abstract void Run();
	}

	/// <summary>Runs its tasks on a background thread, the first after delay ms, then every period ms, until Cancel.</summary>
	public class Timer
	{
		private readonly ManualResetEventSlim _cancelled = new ManualResetEventSlim(false);

		public Timer() { }

		public virtual void Schedule(TimerTask task, long delay, long period)
		{
			if (delay < 0 || period <= 0)
				throw new ArgumentException("Negative delay or non-positive period.");
			Thread thread = new Thread(() =>
			{
				if (_cancelled.Wait((int)delay))
					return;
				do
					task.Run();
				while (!_cancelled.Wait((int)period));
			});
			thread.IsBackground = true;
			thread.Name = "Timer";
			thread.Start();
		}

		public virtual void Cancel() { _cancelled.Set(); }
	}
}
