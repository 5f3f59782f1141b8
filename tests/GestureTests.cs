// The map and info-panel gestures (jobs B1-B9, C1-C3): MotionEvents sent to the views as Android (and the example)
// delivers them, with real waits where TScrollView measures real time (long press); toasts and sounds are read from
// what the stand-in prints.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.OS;
using Android.Views;
using PanzerCampaigns;
using Xunit;

public class GestureTests : IDisposable
{
	private readonly TextWriter _console = Console.Out;
	private readonly StringWriter _printed = new StringWriter();
	private readonly MainLayout _layout;
	private readonly ForcesDraw _map;
	private readonly HexInfo _info;
	private long _time = 100000;

	public GestureTests()
	{
		Misc.SetSeed(1);
		_layout = Host.Start();
		_map = Host.Get<ForcesDraw>(_layout, "_draw");
		_info = Host.Get<HexInfo>(_layout, "_info");
		Console.SetOut(_printed);
	}

	public void Dispose()
	{
		Console.SetOut(_console);
		Host.Stop();
	}

	// --- gestures -------------------------------------------------------------------------------------------------

	/// <summary>One event with pointers at (x, y) pairs, its EventTime ms after the last one; then the UI looper runs.</summary>
	private void Touch(View view, MotionEventActions action, long ms, params float[] xy)
	{
		_time += ms;
		view.OnTouchEvent(new MotionEvent(_time, action, xy.Where((_, i) => i % 2 == 0).ToArray(), xy.Where((_, i) => i % 2 == 1).ToArray()));
		Looper.Drain();
	}

	/// <summary>Holds the finger still in real time until the view's timer has raised the long press.</summary>
	private static void Hold(View view)
	{
		for (int i = 0; i < 300 && !Host.Get<bool>(view, "_is_long"); i++)
			Looper.RunFor(10);
		Assert.True(Host.Get<bool>(view, "_is_long"));
	}

	// A new gesture's down comes 1000 ms after the last event; the second down of a double tap 100 ms after the first.
	private void Tap(View view, float x, float y)
	{
		Touch(view, MotionEventActions.Down, 1000, x, y);
		Touch(view, MotionEventActions.Up, 20, x, y);
	}

	private void Double(View view, float x, float y)
	{
		Tap(view, x, y);
		Touch(view, MotionEventActions.Down, 100, x, y);
		Touch(view, MotionEventActions.Up, 20, x, y);
	}

	private void Long(View view, float x, float y)
	{
		Touch(view, MotionEventActions.Down, 1000, x, y);
		Hold(view);
		Touch(view, MotionEventActions.Up, 20, x, y);
	}

	/// <summary>Long press on the first hex (after a tap there when double), moves through the others, release on the last.</summary>
	private void Drag(bool double_tap, params (int x, int y)[] hexes)
	{
		if (double_tap)
			Tap(_map, X(hexes[0]), Y(hexes[0]));
		Touch(_map, MotionEventActions.Down, double_tap ? 100 : 1000, X(hexes[0]), Y(hexes[0]));
		Hold(_map);
		foreach ((int x, int y) hex in hexes.Skip(1))
			Touch(_map, MotionEventActions.Move, 50, X(hex), Y(hex));
		Touch(_map, MotionEventActions.Up, 20, X(hexes[^1]), Y(hexes[^1]));
	}

	/// <summary>A one-finger drag by (dx, dy) in 20-pixel steps, each ms apart.</summary>
	private void Scroll(View view, float dx, float dy, long ms)
	{
		float x = view.Width / 2f, y = view.Height / 2f;
		int steps = (int)Math.Ceiling(Math.Sqrt(dx * dx + dy * dy) / 20);
		Touch(view, MotionEventActions.Down, 1000, x, y);
		for (int i = 1; i <= steps; i++)
			Touch(view, MotionEventActions.Move, ms, x - dx * i / steps, y - dy * i / steps);
		Touch(view, MotionEventActions.Up, ms, x - dx, y - dy);
	}

	/// <summary>Two fingers around the view's centre, from 100 px apart to factor * 100 px apart.</summary>
	private void Pinch(View view, float factor)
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

	// --- where things are -----------------------------------------------------------------------------------------

	private float X((int x, int y) hex) => _map.Xoffset(new HexCoor(hex.x, hex.y)) * _map.Scale - _map.LeftEdge;
	private float Y((int x, int y) hex) => _map.Yoffset(new HexCoor(hex.x, hex.y)) * _map.Scale - _map.TopEdge;

	private void TapMap(int x, int y) => Tap(_map, X((x, y)), Y((x, y)));

	/// <summary>A tap on counter slot k of the info panel (portrait: slots follow the terrain box).</summary>
	private void TapSlot(int k)
	{
		float x = 140 + 210 * k + 105;
		Tap(_info, x * _info.Scale - _info.LeftEdge, _info.Height / 2f);
	}

	private static List<Counter> Counters(int x, int y) => Host.Control.Counters(new HexCoor(x, y));

	private int Selected()
	{
		_info.GetSelected(new int[128], out int count);
		return count;
	}

	private string Printed()
	{
		string text = _printed.ToString();
		_printed.GetStringBuilder().Clear();
		return text;
	}

	private string Message() => Host.Get<string>(_map, "_message");

	private string Status() => Host.Get<View>(_layout, "_status").LastTexts[0];

	/// <summary>Lets the delayed fire resolve (ms of real time), then any reaction fire it set off.</summary>
	private void Resolve(long ms)
	{
		Looper.RunFor(ms);
		for (int i = 0; i < 600 && _map.IsBlocked; i++)
			Looper.RunFor(10);
		Assert.False(_map.IsBlocked);
	}

	/// <summary>Set-up through the model: the tank company steps from (2,4) along the given hexes.</summary>
	private static void MoveTanks(params (int x, int y)[] hexes)
	{
		HexCoor from = new HexCoor(2, 4);
		foreach ((int x, int y) hex in hexes)
		{
			HexCoor to = new HexCoor(hex.x, hex.y);
			Assert.Equal("", Host.Control.MoveX(from, to, new[] { 0 }, 1));
			from = to;
		}
	}

	// --- B: the map -----------------------------------------------------------------------------------------------

	[Fact]
	public void ScrollPansTheMapAndASwipeCoastsOn()
	{
		Pinch(_map, 2);
		float left = _map.LeftEdge, top = _map.TopEdge;
		Scroll(_map, 60, 30, 50);
		Assert.Equal(left + 60, _map.LeftEdge, 1);
		Assert.Equal(top + 30, _map.TopEdge, 1);
		Scroll(_map, -40, 0, 5);
		left = _map.LeftEdge;
		Looper.RunFor(600);
		Assert.True(_map.LeftEdge < left - 20);
	}

	[Fact]
	public void PinchZoomsTheMapWithinItsScaleLimits()
	{
		float fit = 550f / 345;
		Assert.Equal(fit, _map.Scale, 3);
		Pinch(_map, 1.5f);
		Assert.Equal(fit * 1.5f, _map.Scale, 2);
		Pinch(_map, 4);
		Assert.Equal(3.0f, _map.Scale, 3);
		Pinch(_map, 0.1f);
		Assert.Equal(fit, _map.Scale, 3);
	}

	[Fact]
	public void TapMakesTheHexHotWithAllItsUnitsSelectedAndItsCoordinates()
	{
		TapMap(1, 5);
		Assert.Equal(new HexCoor(1, 5), _map.Hot);
		Assert.Equal(new HexCoor(1, 5), Host.Get<HexCoor>(_info, "_hex"));
		Assert.Equal(Counters(1, 5).Count, Selected());
		Assert.Contains("(1, 5)", Status());
	}

	[Fact]
	public void DoubleTapUnselectsTheHexAndCancelsTheAssaultAimedAtIt()
	{
		MoveTanks((3, 4), (4, 4));
		Assert.Equal("", Host.Control.SetDefend(new HexCoor(5, 4)));
		Assert.Equal("", Host.Control.AddAttack(new HexCoor(4, 4), new[] { 0 }, 1));
		Double(_map, X((5, 4)), Y((5, 4)));
		Assert.Equal(new HexCoor(5, 4), _map.Hot);
		Assert.Equal(0, Selected());
		Assert.False(Host.Control.Defend.IsValid());
		Assert.False(Host.Control.HasAttackers(new HexCoor(4, 4)));
	}

	[Fact]
	public void LongPressOnAStackTurnsFireModeAndItsRangeOnThenOff()
	{
		Long(_map, X((2, 4)), Y((2, 4)));
		Assert.True(_map.FireMode);
		Assert.Equal(HighlightValue.XRangeHigh, _map.Highlight);
		Long(_map, X((2, 4)), Y((2, 4)));
		Assert.False(_map.FireMode);
		Assert.Equal(HighlightValue.XNoHigh, _map.Highlight);
	}

	[Fact]
	public void FireFlashesThenResolvesAndFireModeLastsWhileTheUnitsCanFire()
	{
		MoveTanks((3, 4));
		TapMap(3, 4);
		Long(_map, X((3, 4)), Y((3, 4)));
		TapMap(5, 4);
		Assert.Contains("[sound] _2Weapon", Printed());
		Assert.True(_map.IsBlocked);
		Assert.Equal(new HexCoor(5, 4), Host.Control.Flash);
		Assert.Equal("", Message());
		Looper.RunFor(2100);
		Assert.Contains("[sound] _2Explosion", Printed());
		Assert.NotEqual("", Message());
		Assert.True(_map.FireMode);
		Resolve(0);
		TapMap(5, 4);
		Resolve(2100);
		Assert.False(_map.FireMode);
		Assert.Equal(HighlightValue.XNoHigh, _map.Highlight);
	}

	[Fact]
	public void FireIgnoresAnEmptyHexAndRefusesOutOfRangeBlockedSightAndTheWrongPhase()
	{
		Long(_map, X((2, 4)), Y((2, 4)));
		TapMap(4, 4);
		Assert.Equal("", Printed());
		Assert.True(_map.FireMode);
		TapMap(5, 4);
		Assert.Equal("[toast] Maximum range exceed by 1 hex", Printed().Trim());
		Assert.False(_map.IsBlocked);
		Drag(false, (2, 4), (2, 3));
		Printed();
		Long(_map, X((2, 3)), Y((2, 3)));
		TapMap(5, 4);
		Assert.Equal("[toast] Line-Of-Sight is blocked by terrain at (4, 3) near Bir Test", Printed().Trim());
		Host.Control.Options |= Units.XOptManualDF;
		TapMap(5, 4);
		Assert.Equal("[toast] Can only fire during fire phases", Printed().Trim());
		Assert.True(_map.FireMode);
	}

	[Fact]
	public void DragMovesTheSelectedUnitsHexByHexAndTheHotHexFollows()
	{
		Drag(false, (1, 5), (0, 5), (0, 6));
		Assert.Empty(Counters(1, 5));
		Assert.True(Counters(0, 6).Single().Unit.IsHQ());
		Assert.Equal(new HexCoor(0, 6), _map.Hot);
		Assert.Equal(new HexCoor(0, 6), Host.Get<HexCoor>(_info, "_hex"));
		Assert.Equal(1, Selected());
		Assert.Contains("(0, 6)", Status());
		Assert.Equal(2, Printed().Split("[sound] _0Movement").Length - 1);
	}

	[Fact]
	public void AWalkBackToItsStartIsDroppedAndOnlyAFirstStepReportsTheAllowance()
	{
		Drag(false, (1, 5), (0, 5), (1, 5));
		Assert.Single(Counters(1, 5));
		Assert.Equal("", Printed());
		// 12 points: three clear hexes cost 9, the sand at (0,8) 5 more, so the walk stops at (0,7) silently.
		Drag(false, (1, 5), (0, 5), (0, 6), (0, 7), (0, 8));
		Assert.Single(Counters(0, 7));
		Assert.Equal(new HexCoor(0, 7), _map.Hot);
		Assert.DoesNotContain("[toast]", Printed());
		Drag(false, (0, 7), (0, 8));
		Assert.Single(Counters(0, 7));
		Assert.Equal("[toast] Movement allowance exceeded", Printed().Trim());
	}

	[Fact]
	public void DragOntoAnAdjacentEnemyRegistersTheAssaultAndToolbarTenResolvesIt()
	{
		MoveTanks((3, 4), (4, 4));
		TapMap(4, 4);
		Drag(false, (4, 4), (5, 4));
		Assert.Equal(new HexCoor(5, 4), Host.Control.Defend);
		Assert.True(Host.Control.HasAttackers(new HexCoor(4, 4)));
		Resolve(0);
		Printed();
		N67.Toolbar toolbar = Host.Get<N67.Toolbar>(_layout, "_toolbar");
		Tap(toolbar, (27 * 10 + 13) * toolbar.Scale - toolbar.LeftEdge, toolbar.Height / 2f);
		Assert.Contains("[sound] Assault", Printed());
		Assert.False(Host.Control.Defend.IsValid());
		Assert.False(_map.AssaultOn);
		Assert.Contains("/", Message());
		Assert.Equal(new HexCoor(5, 4), _map.Hot);
	}

	[Fact]
	public void AssaultRefusalsAreShownOverTheHex()
	{
		N67.Toolbar toolbar = Host.Get<N67.Toolbar>(_layout, "_toolbar");
		Tap(toolbar, (27 * 10 + 13) * toolbar.Scale - toolbar.LeftEdge, toolbar.Height / 2f);
		Assert.Equal("[toast] No defending hex has been specified", Printed().Trim());
		MoveTanks((3, 4), (4, 4));
		Double(_map, X((4, 4)), Y((4, 4)));
		Drag(false, (4, 4), (5, 4));
		Assert.Equal("[toast] No attacking units have been selected", Printed().Trim());
		Assert.False(Host.Control.HasAttackers(new HexCoor(4, 4)));
		TapSlot(0);
		Drag(false, (4, 4), (5, 4));
		Assert.True(Host.Control.HasAttackers(new HexCoor(4, 4)));
		Resolve(0);
		Printed();
		Drag(false, (4, 4), (5, 4));
		Assert.Equal("[toast] Unit is already commited to assault", Printed().Trim());
		Assert.Equal(new HexCoor(5, 4), Host.Control.Defend);
	}

	[Fact]
	public void DoubleTapAndLongDragMovesTheColumnAndRefillsTheHexesItLeaves()
	{
		Drag(true, (1, 5), (0, 5));
		Assert.True(Counters(0, 5).Single().Unit.IsHQ());
		Assert.Equal("A Company", Counters(1, 5).Single().Unit.Name);
		Assert.Empty(Counters(2, 4));
		Assert.Equal(new HexCoor(0, 5), _map.Hot);
	}

	// --- C: the info panel ----------------------------------------------------------------------------------------

	[Fact]
	public void PinchOnTheInfoPanelRelaysOutTheScreenAndADragScrollsIt()
	{
		Assert.Equal((550, 180), (_map.Height, _info.Height));
		Pinch(_info, 1.2f);
		Assert.InRange(_info.Height, 215, 216);
		Assert.Equal(730 - _info.Height, _map.Height);
		float left = _info.LeftEdge;
		Scroll(_info, 50, 0, 50);
		Assert.Equal(left + 50, _info.LeftEdge, 1);
	}

	[Fact]
	public void TapOnACounterSlotTogglesItsSelection()
	{
		Assert.Equal(1, Selected());
		TapSlot(0);
		Assert.Equal(0, Selected());
		TapSlot(0);
		Assert.Equal(1, Selected());
		Tap(_info, 70 * _info.Scale, _info.Height / 2f);
		Assert.Equal(1, Selected());
	}

	[Fact]
	public void LongPressOnTheInfoPanelShowsTheAlternativeInformationUntilRelease()
	{
		float x = 245 * _info.Scale, y = _info.Height / 2f;
		Touch(_info, MotionEventActions.Down, 1000, x, y);
		Hold(_info);
		Looper.RunFor(100);
		Assert.Contains("M60A1", _info.LastTexts);
		Assert.DoesNotContain("10 Vehicles (100%)", _info.LastTexts);
		Touch(_info, MotionEventActions.Up, 20, x, y);
		Looper.RunFor(100);
		Assert.Contains("10 Vehicles (100%)", _info.LastTexts);
		Assert.DoesNotContain("M60A1", _info.LastTexts);
	}
}
