// The AI side's turn on MainLayout's timer, and the AI rules it rests on: phase order, target choice, paths.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.OS;
using PanzerCampaigns;
using Xunit;

public class AITests : IDisposable
{
	/// <summary>
	/// xUnit makes a new instance for each test and disposes it afterwards, so the host is stopped
	/// after every test, whichever way the test started it.
	/// </summary>
	public void Dispose() { Host.Stop(); }

	/// <summary>
	/// The empty avoid list for AssertPath, for paths that need only adjacency and dry ground.
	/// </summary>
	private static readonly HexCoor[] NoHexes = new HexCoor[0];

	/// <summary>
	/// Walks the map column by column and yields the hexes that hold counters and are topped by the
	/// given side; being lazy, it reads the game again on each enumeration.
	/// </summary>
	private static IEnumerable<HexCoor> Hexes(Control control, SideValue side)
	{
		for (int x = 0; x < control.Width; x++)
			for (int y = 0; y < control.Height; y++)
			{
				HexCoor hex = new HexCoor(x, y);
				if (control.Counters(hex).Count != 0 && control.TopSide(hex) == side)
					yield return hex;
			}
	}

	/// <summary>Egypt's counters that moved or fired this turn.</summary>
	private static int Acted(Control control)
	{
		// Every counter in an Egypt-topped hex counts once, even with both flags set.
		return Hexes(control, SideValue.XAxisSide).Sum(hex => control.Counters(hex).Count(c => c.HasFlag(Counter.XHasMoved) || c.HasFlag(Counter.XHasFired)));
	}

	/// <summary>A new game of the scenario with Egypt, the AI side, to move.</summary>
	private static Control AITurn(string scenario)
	{
		Host.Start();
		Host.CloseDialogs();
		Control control = Host.NewControl(scenario, out _);
		// NextPhase must report a move to the next phase, and after NewPhase the AI must be in
		// control, or the helper fails before the test's own checks.
		Assert.True(control.NextPhase());
		control.NewPhase();
		Assert.True(control.IsAI());
		return control;
	}

	[Fact]
	public void AfterTheHumansNextTheAIActsPhaseByPhaseAndHandsTheTurnBackWithTheReport()
	{
		Host.Start();
		Host.CloseDialogs();
		Control control = Host.Control;
		ForcesDraw map = Host.Map;
		Host.Layout.OnConfirmNext();
		Dialog.Top.Ok();
		Assert.Equal("08:00 5/6/1967 Arab Turn 1 of 6", control.Now.Formatted(false));
		Assert.True(map.IsBlocked);
		// At speed 16 a tick is 2000/16 = 125 ms (the 1024 cap gives 2000/1024 ms), which keeps
		// the 20 s loop below well ahead of the AI's turn.
		while (Host.Get<long>(Host.Layout, "_ai_speed") < 16)
			Host.Layout.OnToolbar(3, false);    // toolbar 3 tapped: faster

		// The AI phases come in their fixed order, one action per tick, with Egypt's units acting.
		AIPhase[] order = { AIPhase.XAIIndirectFire, AIPhase.XAIMovePhase, AIPhase.XAIAirPhase, AIPhase.XAIPrepFire,
			AIPhase.XAIAssaultPhase, AIPhase.XAIMechMove, AIPhase.XAIFinalFire };
		List<AIPhase> seen = new List<AIPhase>();
		int acted = 0;
		// Polls in 10 ms slices of real time and stops at the first dialog, the command report
		// that ends the AI turn.
		for (int ms = 0; ms < 20000 && Dialog.Top == null; ms += 10)
		{
			Looper.RunFor(10);
			AIPhase phase = Host.Get<AIPhase>(Host.Layout, "_ai_phase");
			// A phase is recorded only when it differs from the last one seen, so seen lists the
			// phase changes.
			if (control.IsAI() && (seen.Count == 0 || seen[seen.Count - 1] != phase))
				seen.Add(phase);
			// The highest count is kept, since the counters' flags are read only while the AI is
			// still to move.
			if (control.IsAI())
				acted = Math.Max(acted, Acted(control));
		}
		Assert.True(acted > 0);
		// Sorting seen by each phase's place in order must give it back unchanged, so no phase
		// came back after a later one; for example [Move, IndirectFire] would sort to
		// [IndirectFire, Move] and fail.
		Assert.Equal(seen.OrderBy(p => Array.IndexOf(order, p)), seen);
		Assert.Contains(AIPhase.XAIFinalFire, seen);
		// Once the turn is handed back, the AI's phase is at the first of the order again.
		Assert.Equal(AIPhase.XAIIndirectFire, Host.Get<AIPhase>(Host.Layout, "_ai_phase"));

		// With ?. a missing dialog fails the comparison with null rather than throwing.
		Assert.Equal("Israel Command Report", Dialog.Top?.Title);
		Assert.Equal("10:00 5/6/1967 Israel Turn 2 of 6", control.Now.Formatted(false));
		Assert.False(map.IsBlocked || map.AIRunning);
	}

	[Fact]
	public void FastForwardPressedOverAndOverStopsAtTheShortestTick()
	{
		Host.Start();
		Host.CloseDialogs();
		Host.Layout.OnConfirmNext();
		Dialog.Top.Ok();
		for (int press = 0; press < 12; press++)
			Host.Layout.OnToolbar(3, false);    // faster: the tick halves down to 2000/1024 ms
		Assert.True(Host.Map.AIRunning);
		Assert.Equal(1024, Host.Get<long>(Host.Layout, "_ai_speed"));
	}

	[Fact]
	public void TheAIWaitsWhileTheBriefingIsOpenAndWhileReactionFireResolves()
	{
		Host.Start();
		Host.CloseDialogs();
		Host.Load(4);
		Control control = Host.Control;
		Host.Layout.OnConfirmNext();
		Assert.Equal("Arrival Selection", Dialog.Top.Title);
		Dialog.Top.Pick(0);
		// After an arrival is picked, a second confirm reaches the dialog that hands the turn to
		// the AI.
		Host.Layout.OnConfirmNext();
		Dialog.Top.Ok();
		while (Host.Get<long>(Host.Layout, "_ai_speed") < 16)
			Host.Layout.OnToolbar(3, false);

		Host.Layout.OnHelp();
		Dialog.Top.Pick(1);
		Assert.Equal("Scenario Briefing", Dialog.Top.Title);
		// At 125 ms a tick, 1000 ms would be eight ticks; the phase still at its start and no
		// Egyptian counter acted show that the open briefing held the AI.
		Looper.RunFor(1000);               // eight ticks
		Assert.Equal(AIPhase.XAIIndirectFire, Host.Get<AIPhase>(Host.Layout, "_ai_phase"));
		Assert.Equal(0, Acted(control));
		Host.CloseDialogs();

		// Reaction fire (at the AI's firing or moving units, or at its aircraft) stops the ticks until it is resolved.
		int reactions = 0;
		// Up to four AI turns are tried, stopping at the first one with reaction fire.
		for (int turn = 0; turn < 4 && reactions == 0; turn++)
		{
			if (turn > 0)
			{
				Host.CloseDialogs();
				Host.Layout.OnConfirmNext();
				// Every arrival selection must be answered before the hand-over dialog appears.
				while (Dialog.Top?.Title == "Arrival Selection")
				{
					Dialog.Top.Pick(0);
					Host.Layout.OnConfirmNext();
				}
				Dialog.Top.Ok();
			}
			string held = null;
			for (int ms = 0; ms < 30000 && control.IsAI(); ms += 5)
			{
				Looper.RunFor(5);
				// The AI's phase and its _ai_ok flag together; while _is_tripped stays set this
				// must not change.
				string state = Host.Get<AIPhase>(Host.Layout, "_ai_phase") + " " + Host.Get<bool>(Host.Layout, "_ai_ok");
				if (!Host.Get<bool>(Host.Layout, "_is_tripped"))
					held = null;
				else if (held == null)
				{
					held = state;
					reactions++;
				}
				else
					Assert.Equal(held, state);
			}
			Assert.False(control.IsAI());
			Assert.Equal("Israel Command Report", Dialog.Top?.Title);
		}
		Assert.True(reactions > 0);
	}

	[Fact]
	public void AIFireAndAirStrikesAimAtEnemyHexesInReach()
	{
		Control control = AITurn("MDC_67_Tal_Div_ALT.scn");
		int shots = 0;
		foreach (AIFireMode mode in new[] { AIFireMode.XIndirectFireMode, AIFireMode.XPrepFireMode, AIFireMode.XFinalFireMode })
		{
			HexCoor from, to;
			int firing;
			// Each mode is fired until FireAI finds nothing; a shot with an invalid target hex
			// skips the target checks.
			while (control.FireAI(out from, out to, out firing, out _, mode))
			{
				Assert.Equal(SideValue.XAxisSide, control.TopSide(from));
				if (to.IsValid())
				{
					Assert.Equal(SideValue.XAlliedSide, control.TopSide(to));
					Assert.InRange(HexCoor.Range(from, to), 1, control.Counters(from)[firing].Unit.MaxRange());
				}
				// Resolving the shot lets the next FireAI call move on; the shot limit of 100
				// stops a loop that never ends.
				control.FireOK(out _, out _, out _, out _);
				Assert.True(++shots < 100);
			}
		}
		Assert.True(shots > 0);

		// Egypt's aircraft are sent at hexes Israel holds.
		int missions = 0;
		HexCoor hex;
		int air;
		// Twenty tries; each success is resolved with AirOK before the next try.
		for (int i = 0; i < 20; i++)
			if (control.AirAI(out hex, out air))
			{
				Assert.Equal(SideValue.XAxisSide, control.AirSupport[air].Side());
				Assert.Equal(SideValue.XAlliedSide, control.TopSide(hex));
				control.AirOK(out _, out _);
				missions++;
			}
		Assert.True(missions > 0);
	}

	[Fact]
	public void TheAIsAirPhaseConsidersEverySquadronOfItsSide()
	{
		Control control = AITurn("MDC_67_Tal_Div_ALT.scn");
		List<Counter> air = control.AirSupport;
		// The first odd index holding an Axis squadron; First throws if there is none.
		int odd = Enumerable.Range(0, air.Count).First(i => i % 2 == 1 && air[i].Side() == SideValue.XAxisSide);
		foreach (Counter other in air.Where((c, i) => i != odd && c.Side() == SideValue.XAxisSide))
			other.AddFlag(Counter.XUnavailable);

		// With the others out, the AI flies the squadron at the odd index of the list.
		int flown = -1;
		// Up to 40 tries for the AI to pick the only squadron left available.
		for (int i = 0; i < 40 && flown == -1; i++)
			if (control.AirAI(out _, out int picked))
				flown = picked;
		Assert.Equal(odd, flown);
	}

	[Fact]
	public void PathsStepFromHexToNeighbourRoundWaterAndMinesToTheGoal()
	{
		Control control = AITurn("MDC_Started.scn");
		HexCoor from = new HexCoor(3, 8), to = new HexCoor(6, 8);
		UnitItem tank = control.Counters(new HexCoor(7, 4))[0].Unit;
		Assert.Equal(TypeValue.XArmorType, tank.Type);
		// The water at (4,8) lies on the straight line from (3,8) to (6,8), so a path has to bend
		// round it.
		Assert.Equal(Terrain.XWaterHex, control.Ground(new HexCoor(4, 8)));

		List<HexCoor> path = new List<HexCoor>();
		Assert.Equal(0, control.SlowPath(from, to, tank, path));
		AssertPath(control, path, from, to, NoHexes);

		// With nothing selected a foot unit stands in. The hex it would take is mined: under the AI's
		// fog an unseen mine is not known, one in sight is avoided.
		Assert.Equal(0, control.FastPath(from, to, new int[1], 0, path));
		// The first step after the start, the hex the mine is put in.
		HexCoor mined = path[1];
		control.AddHexFlag(mined, Units.XMine1Hex);
		Assert.Equal(0, control.FastPath(from, to, new int[1], 0, path));
		Assert.Equal(mined, path[1]);
		control.SpotSet(mined, SideValue.XAlliedSide, SpottedValue.SpottedYes);
		Assert.Equal(0, control.FastPath(from, to, new int[1], 0, path));
		AssertPath(control, path, from, to, new[] { mined });

		// The AI's own moves report the same kind of path, ending where the moved units now stand.
		int moves = 0;
		// A buffer for the indexes of the moved counters; MoveAI gives how many are used in count.
		int[] position = new int[128];
		int count;
		DirectionValue dir;
		Reinforce reinf = null;
		// Each move gets a fresh list, and each path is checked from its own first hex; the limit
		// of 50 stops a loop that never ends.
		while (control.MoveAI(path = new List<HexCoor>(), position, out count, out dir, ref reinf))
		{
			HexCoor end = path[path.Count - 1];
			AssertPath(control, path, path[0], end, NoHexes);
			Assert.All(position.Take(count), idx => Assert.Equal(SideValue.XAxisSide, control.Counters(end)[idx].Side()));
			Assert.True(++moves < 50);
		}
		Assert.True(moves > 0);
	}

	/// <summary>
	/// Checks the ends and that each step is adjacent to the one before, dry, and not in avoid; the
	/// starting hex itself is not checked.
	/// </summary>
	private static void AssertPath(Control control, List<HexCoor> path, HexCoor from, HexCoor to, HexCoor[] avoid)
	{
		Assert.Equal(from, path[0]);
		Assert.Equal(to, path[path.Count - 1]);
		for (int i = 1; i < path.Count; i++)
		{
			Assert.Equal(1, HexCoor.Range(path[i - 1], path[i]));
			Assert.NotEqual(Terrain.XWaterHex, control.Ground(path[i]));
			Assert.DoesNotContain(path[i], avoid);
		}
	}
}
