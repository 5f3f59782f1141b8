/*
 * Times the code run between paired Start and Stop calls on one stopwatch. Once the interval has
 * passed since the last report, it prints a rate summary and starts a new window.
 */
using System.Diagnostics;

namespace Clash
{
	public class CPUWatch
	{
		public CPUWatch(string message, long interval = 1000)
		{
			_message = message;
			_interval = interval;
			_last_time = 0;
			_cpu_time = 0;
			_count = 0;
			_watch.Start();
		}

		public void Start()
		{
			_cpu_start = _watch.ElapsedMilliseconds;
		}

		public void Stop()
		{
			long now = _watch.ElapsedMilliseconds;

			_cpu_time += now - _cpu_start;
			++_count;

			long diff = now - _last_time;
			if (diff >= _interval) {
				// All the arithmetic is integer: 50 Stops totalling 200 ms in a 1000 ms window
				// print 50/s, 4ms and 20%.
				System.Console.WriteLine("{0} {1}/s {2}ms {3}%",
					_message, (1000 * _count) / diff, _cpu_time / _count,
					(100 * _cpu_time) / diff);
				_count = 0;
				_cpu_time = 0;
				_last_time = now;
			}
		}

		private string _message;
		private long _interval;
		private long _last_time;
		private long _cpu_time;
		private long _cpu_start;
		private int _count;
		private Stopwatch _watch = new Stopwatch();
	}
}
