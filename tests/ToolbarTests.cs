// The 24 toolbar buttons (jobs T0-T23) on the second scenario, Tal's Division: pressed as the Toolbar raises them
// (MainLayout.OnToolbar(idx, long_press)) and once with real MotionEvents on the Toolbar view; then the travel-mode,
// dig-in, buy-bullet and combine rules of Control that the buttons rest on. T10 (resolve assault) is in GestureTests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.OS;
using Android.Views;
using PanzerCampaigns;
using Xunit;

public class ToolbarTests : IDisposable
{
	private readonly TextWriter _console = Console.Out;
	private readonly StringWriter _printed = new StringWriter();
	private readonly MainLayout _layout;
	private readonly ForcesDraw _map;
	private readonly HexInfo _info;
	private readonly N67.Toolbar _toolbar;
	private long _time = 100000;

	public ToolbarTests()
	{
		Misc.SetSeed(1);
		_layout = Host.Start();
		_map = Host.Get<ForcesDraw>(_layout, "_draw");
		_info = Host.Get<HexInfo>(_layout, "_info");
		_toolbar = Host.Get<N67.Toolbar>(_layout, "_toolbar");
		Load(4);
		Console.SetOut(_printed);
	}

	public void Dispose()
	{
		Console.SetOut(_console);
		Host.Stop();
	}

	// --- helpers --------------------------------------------------------------------------------------------------

	/// <summary>Loads scenario idx as the load dialog does; cancelling its strategy dialog applies option 0.</summary>
	private void Load(int idx)
	{
		_layout.LoadFile(idx);
		CloseDialogs();
	}

	private static void CloseDialogs()
	{
		while (Dialog.Top != null)
			Dialog.Top.Cancel();
		Looper.Drain();
	}

	/// <summary>Button idx as the Toolbar raises it: a tap, or a long press when option.</summary>
	private void Press(int idx, bool option = false)
	{
		_layout.OnToolbar(idx, option);
		Looper.Drain();
	}

	private void Touch(View view, MotionEventActions action, long ms, float x, float y)
	{
		_time += ms;
		view.OnTouchEvent(new MotionEvent(_time, action, new[] { x }, new[] { y }));
		Looper.Drain();
	}

	private void Tap(View view, float x, float y)
	{
		Touch(view, MotionEventActions.Down, 1000, x, y);
		Touch(view, MotionEventActions.Up, 20, x, y);
	}

	/// <summary>A tap on hex (x, y): it becomes hot with all its units selected.</summary>
	private void TapMap(int x, int y)
	{
		HexCoor hex = new HexCoor(x, y);
		Tap(_map, _map.Xoffset(hex) * _map.Scale - _map.LeftEdge, _map.Yoffset(hex) * _map.Scale - _map.TopEdge);
	}

	private float ButtonX(int idx) => (27 * idx + 13) * _toolbar.Scale - _toolbar.LeftEdge;

	private string Printed()
	{
		string text = _printed.ToString().Trim();
		_printed.GetStringBuilder().Clear();
		return text;
	}

	/// <summary>The text of the toast that MainLayout.HexMessage places over a hex.</summary>
	private string HexToast() => Host.Get<string>(Host.Get<object>(_layout, "_hex_message"), "_text");

	private static List<Counter> Counters(int x, int y) => Host.Control.Counters(new HexCoor(x, y));

	private static List<string> Drawn(View view)
	{
		view.PostInvalidate();
		Looper.Drain();
		return view.LastTexts;
	}

	private string Status() => Drawn(Host.Get<View>(_layout, "_status"))[0];

	private static readonly string[] Objectives = { "10", "10", "30", "20" };

	// --- the wiring: real touches on the Toolbar view -----------------------------------------------------------

	[Fact]
	public void TapAndLongPressOnTheScrolledToolbarRunTheButtonUnderTheFinger()
	{
		Assert.Equal(1.5f, _toolbar.Scale);
		// Button 21 lies beyond the screen until the bar is dragged left.
		Touch(_toolbar, MotionEventActions.Down, 1000, 400, 20);
		for (int x = 380; x >= 0; x -= 20)
			Touch(_toolbar, MotionEventActions.Move, 50, x, 20);
		Touch(_toolbar, MotionEventActions.Up, 50, 0, 20);
		Assert.Equal(400, _toolbar.LeftEdge, 1);

		Tap(_toolbar, ButtonX(21), 20);
		Item company = Counters(4, 5)[0].Org();
		Assert.Equal(HighlightValue.XOrgHigh, _map.Highlight);
		Assert.Same(company, _map.Org);

		Touch(_toolbar, MotionEventActions.Down, 1000, ButtonX(21), 20);
		for (int i = 0; i < 300 && _map.Org == company; i++)
			Looper.RunFor(10);
		Assert.Same(company.Up, _map.Org);
		Touch(_toolbar, MotionEventActions.Up, 20, ButtonX(21), 20);
		Assert.Same(company.Up, _map.Org);
	}

	// --- the buttons ----------------------------------------------------------------------------------------------

	[Fact]
	public void FireModeButtonTurnsFireModeAndTheRangeOfTheSelectionOnAndOff()
	{
		TapMap(1, 4);
		Press(0);
		Assert.True(_map.FireMode);
		Assert.Equal(HighlightValue.XRangeHigh, _map.Highlight);
		Press(0);
		Assert.False(_map.FireMode);
		Assert.Equal(HighlightValue.XNoHigh, _map.Highlight);
	}

	[Fact]
	public void NewScenarioAndHelpButtonsOpenTheirDialogs()
	{
		Press(1);
		Assert.Equal("New Scenario Selection", Dialog.Top.Title);
		CloseDialogs();
		Press(23);
		Assert.Equal("Available Help", Dialog.Top.Title);
	}

	[Fact]
	public void ArrivalsButtonOpensTheArrivalsUntilPlacedAndThenNextTurnAsksToAdvance()
	{
		Press(11);
		Assert.Equal("Arrival Selection", Dialog.Top.Title);
		Assert.Equal(new[] { "Reserve Tank Company at (0, 3) near Khan Yunis Road" }, Dialog.Top.Items);
		Dialog.Top.Pick(0);
		Looper.Drain();
		Printed();
		Press(11);
		Assert.Null(Dialog.Top);
		Assert.Equal("[toast] No units have arrived this turn", Printed());
		Press(2);
		Assert.Equal("Next Turn", Dialog.Top.Title);
	}

	[Fact]
	public void AIButtonSpeedsTheAIUpAndItsLongPressStopsItAfterTheCurrentAction()
	{
		Press(3);
		Assert.False(_map.AIRunning);
		Press(11);
		Dialog.Top.Pick(0);
		Press(2);
		Dialog.Top.Ok();
		Looper.Drain();
		Assert.True(_map.AIRunning);

		Press(3);
		Assert.Equal(2L, Host.Get<long>(_layout, "_ai_speed"));
		Assert.True(_map.AIRunning);
		Press(3, true);
		for (int i = 0; i < 300 && _map.AIRunning; i++)
			Looper.RunFor(10);
		Assert.False(_map.AIRunning || _map.IsBlocked);
		Assert.Equal(1L, Host.Get<long>(_layout, "_ai_speed"));
		Assert.True(Host.Control.IsAI(SideValue.XNoSide));
		Printed();
		Press(4);
		Assert.Equal("[toast] This turn is under A/I control", Printed());

		Press(3);
		Assert.True(_map.AIRunning);
	}

	[Fact]
	public void TravelModeButtonPutsTheTankIntoTravelModeAndTheHighlightShowsIt()
	{
		TapMap(2, 5);
		Press(4);
		Counter tank = Counters(2, 5).Single();
		Assert.True(tank.HasFlag(Counter.XTravelMode));
		Assert.Contains("Movement 26T", Drawn(_info));
		Press(22);
		Assert.Equal(HighlightValue.XTravelHigh, _map.Highlight);
		Press(4);
		Assert.False(tank.HasFlag(Counter.XTravelMode));

		TapMap(7, 4);
		Printed();
		Press(4);
		Assert.Equal("[toast] Cannot change Travel Mode of units from other side", Printed());
		Assert.Equal("Cannot change Travel Mode of units from other side", HexToast());
	}

	[Fact]
	public void BuyBulletAndDigInButtonsToggleTheirFlagsAndADigInRefusalIsShownOverTheHex()
	{
		Counter infantry = Counters(4, 5).Single();
		Press(5);
		Assert.True(infantry.HasFlag(Counter.XBuyBullet));
		Assert.Contains("Movement [13]", Drawn(_info));
		Press(5);
		Assert.False(infantry.HasFlag(Counter.XBuyBullet));

		Press(6);
		Assert.True(infantry.HasFlag(Counter.XDiggingIn));
		Assert.Contains(" Digging-In ", Drawn(_info));
		Press(6);
		Assert.False(infantry.HasFlag(Counter.XDiggingIn));

		TapMap(2, 5);
		Press(4);
		Printed();
		Press(6);
		Assert.Equal("[toast] Units in Travel or Rail Mode cannot initiate Digging-In", Printed());
		Assert.Equal("Units in Travel or Rail Mode cannot initiate Digging-In", HexToast());
	}

	[Fact]
	public void ArtilleryAndAirButtonsListTheBatteriesWithTargetsAndTheAvailableSquadrons()
	{
		Press(7);
		Assert.Equal("Artillery Unit Selection", Dialog.Top.Title);
		Assert.Equal(new[] { "A Battery (155mm SP) at (1, 4)", "B Battery (175mm SP) at (1, 6)" }, Dialog.Top.Items);
		CloseDialogs();
		Press(7, true);
		Assert.Null(Dialog.Top);

		Press(8);
		Assert.Equal("Air Unit Selection", Dialog.Top.Title);
		Assert.Equal(new[] { "101st Squadron (12 x Mirage IIIC)", "110th Squadron (12 x Vautour IIA)" }, Dialog.Top.Items);
	}

	[Fact]
	public void ArtilleryAndAirButtonsRefuseWhenTheFirstBattleHasNone()
	{
		Load(0);
		Printed();
		Press(7);
		Press(8);
		Assert.Null(Dialog.Top);
		Assert.Equal("[toast] No artillery units with valid targets available\n[toast] No air units are currently available", Printed().Replace("\r", ""));
	}

	[Fact]
	public void CombineButtonMergesTheTwoCompaniesAndSplitsThemAgain()
	{
		TapMap(3, 4);
		Press(9);
		Counter merged = Counters(3, 4).Single();
		Assert.Equal(20, merged.Strength);
		Assert.Contains("20 Vehicles (100%)", Drawn(_info));
		Press(9);
		Assert.Equal(new[] { "A Company", "B Company" }, Counters(3, 4).Select(c => c.Unit.Name));
		Assert.Equal(new[] { 10, 10 }, Counters(3, 4).Select(c => c.Strength));

		TapMap(0, 5);
		Printed();
		Press(9);
		Assert.Equal("[toast] Units cannot be combined", Printed());
		Assert.Equal("Units cannot be combined", HexToast());
	}

	[Fact]
	public void DivisionCountersAndObjectivesButtonsToggleWhatTheMapDraws()
	{
		Assert.Equal(Objectives, Drawn(_map));
		Press(12);
		Assert.True(_map.IsDivision);
		Press(14);
		Assert.False(_map.IsObjective);
		Assert.Empty(Drawn(_map));
		Press(14);
		Assert.Equal(Objectives, Drawn(_map));
		Press(13);
		Assert.False(_map.IsDraw);
		Assert.Empty(Drawn(_map));
		Press(13);
		Press(12);
		Assert.True(_map.IsDraw);
		Assert.False(_map.IsDivision);
		Assert.Equal(Objectives, Drawn(_map));
	}

	[Fact]
	public void NextUnitButtonVisitsEachUnitThatCanMoveUntilAllAreConsidered()
	{
		Press(15);
		Assert.Equal(new HexCoor(0, 5), _map.Hot);
		Assert.Contains("(0, 5)", Status());
		Assert.Contains("Division HQ", Drawn(_info));
		List<string> visited = new List<string>();
		for (int i = 0; i < 40 && !_printed.ToString().Contains("[toast]"); i++)
		{
			visited.Add(_map.Hot.X + "," + _map.Hot.Y);
			Press(15);
		}
		Assert.Equal("[toast] All units have been considered", Printed());
		Assert.Equal("0,5 0,8 1,4 1,6 2,1 2,5 3,4 3,4 4,5 5,4 5,6 5,7 5,8 5,9 6,3", string.Join(" ", visited));
	}

	[Fact]
	public void HighlightButtonsSwitchTheirHighlightOnAndTheActiveOneOff()
	{
		(int button, HighlightValue value)[] buttons =
		{
			(16, HighlightValue.XFixedHigh), (17, HighlightValue.XSpottedHigh), (18, HighlightValue.XUsedHigh),
			(19, HighlightValue.XDisruptedHigh), (20, HighlightValue.XLowAmmoHigh), (22, HighlightValue.XTravelHigh),
		};
		foreach ((int button, HighlightValue value) in buttons)
		{
			Press(button);
			Assert.Equal(value, _map.Highlight);
		}
		Press(16);
		Press(16);
		Assert.Equal(HighlightValue.XNoHigh, _map.Highlight);
	}

	[Fact]
	public void OrganisationHighlightClimbsALevelPerLongPressAndSwitchesOffPastTheTop()
	{
		Item org = Counters(4, 5)[0].Org();
		Press(21);
		Assert.Same(org, _map.Org);
		for (org = org.Up; org != null; org = org.Up)
		{
			Press(21, true);
			Assert.Same(org, _map.Org);
			Assert.Equal(HighlightValue.XOrgHigh, _map.Highlight);
		}
		Press(21, true);
		Assert.Equal(HighlightValue.XNoHigh, _map.Highlight);
		Press(21);
		Press(21);
		Assert.Equal(HighlightValue.XNoHigh, _map.Highlight);
	}

	// --- the rules under the buttons (Control) ------------------------------------------------------------------

	private static readonly int[] First = { 0 }, Both = { 0, 1 };

	[Fact]
	public void TravelModeIsFreeForATankToEnterCostsAThirdToLeaveAndIsKeptWhenThePointsAreSpent()
	{
		Control c = Host.Control;
		HexCoor road = new HexCoor(2, 5);
		Counter tank = Counters(2, 5).Single();
		int cost = c.TravelModeCost(tank);
		Assert.Equal((26, 8), (c.Allowance(tank), cost));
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
		c.Options |= Units.XOptManualDF;
		c.NextPhase();
		c.NextPhase();
		Assert.Equal((SideValue.XAlliedSide, PhaseValue.XOffFirePhase), (c.Now.CurrentSide(), c.Now.CurrentPhase()));
		Assert.Equal("Unit can only change Travel Mode in Movement Phase", c.TravelModeX(new HexCoor(2, 5), First, 1));
		Assert.False(Counters(2, 5).Single().HasFlag(Counter.XTravelMode));
	}

	[Fact]
	public void DigInStartsOnlyForUnmovedUnitsOffMinesAndNotForHeadquartersButMayAlwaysStop()
	{
		Control c = Host.Control;
		HexCoor at = new HexCoor(4, 5);
		Counter infantry = Counters(4, 5).Single();
		Assert.Equal("", c.DiggingInX(at, First, 1));
		Assert.True(infantry.HasFlag(Counter.XDiggingIn) && infantry.HasFlag(Counter.XHasMoved));
		c.AddHexFlag(at, Units.XMine1Hex);
		Assert.Equal("", c.DiggingInX(at, First, 1));
		Assert.False(infantry.HasFlag(Counter.XDiggingIn));
		Assert.Equal("Cannot initiate Diggging-In in hex with mines or obstacles", c.DiggingInX(at, First, 1));
		Assert.Equal("Cannot initiate Diggging-In in hex with mines or obstacles", c.DiggingInX(new HexCoor(5, 4), First, 1));

		Assert.Equal("Head-Quarters cannot initiate Digging-In", c.DiggingInX(new HexCoor(0, 5), First, 1));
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
		c.NextPhase();
		c.NewPhase();
		Assert.False(c.HasHexFlag(at, Units.XImprovedHex));
		c.NextPhase();
		Assert.Contains("1 improved position(s)\n    B Engineer Company at (5, 6)", c.NewPhase());
		Assert.True(c.HasHexFlag(at, Units.XImprovedHex));
		Assert.False(Counters(5, 6).Single().HasFlag(Counter.XDiggingIn));
	}

	[Fact]
	public void BoughtBulletsKeepTheirFiringPointsFromEveryMoveAndNeedThosePointsLeft()
	{
		Control c = Host.Control, plain = Host.NewControl("MDC_67_Tal_Div_ALT.scn", out _);
		HexCoor from = new HexCoor(4, 5), to = new HexCoor(3, 5);
		Assert.Equal("", plain.MoveX(from, to, First, 1));
		int cost = plain.Counters(to).Single().Movement;
		Counter infantry = Counters(4, 5).Single();
		int allowance = c.Allowance(infantry), reserve = c.BulletCost(infantry);
		Assert.Equal("", c.BuyBulletX(from, First, 1));
		Assert.True(infantry.HasFlag(Counter.XBuyBullet));
		infantry.Movement = allowance - reserve - cost + 1;
		Assert.Equal("X", c.MoveX(from, to, First, 1));
		infantry.Movement--;
		Assert.Equal("", c.MoveX(from, to, First, 1));
		Assert.Equal(allowance - reserve, infantry.Movement);

		Assert.Equal("", c.BuyBulletX(to, First, 1));
		Assert.False(infantry.HasFlag(Counter.XBuyBullet));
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
		Counter a = Counters(3, 4)[0], b = Counters(3, 4)[1];
		b.Movement = 5;
		b.Fatigue = 10;
		Assert.Equal("", c.TravelModeX(at, First, 1));
		Assert.Equal("", c.CombineX(at, Both, 2, false));
		Counter merged = Counters(3, 4).Single();
		Assert.Same(a, merged);
		Assert.Equal((20, 5, 10), (merged.Strength, merged.Movement, merged.Fatigue));
		Assert.True(merged.HasFlag(Counter.XIsCombined));
		Assert.False(merged.HasFlag(Counter.XTravelMode));
		Assert.Equal(new[] { b.Unit }, merged.SubUnits);

		Assert.Equal("", c.CombineX(at, First, 1, false));
		Assert.Equal(new[] { a.Unit, b.Unit }, Counters(3, 4).Select(k => k.Unit));
		Assert.Equal(new[] { 10, 10 }, Counters(3, 4).Select(k => k.Strength));
		Assert.Equal(new[] { 5, 5 }, Counters(3, 4).Select(k => k.Movement));
		Assert.False(Counters(3, 4).Any(k => k.HasFlag(Counter.XIsCombined)));
	}

	[Fact]
	public void CombineRefusesUnitsOfAnotherFormationTheOtherSideAndAnEmptySelection()
	{
		Control c = Host.Control;
		HexCoor at = new HexCoor(3, 4);
		Assert.Equal("", c.MoveX(new HexCoor(2, 5), new HexCoor(3, 5), First, 1));
		Assert.Equal("", c.MoveX(new HexCoor(3, 5), at, First, 1));
		int tank = Counters(3, 4).FindIndex(k => k.Unit.Name == "C Company");
		int[] mixed = { Math.Min(tank, 1), Math.Max(tank, 1) };
		Assert.Equal("Units cannot be combined", c.CombineX(at, mixed, 2, false));
		Assert.Equal(3, Counters(3, 4).Count);
		Assert.Equal("Cannot Combine/Breakdown units from other side", c.CombineX(new HexCoor(7, 4), First, 1, false));
		Assert.Equal("No units have been selected to Combine/Breakdown", c.CombineX(at, First, 0, false));
	}
}
