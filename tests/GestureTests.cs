// The map and info-panel gestures: MotionEvents sent to the views as Android (and the example)
// delivers them, with real waits where TScrollView measures real time (long press); toasts and sounds are read from
// what the stand-in prints.
using System;
using System.Linq;
using Android.OS;
using Android.Views;
using Xunit;

/// <summary>
/// xUnit builds a new instance per test, so each test starts its own activity here and stops it in
/// Dispose.
/// </summary>
public class GestureTests : IDisposable
{
	public GestureTests()
	{
		// A fixed seed makes fire and assault results repeat from run to run.
		Misc.SetSeed(1);
		Host.Start();
		Host.Capture();
	}

	/// <summary>
	/// Restores the console and runs OnPause and OnDestroy so no timer of this activity fires into
	/// the next test.
	/// </summary>
	public void Dispose() { Host.Stop(); }

	// --- gestures -------------------------------------------------------------------------------------------------

	// A new gesture's down comes 1000 ms after the last event; the second down of a double tap 100 ms after the first.
	private void Double(View view, float x, float y)
	{
		Host.Tap(view, x, y);
		// Only 100 ms after the tap's up, so the view takes this down as the second tap.
		Host.Touch(view, MotionEventActions.Down, 100, x, y);
		Host.Touch(view, MotionEventActions.Up, 20, x, y);
	}

	private void Long(View view, float x, float y)
	{
		// Hold waits in real looper time until the view's _is_long flag is set, then the up
		// follows 20 ms later.
		Host.Touch(view, MotionEventActions.Down, 1000, x, y);
		Host.Hold(view);
		Host.Touch(view, MotionEventActions.Up, 20, x, y);
	}

	/// <summary>A one-finger drag by (dx, dy) in 20-pixel steps, each ms apart.</summary>
	private void Scroll(View view, float dx, float dy, long ms)
	{
		float x = view.Width / 2f, y = view.Height / 2f;
		// Step count keeps each move at most 20 px. For (60, 30) the length is about 67.1, giving
		// 4 steps of (15, 7.5).
		int steps = (int)Math.Ceiling(Math.Sqrt(dx * dx + dy * dy) / 20);
		Host.Touch(view, MotionEventActions.Down, 1000, x, y);
		for (int i = 1; i <= steps; i++)
			Host.Touch(view, MotionEventActions.Move, ms, x - dx * i / steps, y - dy * i / steps);
		Host.Touch(view, MotionEventActions.Up, ms, x - dx, y - dy);
	}

	private int Selected()
	{
		// Only the count is used; the array just receives the selected indices.
		Host.Info.GetSelected(new int[128], out int count);
		return count;
	}

	/// <summary>Set-up through the model: the tank company steps from (2,4) along the given hexes.</summary>
	private static void MoveTanks(params (int x, int y)[] hexes)
	{
		HexCoor from = new HexCoor(2, 4);
		foreach ((int x, int y) hex in hexes)
		{
			HexCoor to = new HexCoor(hex.x, hex.y);
			// MoveX returns "" on success, so any refusal text fails the set-up at once.
			Assert.Equal("", Host.Control.MoveX(from, to, new[] { 0 }, 1));
			from = to;
		}
	}

	// --- the map --------------------------------------------------------------------------------------------------

	[Fact]
	public void ScrollPansTheMapAndASwipeCoastsOn()
	{
		// Zooming in first makes the map larger than its view, so it can pan both ways.
		Host.Pinch(Host.Map, 2);
		float left = Host.Map.LeftEdge, top = Host.Map.TopEdge;
		// Moves 50 ms apart are slow enough that the map pans by exactly the drag and no coasting
		// follows.
		Scroll(Host.Map, 60, 30, 50);
		Assert.Equal(left + 60, Host.Map.LeftEdge, 1);
		Assert.Equal(top + 30, Host.Map.TopEdge, 1);
		// Moves 5 ms apart make a swipe. After release the edge keeps moving, so 600 ms later it
		// is over 20 px past where the finger stopped.
		Scroll(Host.Map, -40, 0, 5);
		left = Host.Map.LeftEdge;
		Looper.RunFor(600);
		Assert.True(Host.Map.LeftEdge < left - 20);
	}

	[Fact]
	public void PinchZoomsTheMapWithinItsScaleLimits()
	{
		// The start scale fits the 550 px map view to 345 units, about 1.594.
		float fit = 550f / 345;
		Assert.Equal(fit, Host.Map.Scale, 3);
		Host.Pinch(Host.Map, 1.5f);
		Assert.Equal(fit * 1.5f, Host.Map.Scale, 2);
		// Another factor of 4 would give about 9.6, so the scale is clamped at its 3.0 maximum.
		Host.Pinch(Host.Map, 4);
		Assert.Equal(3.0f, Host.Map.Scale, 3);
		// Shrinking far stops at the fit scale, the lower limit.
		Host.Pinch(Host.Map, 0.1f);
		Assert.Equal(fit, Host.Map.Scale, 3);
	}

	[Fact]
	public void TapMakesTheHexHotWithAllItsUnitsSelectedAndItsCoordinates()
	{
		Host.TapMap(1, 5);
		Assert.Equal(new HexCoor(1, 5), Host.Map.Hot);
		// The info panel's private _hex follows the hot hex.
		Assert.Equal(new HexCoor(1, 5), Host.Get<HexCoor>(Host.Info, "_hex"));
		Assert.Equal(Host.Counters(1, 5).Count, Selected());
		Assert.Contains("(1, 5)", Host.Status());
	}

	[Fact]
	public void DoubleTapUnselectsTheHexAndCancelsTheAssaultAimedAtIt()
	{
		MoveTanks((3, 4), (4, 4));
		Assert.Equal("", Host.Control.SetDefend(new HexCoor(5, 4)));
		Assert.Equal("", Host.Control.AddAttack(new HexCoor(4, 4), new[] { 0 }, 1));
		// Tapping twice on the defending hex (5,4) clears both its selection and the pending
		// assault.
		Double(Host.Map, Host.X((5, 4)), Host.Y((5, 4)));
		Assert.Equal(new HexCoor(5, 4), Host.Map.Hot);
		Assert.Equal(0, Selected());
		Assert.False(Host.Control.Defend.IsValid());
		Assert.False(Host.Control.HasAttackers(new HexCoor(4, 4)));
	}

	[Fact]
	public void LongPressOnAStackTurnsFireModeAndItsRangeOnThenOff()
	{
		// The tank company starts at (2,4). A second long press there toggles fire mode back off.
		Long(Host.Map, Host.X((2, 4)), Host.Y((2, 4)));
		Assert.True(Host.Map.FireMode);
		Assert.Equal(HighlightValue.XRangeHigh, Host.Map.Highlight);
		Long(Host.Map, Host.X((2, 4)), Host.Y((2, 4)));
		Assert.False(Host.Map.FireMode);
		Assert.Equal(HighlightValue.XNoHigh, Host.Map.Highlight);
	}

	[Fact]
	public void FireFlashesThenResolvesAndFireModeLastsWhileTheUnitsCanFire()
	{
		MoveTanks((3, 4));
		Host.TapMap(3, 4);
		Long(Host.Map, Host.X((3, 4)), Host.Y((3, 4)));
		Host.TapMap(5, 4);
		Assert.Contains("[sound] _2Weapon", Host.Printed());
		// While the shot is pending the map is blocked, Flash marks the target and no result
		// message shows yet.
		Assert.True(Host.Map.IsBlocked);
		Assert.Equal(new HexCoor(5, 4), Host.Control.Flash);
		Assert.Equal("", Host.MapMessage);
		// 2100 ms of real looper time lets the delayed fire resolve.
		Looper.RunFor(2100);
		Assert.Contains("[sound] _2Explosion", Host.Printed());
		Assert.NotEqual("", Host.MapMessage);
		Assert.True(Host.Map.FireMode);
		Host.Resolve(0);
		// After this second shot the units can no longer fire, so fire mode and the range
		// highlight go off.
		Host.TapMap(5, 4);
		Host.Resolve(2100);
		Assert.False(Host.Map.FireMode);
		Assert.Equal(HighlightValue.XNoHigh, Host.Map.Highlight);
	}

	[Fact]
	public void FireIgnoresAnEmptyHexAndRefusesOutOfRangeBlockedSightAndTheWrongPhase()
	{
		Long(Host.Map, Host.X((2, 4)), Host.Y((2, 4)));
		// An empty hex prints nothing and leaves fire mode on.
		Host.TapMap(4, 4);
		Assert.Equal("", Host.Printed());
		Assert.True(Host.Map.FireMode);
		Host.TapMap(5, 4);
		Assert.Equal("[toast] Maximum range exceed by 1 hex", Host.Printed().Trim());
		Assert.False(Host.Map.IsBlocked);
		Host.Drag(false, (2, 4), (2, 3));
		// Discards the movement sounds so the next toast is compared alone.
		Host.Printed();
		Long(Host.Map, Host.X((2, 3)), Host.Y((2, 3)));
		Host.TapMap(5, 4);
		Assert.Equal("[toast] Line-Of-Sight is blocked by terrain at (4, 3) near Bir Test", Host.Printed().Trim());
		// With XOptManualDF set, the same shot is refused for the phase.
		Host.Control.Options |= Units.XOptManualDF;
		Host.TapMap(5, 4);
		Assert.Equal("[toast] Can only fire during fire phases", Host.Printed().Trim());
		Assert.True(Host.Map.FireMode);
	}

	[Fact]
	public void DragMovesTheSelectedUnitsHexByHexAndTheHotHexFollows()
	{
		Host.Drag(false, (1, 5), (0, 5), (0, 6));
		Assert.Empty(Host.Counters(1, 5));
		Assert.True(Host.Counters(0, 6).Single().Unit.IsHQ());
		Assert.Equal(new HexCoor(0, 6), Host.Map.Hot);
		Assert.Equal(new HexCoor(0, 6), Host.Get<HexCoor>(Host.Info, "_hex"));
		Assert.Equal(1, Selected());
		Assert.Contains("(0, 6)", Host.Status());
		// Split gives one piece more than there are matches, so this counts one movement sound per
		// hex entered.
		Assert.Equal(2, Host.Printed().Split("[sound] _0Movement").Length - 1);
	}

	[Fact]
	public void AWalkBackToItsStartIsDroppedAndOnlyAFirstStepReportsTheAllowance()
	{
		// Returning to the start drops the move, with no sound or toast.
		Host.Drag(false, (1, 5), (0, 5), (1, 5));
		Assert.Single(Host.Counters(1, 5));
		Assert.Equal("", Host.Printed());
		// 12 points: three clear hexes cost 9, the sand at (0,8) 5 more, so the walk stops at (0,7) silently.
		Host.Drag(false, (1, 5), (0, 5), (0, 6), (0, 7), (0, 8));
		Assert.Single(Host.Counters(0, 7));
		Assert.Equal(new HexCoor(0, 7), Host.Map.Hot);
		Assert.DoesNotContain("[toast]", Host.Printed());
		// A new drag whose first step is unaffordable reports the allowance.
		Host.Drag(false, (0, 7), (0, 8));
		Assert.Single(Host.Counters(0, 7));
		Assert.Equal("[toast] Movement allowance exceeded", Host.Printed().Trim());
	}

	[Fact]
	public void DragOntoAnAdjacentEnemyRegistersTheAssaultAndToolbarTenResolvesIt()
	{
		MoveTanks((3, 4), (4, 4));
		Host.TapMap(4, 4);
		// Dragging onto the adjacent enemy hex sets it as Defend and registers the units at (4,4)
		// as its attackers.
		Host.Drag(false, (4, 4), (5, 4));
		Assert.Equal(new HexCoor(5, 4), Host.Control.Defend);
		Assert.True(Host.Control.HasAttackers(new HexCoor(4, 4)));
		// Waits out any fire the move set off, and Printed clears its output.
		Host.Resolve(0);
		Host.Printed();
		N67.Toolbar toolbar = Host.Toolbar;
		// Toolbar button 10: buttons are 27 units wide, so its centre is 27 * 10 + 13 = 283 units,
		// scaled to pixels and shifted by the scroll.
		Host.Tap(toolbar, (27 * 10 + 13) * toolbar.Scale - toolbar.LeftEdge, toolbar.Height / 2f);
		Assert.Contains("[sound] Assault", Host.Printed());
		Assert.False(Host.Control.Defend.IsValid());
		Assert.False(Host.Map.AssaultOn);
		Assert.Contains("/", Host.MapMessage);
		Assert.Equal(new HexCoor(5, 4), Host.Map.Hot);
	}

	[Fact]
	public void AssaultRefusalsAreShownOverTheHex()
	{
		N67.Toolbar toolbar = Host.Toolbar;
		Host.Tap(toolbar, (27 * 10 + 13) * toolbar.Scale - toolbar.LeftEdge, toolbar.Height / 2f);
		Assert.Equal("[toast] No defending hex has been specified", Host.Printed().Trim());
		MoveTanks((3, 4), (4, 4));
		// The double tap unselects every unit at (4,4), so the drag that follows has no attackers.
		Double(Host.Map, Host.X((4, 4)), Host.Y((4, 4)));
		Host.Drag(false, (4, 4), (5, 4));
		Assert.Equal("[toast] No attacking units have been selected", Host.Printed().Trim());
		Assert.False(Host.Control.HasAttackers(new HexCoor(4, 4)));
		// Slot 0 reselects the tank company, so the same drag now registers.
		Host.TapSlot(0);
		Host.Drag(false, (4, 4), (5, 4));
		Assert.True(Host.Control.HasAttackers(new HexCoor(4, 4)));
		Host.Resolve(0);
		Host.Printed();
		// The tanks are committed already, so this is refused and Defend stays on (5,4).
		Host.Drag(false, (4, 4), (5, 4));
		Assert.Equal("[toast] Unit is already commited to assault", Host.Printed().Trim());
		Assert.Equal(new HexCoor(5, 4), Host.Control.Defend);
	}

	[Fact]
	public void DoubleTapAndLongDragMovesTheColumnAndRefillsTheHexesItLeaves()
	{
		// The HQ moves to (0,5), the company refills (1,5) behind it and (2,4) is left empty.
		Host.Drag(true, (1, 5), (0, 5));
		Assert.True(Host.Counters(0, 5).Single().Unit.IsHQ());
		Assert.Equal("A Company", Host.Counters(1, 5).Single().Unit.Name);
		Assert.Empty(Host.Counters(2, 4));
		Assert.Equal(new HexCoor(0, 5), Host.Map.Hot);
	}

	// --- the info panel -------------------------------------------------------------------------------------------

	[Fact]
	public void PinchOnTheInfoPanelRelaysOutTheScreenAndADragScrollsIt()
	{
		Assert.Equal((550, 180), (Host.Map.Height, Host.Info.Height));
		Host.Pinch(Host.Info, 1.2f);
		// 180 * 1.2 = 216. The range allows for rounding.
		Assert.InRange(Host.Info.Height, 215, 216);
		Assert.Equal(730 - Host.Info.Height, Host.Map.Height);
		float left = Host.Info.LeftEdge;
		Scroll(Host.Info, 50, 0, 50);
		Assert.Equal(left + 50, Host.Info.LeftEdge, 1);
	}

	[Fact]
	public void TapOnACounterSlotTogglesItsSelection()
	{
		// One counter starts selected.
		Assert.Equal(1, Selected());
		Host.TapSlot(0);
		Assert.Equal(0, Selected());
		Host.TapSlot(0);
		Assert.Equal(1, Selected());
		// 70 units lies left of slot 0, which starts at 140, so the tap changes no selection.
		Host.Tap(Host.Info, 70 * Host.Info.Scale, Host.Info.Height / 2f);
		Assert.Equal(1, Selected());
	}

	[Fact]
	public void LongPressOnTheInfoPanelShowsTheAlternativeInformationUntilRelease()
	{
		// 245 units is the middle of slot 0 (140 + 105).
		float x = 245 * Host.Info.Scale, y = Host.Info.Height / 2f;
		Host.Touch(Host.Info, MotionEventActions.Down, 1000, x, y);
		Host.Hold(Host.Info);
		// The 100 ms lets the panel redraw before its texts are read.
		Looper.RunFor(100);
		Assert.Contains("M60A1", Host.Info.LastTexts);
		Assert.DoesNotContain("10 Vehicles (100%)", Host.Info.LastTexts);
		Host.Touch(Host.Info, MotionEventActions.Up, 20, x, y);
		Looper.RunFor(100);
		Assert.Contains("10 Vehicles (100%)", Host.Info.LastTexts);
		Assert.DoesNotContain("M60A1", Host.Info.LastTexts);
	}
}
