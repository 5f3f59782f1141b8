// A stand-in for the Android API (Android.OS, Util, Net, Media, Runtime and the empty Bluetooth, Hardware, Provider) written for this project; it is not Android itself.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Android.Content;

namespace Android.OS
{
	public class Bundle { }

	public class Handler
	{
		public Handler() { }

		public bool PostDelayed(Action action, long delayMillis)
		{
			Looper.Post(action, delayMillis);
			return true;
		}
	}

	/// <summary>
	/// The one UI looper. Work posted from any thread waits in a queue with its due time; the host runs it on its
	/// main thread with Drain or RunFor (host hooks, not Android's Looper API).
	/// </summary>
	public sealed class Looper
	{
		private struct Item { public long Due, Seq; public bool FromMain; public Action Run; }

		private static readonly List<Item> _queue = new List<Item>();
		private static readonly Stopwatch _clock = Stopwatch.StartNew();
		private static long _seq;
		private static int _main_thread = -1;

		private Looper() { }

		/// <summary>Host hook: the calling thread becomes the UI thread.</summary>
		public static void PrepareMainLooper() { _main_thread = Environment.CurrentManagedThreadId; }

		internal static bool IsMainThread => Environment.CurrentManagedThreadId == _main_thread;

		internal static void Post(Action action, long delayMillis)
		{
			lock (_queue)
				_queue.Add(new Item { Due = _clock.ElapsedMilliseconds + Math.Max(0, delayMillis), Seq = _seq++, FromMain = IsMainThread, Run = action });
		}

		/// <summary>
		/// Host hook: runs every item that is due, earliest first, including the due ones that this work posts itself.
		/// Work that other threads post meanwhile waits for the next Drain, so a busy timer cannot keep it running.
		/// </summary>
		public static void Drain()
		{
			long limit;
			lock (_queue)
				limit = _seq;
			while (true)
			{
				Action next;
				lock (_queue)
				{
					long now = _clock.ElapsedMilliseconds;
					int best = -1;
					for (int i = 0; i < _queue.Count; i++)
						if (_queue[i].Due <= now && (_queue[i].Seq < limit || _queue[i].FromMain) && (best < 0 || _queue[i].Due < _queue[best].Due))
							best = i;
					if (best < 0)
						return;
					next = _queue[best].Run;
					_queue.RemoveAt(best);
				}
				next();
			}
		}

		/// <summary>Host hook: drains the looper again and again for ms of real time.</summary>
		public static void RunFor(long ms)
		{
			long end = _clock.ElapsedMilliseconds + ms;
			while (true)
			{
				Drain();
				long left = end - _clock.ElapsedMilliseconds;
				if (left <= 0)
					return;
				Thread.Sleep((int)Math.Min(left, 10));
			}
		}
	}
}

namespace Android.Util
{
	public interface IAttributeSet { }

	public class DisplayMetrics
	{
		public DisplayMetrics() { }

		public float Density { get; set; }
	}

	public static class FloatMath
	{
		public static float Sqrt(float value) => (float)Math.Sqrt(value);
	}
}

namespace Android.Net
{
	public abstract class Uri
	{
		private string _text;

		public static Uri Parse(string uriString) => new Parsed { _text = uriString };

		public override string ToString() => _text;

		private sealed class Parsed : Uri { }
	}
}

namespace Android.Media
{
	/// <summary>Here only because Android has it: it clashes with System.IO.Stream.</summary>
	public enum Stream { Music = 3 }

	/// <summary>Here only because Android has it: it clashes with System.Text.Encoding.</summary>
	public enum Encoding { Pcm16bit = 2 }

	/// <summary>Start prints the raw resource's name. The sounds here have no length, so a started sound has ended.</summary>
	public class MediaPlayer
	{
		private readonly string _name;

		private MediaPlayer(string name) { _name = name; }

		public static MediaPlayer Create(Context context, int resid)
		{
			string name = Android.Content.Res.Resources.Shared.NameOf(resid);
			return name == null ? null : new MediaPlayer(name);
		}

		public virtual bool IsPlaying => false;

		public virtual void Start() { Console.WriteLine("[sound] " + _name); }

		public virtual void Stop() { }

		public virtual void Release() { }
	}
}

namespace Android.Runtime
{
	public interface IJavaObject : IDisposable { }

	public static class ResourceIdManager
	{
		public static void UpdateIdValues() { }
	}
}

// The game's code imports these; they only must exist.
namespace Android.Bluetooth { internal static class Empty { } }
namespace Android.Hardware { internal static class Empty { } }
namespace Android.Provider { internal static class Empty { } }
