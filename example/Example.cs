// The start: does Android's part for the game's main activity, then reads typed commands from standard input.
using System;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;

internal static class Example
{
	/// <summary>
	/// Pairs of a command word and a view type name: "screen" prints each child under its word, and
	/// gestures find their target view by the word.
	/// </summary>
	private static readonly string[][] Names = { new[] { "map", "ForcesDraw" }, new[] { "info", "HexInfo" }, new[] { "toolbar", "Toolbar" }, new[] { "status", "StatusBar" } };
	private static readonly Stopwatch Clock = Stopwatch.StartNew();
	private static readonly Menu OptionsMenu = new Menu();
	private static Activity _activity;
	private static ViewGroup _content;
	private static bool _paused;
	/// <summary>
	/// _last_time is the EventTime of the last touch sent and only ever grows; _last_down is the
	/// EventTime of the last Down, which Down uses to keep presses apart.
	/// </summary>
	private static long _last_time, _last_down;
	/// <summary>
	/// View left pressed by "hold" until "release"; while it is set, Busy refuses every other touch
	/// and the menu.
	/// </summary>
	private static View _held;
	private static float _held_x, _held_y;

	private static int Main(string[] args)
	{
		// A trailing "--data" with no value after it is ignored, and the default data folder
		// stays.
		int data = Array.IndexOf(args, "--data");
		if (data >= 0 && data + 1 < args.Length)
			Context.DataDir = args[data + 1];
		bool landscape = args.Contains("--landscape");
		Looper.PrepareMainLooper();
		// First throws when no type in the Game assembly is marked MainLauncher; the true passed
		// to CreateInstance lets it use a nonpublic constructor.
		Type main = Assembly.Load("Game").GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
		_activity = (Activity)Activator.CreateInstance(main, true);
		// As on Android: OnCreate, OnResume, then the first layout, then the options menu.
		Call("OnCreate", (Bundle)null);
		Call("OnResume");
		_content = (ViewGroup)_activity.ContentView;
		// Portrait lays the content out at 480 x 800, landscape at 800 x 480.
		_content.Layout(0, 0, landscape ? 800 : 480, landscape ? 480 : 800);
		_activity.OnCreateOptionsMenu(OptionsMenu);
		Looper.Drain();
		string line;
		while ((line = Console.ReadLine()) != null)
		{
			line = line.Trim();
			if (line.Length == 0)
				continue;
			// Each command is echoed, so the output reads as a transcript of input and response.
			Console.WriteLine("> " + line);
			if (line == "quit")
				break;
			// Lines starting with "#" are skipped silently; splitting with RemoveEmptyEntries lets
			// words be separated by several spaces.
			if (!line.StartsWith("#") && !Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
				Console.WriteLine("unknown or mistyped command: " + line);
			Looper.Drain();
		}
		// OnPause is skipped when "pause" already ran, so OnDestroy follows exactly one pause.
		if (!_paused)
			Call("OnPause");
		Call("OnDestroy");
		Looper.Drain();
		return 0;
	}

	/// <summary>Calls one of the activity's protected lifecycle methods, as Android does.</summary>
	private static void Call(string name, params object[] args)
	{
		// NonPublic finds the protected method declared on Activity, and Invoke dispatches to the
		// game's override; with DoNotWrapExceptions an exception it throws surfaces as itself, not
		// as a TargetInvocationException.
		typeof(Activity).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_activity, BindingFlags.DoNotWrapExceptions, null, args, null);
	}

	private static bool Run(string[] w)
	{
		// The when guards check the argument count; a known word with the wrong count falls out of
		// this switch to the gesture check, which returns false.
		switch (w[0])
		{
			case "screen" when w.Length == 1:
				Console.WriteLine("title: " + _activity.Title);
				for (int i = 0; i < _content.ChildCount; i++)
				{
					View view = _content.GetChildAt(i);
					string type = view.GetType().Name;
					// A view type missing from Names is printed under its own type name.
					Console.WriteLine((Names.FirstOrDefault(n => n[1] == type)?[0] ?? type) + " " + view.Width + "x" + view.Height + ":");
					foreach (string text in view.LastTexts)
						Console.WriteLine("  " + text);
				}
				return true;
			case "pause" when w.Length == 1:
				if (_paused)
					Console.WriteLine("already paused");
				else
					Call("OnPause");
				_paused = true;
				return true;
			case "resume" when w.Length == 1:
				if (!_paused)
					Console.WriteLine("not paused");
				else
					Call("OnResume");
				_paused = false;
				return true;
			case "wait" when w.Length == 2 && int.TryParse(w[1], out int ms):
				Looper.RunFor(ms);
				return true;
			case "pick" when w.Length == 2 && int.TryParse(w[1], out int which):
				if (Dialog.Top == null)
					Console.WriteLine("no dialog is shown");
				else if (!Dialog.Top.Pick(which))
					Console.WriteLine("the dialog has no item " + which);
				return true;
			case "ok" when w.Length == 1:
				if (Dialog.Top == null)
					Console.WriteLine("no dialog is shown");
				else if (!Dialog.Top.Ok())
					Console.WriteLine("the dialog has no button");
				return true;
			case "release" when w.Length == 1:
				if (_held == null)
					Console.WriteLine("no finger is held");
				else
					Touch(_held, MotionEventActions.Up, _held_x, _held_y);
				_held = null;
				return true;
			case "cancel" when w.Length == 1:
				if (Dialog.Top == null)
					Console.WriteLine("no dialog is shown");
				else
					Dialog.Top.Cancel();
				return true;
			case "menu" when w.Length == 1:
				if (Busy())
					return true;
				// The menu is prepared again before each listing, so items the game changes since
				// the last call show up.
				_activity.OnPrepareOptionsMenu(OptionsMenu);
				foreach (MenuItem item in OptionsMenu.Items)
					Console.WriteLine(item.ItemId + ": " + item.Title);
				return true;
			case "menu" when w.Length == 2 && int.TryParse(w[1], out int id):
				if (Busy())
					return true;
				if (OptionsMenu.FindItem(id) == null)
					Console.WriteLine("no menu item " + id);
				else
					_activity.OnOptionsItemSelected(OptionsMenu.FindItem(id));
				return true;
		}
		string[] gesture = { "tap", "double", "long", "hold", "drag", "scroll", "swipe", "pinch" };
		if (!gesture.Contains(w[0]) || w.Length < 3)
			return false;
		// Take(3) leaves out the status bar. An unknown view word gives a null view, and any
		// number that fails to parse becomes NaN; either makes the line mistyped.
		string[] name = Names.Take(3).FirstOrDefault(n => n[0] == w[1]);   // the status bar takes no touches
		View v = name == null ? null : Enumerable.Range(0, _content.ChildCount).Select(_content.GetChildAt).FirstOrDefault(c => c.GetType().Name == name[1]);
		float[] p = w.Skip(2).Select(s => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : float.NaN).ToArray();
		if (v == null || p.Any(float.IsNaN))
			return false;
		switch (w[0])
		{
			case "tap" when p.Length == 2:
				if (!Busy())
					Tap(v, p[0], p[1], 0);
				return true;
			case "double" when p.Length >= 2 && p.Length % 2 == 0:
				if (!Busy())
				{
					// Tap raises a hold below 50 ms to 50, so the first tap stays down 50 ms. With
					// "double map 100 200" the second press then lasts 40 ms; adding "150 250"
					// holds it 600 ms and moves it there before the Up.
					Tap(v, p[0], p[1], 40);
					Looper.RunFor(40);
					// Sent through Touch, not Down, so it lands within 300 ms of the first press;
					// Down would wait and break the double tap.
					Touch(v, MotionEventActions.Down, p[0], p[1]);
					// With more points the second touch is held as a long press and dragged through them.
					Looper.RunFor(p.Length == 2 ? 40 : 600);
					for (int i = 2; i < p.Length; i += 2)
					{
						Touch(v, MotionEventActions.Move, p[i], p[i + 1]);
						Looper.RunFor(50);
					}
					Touch(v, MotionEventActions.Up, p[p.Length - 2], p[p.Length - 1]);
				}
				return true;
			case "long" when p.Length == 2:
				if (!Busy())
					Tap(v, p[0], p[1], 600);
				return true;
			case "hold" when p.Length == 2:
				if (Busy())
					return true;
				// The finger stays down after the 600 ms; "release" later sends the Up at the same
				// point.
				Down(v, p[0], p[1]);
				Looper.RunFor(600);
				_held = v; _held_x = p[0]; _held_y = p[1];
				return true;
			case "drag" when p.Length >= 4 && p.Length % 2 == 0:
				if (Busy())
					return true;
				Down(v, p[0], p[1]);
				Looper.RunFor(600);
				for (int i = 2; i < p.Length; i += 2)
				{
					Touch(v, MotionEventActions.Move, p[i], p[i + 1]);
					Looper.RunFor(50);
				}
				Touch(v, MotionEventActions.Up, p[p.Length - 2], p[p.Length - 1]);
				return true;
			case "scroll" or "swipe" when p.Length == 2:
				if (Busy())
					return true;
				// Steps longer than the touch slop (10 px per density), about 0.5 px/ms, so it scrolls without a fling;
				// a swipe moves at about 4 px/ms, so the view coasts on after the release.
				float cx = v.Width / 2f, cy = v.Height / 2f, step = 20;
				// For "scroll map 100 0" the distance is 100, giving 5 steps of 20 px, each 40 ms
				// apart for a scroll and 5 ms apart for a swipe. A zero offset still makes one
				// step.
				int steps = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(p[0] * p[0] + p[1] * p[1]) / step));
				Down(v, cx, cy);
				for (int i = 1; i <= steps; i++)
				{
					Looper.RunFor((long)((w[0] == "swipe" ? 0.25f : 2) * step));
					// The finger starts at the view's centre and ends at the centre minus (dx,
					// dy).
					Touch(v, MotionEventActions.Move, cx - p[0] * i / steps, cy - p[1] * i / steps);
				}
				Touch(v, MotionEventActions.Up, cx - p[0], cy - p[1]);
				return true;
			case "pinch" when p.Length == 1 && p[0] > 0:
				if (Busy())
					return true;
				// On a 480 x 800 view d0 is 120. "pinch map 2" spreads the fingers 144, 168, 192,
				// 216, then 240 px apart; a factor below 1 brings them closer.
				float x = v.Width / 2f, y = v.Height / 2f, d0 = Math.Max(20, Math.Min(v.Width, v.Height) / 4f), d = d0;
				Down(v, x - d / 2, y);
				Looper.RunFor(20);
				Touch(v, MotionEventActions.Pointer2Down, x - d / 2, y, x + d / 2, y);
				for (int i = 1; i <= 5; i++)
				{
					Looper.RunFor(30);
					d = d0 + (d0 * p[0] - d0) * i / 5;
					Touch(v, MotionEventActions.Move, x - d / 2, y, x + d / 2, y);
				}
				Looper.RunFor(20);
				// Pointer2Up carries both pointers, then the last Up carries only the first.
				Touch(v, MotionEventActions.Pointer2Up, x - d / 2, y, x + d / 2, y);
				Touch(v, MotionEventActions.Up, x - d / 2, y);
				return true;
		}
		return false;
	}

	/// <summary>Touches reach no view while the activity is paused or a dialog is shown.</summary>
	private static bool Busy()
	{
		if (_paused)
			Console.WriteLine("the activity is paused");
		else if (Dialog.Top != null)
			Console.WriteLine("a dialog is shown: pick, ok or cancel it first");
		else if (_held != null)
			Console.WriteLine("a finger is held: release it first");
		// Only the first reason is printed, but any one of the three makes the touch refused.
		return _paused || Dialog.Top != null || _held != null;
	}

	/// <summary>Down, hold for ms of real time, up.</summary>
	private static void Tap(View v, float x, float y, long ms)
	{
		Down(v, x, y);
		Looper.RunFor(Math.Max(ms, 50));
		Touch(v, MotionEventActions.Up, x, y);
	}

	/// <summary>A down at least 300 ms after the last one, so that it is not taken for the second tap of a double.</summary>
	private static void Down(View v, float x, float y)
	{
		long since = Now() - _last_down;
		// If the last Down was 100 ms ago, this waits another 200 ms.
		if (since < 300)
			Looper.RunFor(300 - since);
		Touch(v, MotionEventActions.Down, x, y);
	}

	/// <summary>One event with a fresh EventTime (uptime in ms) and the pointers' x, y pairs, then the UI looper runs.</summary>
	private static void Touch(View v, MotionEventActions action, params float[] xy)
	{
		// Two events in the same millisecond still get strictly increasing EventTimes, one ms
		// apart.
		_last_time = Math.Max(Now(), _last_time + 1);
		if (action == MotionEventActions.Down)
			_last_down = _last_time;
		// xy alternates x and y: even indices give the pointers' x values, odd indices their y
		// values.
		v.OnTouchEvent(new MotionEvent(_last_time, action, xy.Where((_, i) => i % 2 == 0).ToArray(), xy.Where((_, i) => i % 2 == 1).ToArray()));
		Looper.Drain();
	}

	/// <summary>
	/// Starting at 10000 puts the first Down far more than 300 ms past the initial _last_down of 0,
	/// so it does not wait.
	/// </summary>
	private static long Now() => 10000 + Clock.ElapsedMilliseconds;
}
