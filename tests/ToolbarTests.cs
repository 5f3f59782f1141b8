// The 24 toolbar buttons on the second scenario, Tal's Division: pressed as the Toolbar raises them
// (MainLayout.OnToolbar(idx, long_press)) and once with real MotionEvents on the Toolbar view; then the travel-mode,
// dig-in, buy-bullet and combine rules of Control that the buttons rest on. Button 10 (resolve the assault) is tested
// with the map gestures.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.OS;
using Android.Views;
using Xunit;

/// <summary>
/// Each test seeds the random numbers with 1, starts the activity, loads Tal's Division from slot 4
/// and captures output, so results that rest on dice repeat from run to run.
/// </summary>
public class ToolbarTests : IDisposable
{
	public ToolbarTests()
	{
		Misc.SetSeed(1);
		Host.Start();
		Host.Load(4);
		Host.Capture();
	}

	public void Dispose() { Host.Stop(); }

	// --- helpers --------------------------------------------------------------------------------------------------

	private float ButtonX(int idx) => (27 * idx + 13) * Host.Toolbar.Scale - Host.Toolbar.LeftEdge;

	/// <summary>
	/// These are the texts the map draws while both counters and objectives are shown.
	/// </summary>
	private static readonly string[] Objectives = { "10", "10", "30", "20" };

	// --- the wiring: real touches on the Toolbar view -----------------------------------------------------------

	[Fact]
	public void TapAndLongPressOnTheScrolledToolbarRunTheButtonUnderTheFinger()
	{
		Assert.Equal(1.5f, Host.Toolbar.Scale);
		// Button 21 lies beyond the screen until the bar is dragged left.
		Host.Touch(Host.Toolbar, MotionEventActions.Down, 1000, 400, 20);
		// Moving the finger from 400 down to 0 drags the bar 400 pixels left, which the next
		// assertion reads as LeftEdge.
		for (int x = 380; x >= 0; x -= 20)
			Host.Touch(Host.Toolbar, MotionEventActions.Move, 50, x, 20);
		Host.Touch(Host.Toolbar, MotionEventActions.Up, 50, 0, 20);
		Assert.Equal(400, Host.Toolbar.LeftEdge, 1);

		// ButtonX aims at the middle of a 27-unit slot, scaled and shifted by the scroll. For
		// button 21: (27 x 21 + 13) x 1.5 − 400 = 470, inside the 480-wide screen.
		Host.Tap(Host.Toolbar, ButtonX(21), 20);
		// Button 21 highlights the organisation of the selected unit, the one at (4, 5).
		Item company = Host.Counters(4, 5)[0].Org();
		Assert.Equal(HighlightValue.XOrgHigh, Host.Map.Highlight);
		Assert.Same(company, Host.Map.Org);

		// Holding the finger down is a long press, which climbs one level. The loop waits up to
		// 3000 ms of looper time for it.
		Host.Touch(Host.Toolbar, MotionEventActions.Down, 1000, ButtonX(21), 20);
		for (int i = 0; i < 300 && Host.Map.Org == company; i++)
			Looper.RunFor(10);
		Assert.Same(company.Up, Host.Map.Org);
		// Lifting the finger after the long press must not also run the tap action, so the level
		// stays where it is.
		Host.Touch(Host.Toolbar, MotionEventActions.Up, 20, ButtonX(21), 20);
		Assert.Same(company.Up, Host.Map.Org);
	}

	// --- the buttons ----------------------------------------------------------------------------------------------

	[Fact]
	public void FireModeButtonTurnsFireModeAndTheRangeOfTheSelectionOnAndOff()
	{
		// Selecting the battery at (1, 4) gives fire mode a range to show.
		Host.TapMap(1, 4);
		Host.Press(0);
		Assert.True(Host.Map.FireMode);
		Assert.Equal(HighlightValue.XRangeHigh, Host.Map.Highlight);
		Host.Press(0);
		Assert.False(Host.Map.FireMode);
		Assert.Equal(HighlightValue.XNoHigh, Host.Map.Highlight);
	}

	[Fact]
	public void NewScenarioAndHelpButtonsOpenTheirDialogs()
	{
		Host.Press(1);
		Assert.Equal("New Scenario Selection", Dialog.Top.Title);
		Host.CloseDialogs();
		Host.Press(23);
		Assert.Equal("Available Help", Dialog.Top.Title);
	}

	[Fact]
	public void ArrivalsButtonOpensTheArrivalsUntilPlacedAndThenNextTurnAsksToAdvance()
	{
		// Button 11 opens the arrival selection only while arrivals are waiting. Once they are
		// placed, it only shows a toast.
		Host.Press(11);
		Assert.Equal("Arrival Selection", Dialog.Top.Title);
		Assert.Equal(new[] { "Reserve Tank Company at (0, 3) near Khan Yunis Road" }, Dialog.Top.Items);
		Dialog.Top.Pick(0);
		Looper.Drain();
		Host.Printed();
		Host.Press(11);
		Assert.Null(Dialog.Top);
		Assert.Equal("[toast] No units have arrived this turn", Host.Printed());
		Host.Press(2);
		Assert.Equal("Next Turn", Dialog.Top.Title);
	}

	[Fact]
	public void AIButtonSpeedsTheAIUpAndItsLongPressStopsItAfterTheCurrentAction()
	{
		// With no AI turn under way, the AI button starts nothing.
		Host.Press(3);
		Assert.False(Host.Map.AIRunning);
		Host.Press(11);
		Dialog.Top.Pick(0);
		Host.Press(2);
		Dialog.Top.Ok();
		Looper.Drain();
		Assert.True(Host.Map.AIRunning);

		// A tap during the AI turn raises _ai_speed from 1 to 2.
		Host.Press(3);
		Assert.Equal(2L, Host.Get<long>(Host.Layout, "_ai_speed"));
		Assert.True(Host.Map.AIRunning);
		// The long press lets the current action finish, then stops the AI and resets its speed to
		// 1. The turn stays an AI turn, so the travel-mode button (4) is refused.
		Host.Press(3, true);
		for (int i = 0; i < 300 && Host.Map.AIRunning; i++)
			Looper.RunFor(10);
		Assert.False(Host.Map.AIRunning || Host.Map.IsBlocked);
		Assert.Equal(1L, Host.Get<long>(Host.Layout, "_ai_speed"));
		Assert.True(Host.Control.IsAI(SideValue.XNoSide));
		Host.Printed();
		Host.Press(4);
		Assert.Equal("[toast] This turn is under A/I control", Host.Printed());

		// A later tap starts the AI again.
		Host.Press(3);
		Assert.True(Host.Map.AIRunning);
	}

	[Fact]
	public void TravelModeButtonPutsTheTankIntoTravelModeAndTheHighlightShowsIt()
	{
		Host.TapMap(2, 5);
		Host.Press(4);
		Counter tank = Host.Counters(2, 5).Single();
		Assert.True(tank.HasFlag(Counter.XTravelMode));
		// "26T" shows the tank's allowance of 26 together with the travel mark.
		Assert.Contains("Movement 26T", Host.Drawn(Host.Info));
		Host.Press(22);
		Assert.Equal(HighlightValue.XTravelHigh, Host.Map.Highlight);
		Host.Press(4);
		Assert.False(tank.HasFlag(Counter.XTravelMode));
	}

	[Fact]
	public void BuyBulletAndDigInButtonsToggleTheirFlagsAndADigInRefusalIsShownOverTheHex()
	{
		Counter infantry = Host.Counters(4, 5).Single();
		Host.Press(5);
		Assert.True(infantry.HasFlag(Counter.XBuyBullet));
		// Square brackets around the movement value mark a unit that has bought bullets.
		Assert.Contains("Movement [13]", Host.Drawn(Host.Info));
		Host.Press(5);
		Assert.False(infantry.HasFlag(Counter.XBuyBullet));

		Host.Press(6);
		Assert.True(infantry.HasFlag(Counter.XDiggingIn));
		Assert.Contains(" Digging-In ", Host.Drawn(Host.Info));
		Host.Press(6);
		Assert.False(infantry.HasFlag(Counter.XDiggingIn));

		// Once the tank at (2, 5) is in travel mode, the dig-in refusal appears both as a toast
		// and over the hex.
		Host.TapMap(2, 5);
		Host.Press(4);
		Host.Printed();
		Host.Press(6);
		Assert.Equal("[toast] Units in Travel or Rail Mode cannot initiate Digging-In", Host.Printed());
		Assert.Equal("Units in Travel or Rail Mode cannot initiate Digging-In", Host.HexToast());
	}

	[Fact]
	public void ArtilleryAndAirButtonsListTheBatteriesWithTargetsAndTheAvailableSquadrons()
	{
		Host.Press(7);
		Assert.Equal("Artillery Unit Selection", Dialog.Top.Title);
		Assert.Equal(new[] { "A Battery (155mm SP) at (1, 4)", "B Battery (175mm SP) at (1, 6)" }, Dialog.Top.Items);
		Host.CloseDialogs();
		// A long press on the artillery button opens no dialog.
		Host.Press(7, true);
		Assert.Null(Dialog.Top);

		Host.Press(8);
		Assert.Equal("Air Unit Selection", Dialog.Top.Title);
		Assert.Equal(new[] { "101st Squadron (12 x Mirage IIIC)", "110th Squadron (12 x Vautour IIA)", "119th Squadron (4 x Mirage IIIR) RECON NIGHT", "69th Squadron (4 x B-17) CARPET SINGLE USE" }, Dialog.Top.Items);
	}

	[Fact]
	public void ArtilleryAndAirButtonsRefuseWhenTheFirstBattleHasNone()
	{
		// Slot 0 holds the first scenario.
		Host.Load(0);
		Host.Printed();
		Host.Press(7);
		Host.Press(8);
		Assert.Null(Dialog.Top);
		Assert.Equal("[toast] No artillery units with valid targets available\n[toast] No air units are currently available", Host.Printed().Replace("\r", ""));
	}

	[Fact]
	public void CombineButtonMergesTheTwoCompaniesAndSplitsThemAgain()
	{
		Host.TapMap(3, 4);
		Host.Press(9);
		// The two 10-vehicle companies become one counter of 20.
		Counter merged = Host.Counters(3, 4).Single();
		Assert.Equal(20, merged.Strength);
		Assert.Contains("20 Vehicles (100%)", Host.Drawn(Host.Info));
		Host.Press(9);
		Assert.Equal(new[] { "A Company", "B Company" }, Host.Counters(3, 4).Select(c => c.Unit.Name));
		Assert.Equal(new[] { 10, 10 }, Host.Counters(3, 4).Select(c => c.Strength));
	}

	[Fact]
	public void DivisionCountersAndObjectivesButtonsToggleWhatTheMapDraws()
	{
		// Turning on division counters does not change what is drawn. Hiding objectives (14) or
		// counters (13) empties the map, and a second press of each brings its feature back.
		Assert.Equal(Objectives, Host.Drawn(Host.Map));
		Host.Press(12);
		Assert.True(Host.Map.IsDivision);
		Host.Press(14);
		Assert.False(Host.Map.IsObjective);
		Assert.Empty(Host.Drawn(Host.Map));
		Host.Press(14);
		Assert.Equal(Objectives, Host.Drawn(Host.Map));
		Host.Press(13);
		Assert.False(Host.Map.IsDraw);
		Assert.Empty(Host.Drawn(Host.Map));
		Host.Press(13);
		Host.Press(12);
		Assert.True(Host.Map.IsDraw);
		Assert.False(Host.Map.IsDivision);
		Assert.Equal(Objectives, Host.Drawn(Host.Map));
	}

	[Fact]
	public void NextUnitButtonVisitsEachUnitThatCanMoveUntilAllAreConsidered()
	{
		Host.Press(15);
		Assert.Equal(new HexCoor(0, 5), Host.Map.Hot);
		Assert.Contains("(0, 5)", Host.Status());
		Assert.Contains("Division HQ", Host.Drawn(Host.Info));
		List<string> visited = new List<string>();
		// Presses the button until a toast appears, at most 40 times, recording the hot hex before
		// each press.
		for (int i = 0; i < 40 && !Host.Output.ToString().Contains("[toast]"); i++)
		{
			visited.Add(Host.Map.Hot.X + "," + Host.Map.Hot.Y);
			Host.Press(15);
		}
		Assert.Equal("[toast] All units have been considered", Host.Printed());
		// Hex (3, 4) is visited twice because it holds two companies.
		Assert.Equal("0,5 0,8 1,4 1,6 2,1 2,5 3,4 3,4 4,5 5,4 5,6 5,7 5,8 5,9 6,3", string.Join(" ", visited));
	}

	[Fact]
	public void AHighlightButtonSwitchesItsHighlightOnAndThenOff()
	{
		Host.Press(16);
		Assert.Equal(HighlightValue.XFixedHigh, Host.Map.Highlight);
		Host.Press(16);
		Assert.Equal(HighlightValue.XNoHigh, Host.Map.Highlight);
	}

	[Fact]
	public void OrganisationHighlightClimbsALevelPerLongPressAndSwitchesOffPastTheTop()
	{
		Item org = Host.Counters(4, 5)[0].Org();
		Host.Press(21);
		Assert.Same(org, Host.Map.Org);
		// Each long press climbs to the next organisation through Up, until the top has been
		// reached.
		for (org = org.Up; org != null; org = org.Up)
		{
			Host.Press(21, true);
			Assert.Same(org, Host.Map.Org);
			Assert.Equal(HighlightValue.XOrgHigh, Host.Map.Highlight);
		}
		// One more long press past the top switches the highlight off.
		Host.Press(21, true);
		Assert.Equal(HighlightValue.XNoHigh, Host.Map.Highlight);
		// From off, one tap switches the highlight on and the next tap switches it off again.
		Host.Press(21);
		Host.Press(21);
		Assert.Equal(HighlightValue.XNoHigh, Host.Map.Highlight);
	}

	// --- the rules under the buttons (Control) ------------------------------------------------------------------

	private static readonly int[] First = { 0 }, Both = { 0, 1 };

	[Fact]
	public void TravelModeIsFreeForATankToEnterCostsAThirdToLeaveAndIsKeptWhenThePointsAreSpent()
	{
		Control c = Host.Control;
		HexCoor road = new HexCoor(2, 5);
		Counter tank = Host.Counters(2, 5).Single();
		// The cost is 8 of the tank's allowance of 26, which matches 26 / 3 in integer division.
		int cost = c.TravelModeCost(tank);
		Assert.Equal((26, 8), (c.Allowance(tank), cost));
		// Each round enters travel mode for free and leaves it for 8, so the points spent go 0, 8,
		// 16, 24 over three rounds.
		for (int spent = cost; spent <= 3 * cost; spent += cost)
		{
			Assert.Equal("", c.TravelModeX(road, First, 1));
			Assert.True(tank.HasFlag(Counter.XTravelMode));
			Assert.Equal(spent - cost, tank.Movement);
			Assert.Equal("", c.TravelModeX(road, First, 1));
			Assert.False(tank.HasFlag(Counter.XTravelMode));
			Assert.Equal(spent, tank.Movement);
		}
		Assert.Equal("", c.TravelModeX(road, First, 1));
		// With 24 spent, leaving travel mode would need 32 of 26, so the call is refused and the
		// tank stays in travel mode.
		Assert.Equal("Movement allowance exceeded", c.TravelModeX(road, First, 1));
		Assert.True(tank.HasFlag(Counter.XTravelMode));
		Assert.Equal(24, tank.Movement);
	}

	[Fact]
	public void TravelModeIsRefusedForTheOtherSideAnEmptySelectionAndOutsideTheMovePhaseOfTheMoveOption()
	{
		Control c = Host.Control;
		Assert.Equal("Cannot change Travel Mode of units from other side", c.TravelModeX(new HexCoor(7, 4), First, 1));
		Assert.Equal("No units have been selected to change Travel Mode", c.TravelModeX(new HexCoor(2, 5), First, 0));
		// With XOptManualDF set, two NextPhase calls lead to the XAlliedSide offensive fire phase,
		// which is outside movement.
		c.Options |= Units.XOptManualDF;
		c.NextPhase();
		c.NextPhase();
		Assert.Equal((SideValue.XAlliedSide, PhaseValue.XOffFirePhase), (c.Now.CurrentSide(), c.Now.CurrentPhase()));
		Assert.Equal("Unit can only change Travel Mode in Movement Phase", c.TravelModeX(new HexCoor(2, 5), First, 1));
		Assert.False(Host.Counters(2, 5).Single().HasFlag(Counter.XTravelMode));
	}

	[Fact]
	public void DigInStartsOnlyForUnmovedUnitsOffMinesAndNotForHeadquartersButMayAlwaysStop()
	{
		Control c = Host.Control;
		HexCoor at = new HexCoor(4, 5);
		Counter infantry = Host.Counters(4, 5).Single();
		Assert.Equal("", c.DiggingInX(at, First, 1));
		// Starting to dig in also marks the unit as moved.
		Assert.True(infantry.HasFlag(Counter.XDiggingIn) && infantry.HasFlag(Counter.XHasMoved));
		c.AddHexFlag(at, Units.XMine1Hex);
		// Stopping a dig-in is allowed on a mined hex; only starting one is refused there.
		Assert.Equal("", c.DiggingInX(at, First, 1));
		Assert.False(infantry.HasFlag(Counter.XDiggingIn));
		Assert.Equal("Cannot initiate Diggging-In in hex with mines or obstacles", c.DiggingInX(at, First, 1));
		// Hex (5, 4) is refused with the same message, with no flag added to it here.
		Assert.Equal("Cannot initiate Diggging-In in hex with mines or obstacles", c.DiggingInX(new HexCoor(5, 4), First, 1));

		Assert.Equal("Head-Quarters cannot initiate Digging-In", c.DiggingInX(new HexCoor(0, 5), First, 1));
		// Once moved from (2, 5) to (3, 5), the tank can no longer start digging in.
		Assert.Equal("", c.MoveX(new HexCoor(2, 5), new HexCoor(3, 5), First, 1));
		Assert.Equal("Units which have moved or fired cannot initiate Digging-In", c.DiggingInX(new HexCoor(3, 5), First, 1));
		Assert.Equal("No units have been selected to change Digging-In", c.DiggingInX(new HexCoor(3, 5), First, 0));
	}

	[Fact]
	public void DiggingInEngineersImproveTheirHexWhenTheirSideMovesAgain()
	{
		// Engineers on an unimproved hex dig in for sure: 10% x 4 x 3.
		Control c = Host.Control;
		HexCoor at = new HexCoor(5, 6);
		Assert.Equal("", c.DiggingInX(at, First, 1));
		// The first NextPhase/NewPhase pair is the other side's turn, when nothing is dug yet. The
		// second NextPhase brings the engineers' side back, and its NewPhase reports the
		// improvement and clears the flag.
		c.NextPhase();
		c.NewPhase();
		Assert.False(c.HasHexFlag(at, Units.XImprovedHex));
		c.NextPhase();
		Assert.Contains("1 improved position(s)\n    B Engineer Company at (5, 6)", c.NewPhase());
		Assert.True(c.HasHexFlag(at, Units.XImprovedHex));
		Assert.False(Host.Counters(5, 6).Single().HasFlag(Counter.XDiggingIn));
	}

	[Fact]
	public void BoughtBulletsKeepTheirFiringPointsFromEveryMoveAndNeedThosePointsLeft()
	{
		Control c = Host.Control, plain = Host.NewControl("MDC_67_Tal_Div_ALT.scn", out _);
		HexCoor from = new HexCoor(4, 5), to = new HexCoor(3, 5);
		// Making the same move on a separate control gives the plain movement cost of that step,
		// read back as points spent.
		Assert.Equal("", plain.MoveX(from, to, First, 1));
		int cost = plain.Counters(to).Single().Movement;
		Counter infantry = Host.Counters(4, 5).Single();
		int allowance = c.Allowance(infantry), reserve = c.BulletCost(infantry);
		Assert.Equal("", c.BuyBulletX(from, First, 1));
		Assert.True(infantry.HasFlag(Counter.XBuyBullet));
		// One point above allowance − reserve − cost means the move would cut into the bullet
		// reserve, so MoveX refuses it with "X".
		infantry.Movement = allowance - reserve - cost + 1;
		Assert.Equal("X", c.MoveX(from, to, First, 1));
		infantry.Movement--;
		Assert.Equal("", c.MoveX(from, to, First, 1));
		// After the move, exactly the reserve is left unspent.
		Assert.Equal(allowance - reserve, infantry.Movement);

		// Toggling again while the reserve is still intact clears the flag.
		Assert.Equal("", c.BuyBulletX(to, First, 1));
		Assert.False(infantry.HasFlag(Counter.XBuyBullet));
		// With one point less left than the reserve, buying again returns "" but does not set the
		// flag.
		infantry.Movement++;
		Assert.Equal("", c.BuyBulletX(to, First, 1));
		Assert.False(infantry.HasFlag(Counter.XBuyBullet));
		Assert.Equal("Cannot change units from other side", c.BuyBulletX(new HexCoor(7, 4), First, 1));
	}

	[Fact]
	public void CombineMergesLikeCompaniesWithTheWorseStateDropsAMixedTravelModeAndSplitsBack()
	{
		Control c = Host.Control;
		HexCoor at = new HexCoor(3, 4);
		Counter a = Host.Counters(3, 4)[0], b = Host.Counters(3, 4)[1];
		// B has spent 5 points and carries fatigue 10, while A has neither, and only A goes into
		// travel mode.
		b.Movement = 5;
		b.Fatigue = 10;
		Assert.Equal("", c.TravelModeX(at, First, 1));
		Assert.Equal("", c.CombineX(at, Both, 2, false));
		Counter merged = Host.Counters(3, 4).Single();
		Assert.Same(a, merged);
		// The merged counter is A, taking the worse values of the two: 5 spent and fatigue 10. It
		// drops travel mode because only A had it.
		Assert.Equal((20, 5, 10), (merged.Strength, merged.Movement, merged.Fatigue));
		Assert.True(merged.HasFlag(Counter.XIsCombined));
		Assert.False(merged.HasFlag(Counter.XTravelMode));
		Assert.Equal(new[] { b.Unit }, merged.SubUnits);

		// Breaking the combined counter down gives both companies back, each with 10 and the
		// shared 5 spent.
		Assert.Equal("", c.CombineX(at, First, 1, false));
		Assert.Equal(new[] { a.Unit, b.Unit }, Host.Counters(3, 4).Select(k => k.Unit));
		Assert.Equal(new[] { 10, 10 }, Host.Counters(3, 4).Select(k => k.Strength));
		Assert.Equal(new[] { 5, 5 }, Host.Counters(3, 4).Select(k => k.Movement));
		Assert.False(Host.Counters(3, 4).Any(k => k.HasFlag(Counter.XIsCombined)));
	}

	[Fact]
	public void CombineRefusesUnitsOfAnotherFormationTheOtherSideAndAnEmptySelection()
	{
		Control c = Host.Control;
		HexCoor at = new HexCoor(3, 4);
		Assert.Equal("", c.MoveX(new HexCoor(2, 5), new HexCoor(3, 5), First, 1));
		Assert.Equal("", c.MoveX(new HexCoor(3, 5), at, First, 1));
		int tank = Host.Counters(3, 4).FindIndex(k => k.Unit.Name == "C Company");
		// The index of the tank company and index 1 are passed in ascending order.
		int[] mixed = { Math.Min(tank, 1), Math.Max(tank, 1) };
		Assert.Equal("Units cannot be combined", c.CombineX(at, mixed, 2, false));
		// The refused combine leaves all three counters in the hex.
		Assert.Equal(3, Host.Counters(3, 4).Count);
		Assert.Equal("Cannot Combine/Breakdown units from other side", c.CombineX(new HexCoor(7, 4), First, 1, false));
		Assert.Equal("No units have been selected to Combine/Breakdown", c.CombineX(at, First, 0, false));
	}
}
