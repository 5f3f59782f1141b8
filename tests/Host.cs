// Test helper: starts the game's activity on the stand-in as Android (and the example) does, and reads its state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using PanzerCampaigns;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

internal static class Host
{
	public static MainProgram Activity;
	public static MainLayout Layout;
	public static Menu Menu;

	/// <summary>What the stand-in printed since Capture, less what Printed returned.</summary>
	public static readonly StringWriter Output = new StringWriter();

	private static long _time;
	private static TextWriter _console;

	/// <summary>OnCreate, OnResume, the first layout, the options menu; with a new data folder unless keep_data.</summary>
	public static MainLayout Start(bool keep_data = false, bool landscape = false)
	{
		if (!keep_data)
			Context.DataDir = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
		Dialog.Shown.Clear();
		Looper.PrepareMainLooper();
		Activity = new MainProgram();
		Call("OnCreate", (Bundle)null);
		Call("OnResume");
		Layout = (MainLayout)Activity.ContentView;
		Layout.Layout(0, 0, landscape ? 800 : 480, landscape ? 480 : 800);
		Looper.Drain();
		Menu = new Menu();
		Activity.OnCreateOptionsMenu(Menu);
		_time = 100000;
		return Layout;
	}

	/// <summary>The console back if captured, then OnPause and OnDestroy, so no timer of this activity runs on.</summary>
	public static void Stop()
	{
		if (_console != null)
			Console.SetOut(_console);
		_console = null;
		Call("OnPause");
		Call("OnDestroy");
		Looper.Drain();
	}

	public static void Call(string name, params object[] args)
	{
		typeof(Activity).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Activity, BindingFlags.DoNotWrapExceptions, null, args, null);
	}

	public static Control Control => Get<Control>(Layout, "_control");
	public static ForcesDraw Map => Get<ForcesDraw>(Layout, "_draw");
	public static HexInfo Info => Get<HexInfo>(Layout, "_info");
	public static N67.Toolbar Toolbar => Get<N67.Toolbar>(Layout, "_toolbar");

	/// <summary>A private field of the object or of one of its base classes.</summary>
	public static T Get<T>(object target, string name)
	{
		for (Type type = target.GetType(); type != null; type = type.BaseType)
		{
			FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
			if (field != null)
				return (T)field.GetValue(target);
		}
		throw new MissingFieldException(target.GetType().Name, name);
	}

	/// <summary>A new game model that opens its files through the game's own asset opener.</summary>
	public static Control NewControl(string scenario, out string report)
	{
		Control control = new Control(Layout.AssetsFileRead);
		AIControl[] ai = { AIControl.XAIManual, AIControl.XAIAuto };
		bool[] fow = { false, true };
		if (!control.New(Layout.AssetsFileRead(scenario), ai, fow, out report, 0x807800))
			throw new InvalidDataException(scenario);
		return control;
	}

	// --- what the user does ---------------------------------------------------------------------------------------

	/// <summary>Cancels every shown dialog, then runs what their cancel listeners posted.</summary>
	public static void CloseDialogs()
	{
		while (Dialog.Top != null)
			Dialog.Top.Cancel();
		Looper.Drain();
	}

	/// <summary>Menu item id, picked as Android does it: the menu is prepared, then the item selected.</summary>
	public static void Select(int id)
	{
		Activity.OnPrepareOptionsMenu(Menu);
		Activity.OnOptionsItemSelected(Menu.FindItem(id));
		Looper.Drain();
	}

	/// <summary>Loads scenario idx as the load dialog does; cancelling its strategy dialog applies option 0.</summary>
	public static void Load(int idx)
	{
		Layout.LoadFile(idx);
		CloseDialogs();
	}

	/// <summary>Toolbar button idx as the Toolbar raises it: a tap, or a long press.</summary>
	public static void Press(int idx, bool long_press = false)
	{
		Layout.OnToolbar(idx, long_press);
		Looper.Drain();
	}

	/// <summary>One event with pointers at (x, y) pairs, its EventTime ms after the last one; then the UI looper runs.</summary>
	public static void Touch(View view, MotionEventActions action, long ms, params float[] xy)
	{
		_time += ms;
		view.OnTouchEvent(new MotionEvent(_time, action, xy.Where((_, i) => i % 2 == 0).ToArray(), xy.Where((_, i) => i % 2 == 1).ToArray()));
		Looper.Drain();
	}

	/// <summary>A tap: its down 1000 ms after the last event, its up 20 ms later.</summary>
	public static void Tap(View view, float x, float y)
	{
		Touch(view, MotionEventActions.Down, 1000, x, y);
		Touch(view, MotionEventActions.Up, 20, x, y);
	}

	/// <summary>The centre of the hex in the map view's pixels.</summary>
	public static float X((int x, int y) hex) => Map.Xoffset(new HexCoor(hex.x, hex.y)) * Map.Scale - Map.LeftEdge;
	public static float Y((int x, int y) hex) => Map.Yoffset(new HexCoor(hex.x, hex.y)) * Map.Scale - Map.TopEdge;

	public static void TapMap(int x, int y) => Tap(Map, X((x, y)), Y((x, y)));

	/// <summary>Holds the finger still in real time until the view's timer has raised the long press.</summary>
	public static void Hold(View view)
	{
		for (int i = 0; i < 300 && !Get<bool>(view, "_is_long"); i++)
			Looper.RunFor(10);
		Assert.True(Get<bool>(view, "_is_long"));
	}

	/// <summary>Long press on the first hex (after a tap there when double), moves through the others, release on the last.</summary>
	public static void Drag(bool double_tap, params (int x, int y)[] hexes)
	{
		if (double_tap)
			Tap(Map, X(hexes[0]), Y(hexes[0]));
		Touch(Map, MotionEventActions.Down, double_tap ? 100 : 1000, X(hexes[0]), Y(hexes[0]));
		Hold(Map);
		foreach ((int x, int y) hex in hexes.Skip(1))
			Touch(Map, MotionEventActions.Move, 50, X(hex), Y(hex));
		Touch(Map, MotionEventActions.Up, 20, X(hexes[^1]), Y(hexes[^1]));
	}

	/// <summary>Two fingers around the view's centre, from 100 px apart to factor * 100 px apart.</summary>
	public static void Pinch(View view, float factor)
	{
		float x = view.Width / 2f, y = view.Height / 2f, d = 50;
		Touch(view, MotionEventActions.Down, 1000, x - d, y);
		Touch(view, MotionEventActions.Pointer2Down, 20, x - d, y, x + d, y);
		for (int i = 1; i <= 5; i++)
		{
			d = 50 + (50 * factor - 50) * i / 5;
			Touch(view, MotionEventActions.Move, 20, x - d, y, x + d, y);
		}
		Touch(view, MotionEventActions.Pointer2Up, 20, x - d, y, x + d, y);
		Touch(view, MotionEventActions.Up, 20, x - d, y);
	}

	/// <summary>A tap on counter slot k of the info panel (portrait: slots follow the terrain box).</summary>
	public static void TapSlot(int k) => Tap(Info, (140 + 210 * k + 105) * Info.Scale - Info.LeftEdge, Info.Height / 2f);

	/// <summary>Lets the delayed fire resolve (ms of real time), then any reaction fire it set off.</summary>
	public static void Resolve(long ms)
	{
		Looper.RunFor(ms);
		for (int i = 0; i < 600 && Map.IsBlocked; i++)
			Looper.RunFor(10);
		Assert.False(Map.IsBlocked);
	}

	// --- what the user sees -----------------------------------------------------------------------------------------

	/// <summary>From now until Stop, what the stand-in prints goes to Printed.</summary>
	public static void Capture()
	{
		_console ??= Console.Out;
		Output.GetStringBuilder().Clear();
		Console.SetOut(Output);
	}

	/// <summary>What was printed since the last call, trimmed and without carriage returns.</summary>
	public static string Printed()
	{
		string text = Output.ToString().Replace("\r", "").Trim();
		Output.GetStringBuilder().Clear();
		return text;
	}

	/// <summary>The texts the view draws now.</summary>
	public static List<string> Drawn(View view)
	{
		view.PostInvalidate();
		Looper.Drain();
		return view.LastTexts;
	}

	/// <summary>The status bar's text, drawn now.</summary>
	public static string Status() => Drawn(Get<View>(Layout, "_status"))[0];

	public static string MapMessage => Get<string>(Map, "_message");

	/// <summary>The text of the toast that MainLayout.HexMessage places over a hex.</summary>
	public static string HexToast() => Get<string>(Get<object>(Layout, "_hex_message"), "_text");

	public static List<Counter> Counters(int x, int y) => Control.Counters(new HexCoor(x, y));
}

/// <summary>Dice that always roll the same value, so a test can steer a roll of the game.</summary>
internal class Luck : Random
{
	private readonly double _roll;

	public Luck(double roll) { _roll = roll; }

	public override double NextDouble() { return _roll; }
}
