// Artillery and air missions, air interdiction of a move, the wired bridge, arrivals, scheduled units, deception and
// alternate fire on the second scenario, Tal's Division, through MainLayout as the toolbar, the menu, the map and the
// dialogs call it; then the rules of Control they rest on: air strikes, placement, arrival dates, air availability
// and the deception range.
using System;
using System.IO;
using System.Linq;
using Android.App;
using Android.OS;
using Xunit;

/// <summary>
/// Each test starts from the same state: seed 1, a fresh activity with a new data folder, scenario
/// 4 loaded with its strategy dialog cancelled, and console output captured. Printed then returns
/// only what the test caused. Dispose puts the console back and stops the activity.
/// </summary>
public class MissionTests : IDisposable
{
	/// <summary>
	/// The model-level tests open this scenario file directly through the game's asset reader,
	/// apart from the game the activity has loaded.
	/// </summary>
	private const string Tal = "MDC_67_Tal_Div_ALT.scn";

	public MissionTests()
	{
		// Seeding before Start makes the rolls made while starting and loading repeat from run to
		// run.
		Misc.SetSeed(1);
		Host.Start();
		// Index 4 is the scenario the hexes below belong to, such as the battery at (1,4) and the
		// Egyptian stack at (7,4).
		Host.Load(4);
		// Capture comes last, so the sounds and toasts of loading are not in the first Printed.
		Host.Capture();
	}

	public void Dispose() { Host.Stop(); }

	// --- helpers --------------------------------------------------------------------------------------------------

	/// <summary>Picks item of the dialog on top; what was printed before is dropped.</summary>
	private void Pick(int item)
	{
		// Because the output is cleared first, the next Printed holds only what this pick and the
		// drained looper produced.
		Host.Printed();
		Dialog.Top.Pick(item);
		Looper.Drain();
	}

	/// <summary>Lets the delayed fire, trip and AA resolutions run until the map takes input again.</summary>
	private void Settle()
	{
		// This polls in 100 ms steps of real time, for at most 300 steps (30 s). If the map stays
		// blocked, the assertion fails the test instead of letting it hang.
		for (int i = 0; i < 300 && Host.Map.IsBlocked; i++)
			Looper.RunFor(100);
		Assert.False(Host.Map.IsBlocked);
	}

	/// <summary>
	/// These read the live arrays out of the model's private data, so writing an element changes
	/// the game's value. Index 1 is Egypt's, as the interdiction test notes.
	/// </summary>
	private static int[] Interception => Host.Get<int[]>(Host.Get<object>(Host.Control, "_pdata"), "_air_interception");
	private static int[] SAM => Host.Get<int[]>(Host.Get<object>(Host.Control, "_pdata"), "_sam_interception");
	private static int[] Interdiction => Host.Get<int[]>(Host.Get<object>(Host.Control, "_pdata"), "_air_interdiction");

	/// <summary>Tal's Division as a new model, its scenario text changed by edit (the map, OOB and PDT as shipped).</summary>
	private static Control NewTal(Func<string, string> edit)
	{
		// Passing the layout's reader lets New open the scenario's other files by name; only the
		// scenario stream is edited.
		Control control = new Control(Host.Layout.AssetsFileRead);
		string text = edit(Host.Layout.AssetsFileRead(Tal).ReadToEnd());
		// Side 0 is manual and side 1 automatic, and only side 1 has the second flag set. A false
		// return fails here, so an edit that breaks the text shows at once.
		Assert.True(control.New(new StringReader(text), new[] { AIControl.XAIManual, AIControl.XAIAuto }, new[] { false, true }, out _, 0x807800));
		return control;
	}

	// --- the jobs -------------------------------------------------------------------------------------------------

	[Fact]
	public void ArtilleryPickMakesTheBatteryHotInFireModeWithItsRangeAndATapOnATargetFires()
	{
		// Toolbar button 7 opens the artillery list; item 0 makes the battery at (1,4) hot.
		Host.Press(7);
		Pick(0);
		Counter battery = Host.Counters(1, 4).Single();
		Assert.Equal(new HexCoor(1, 4), Host.Map.Hot);
		Assert.Contains("(1, 4)", Host.Status());
		Assert.True(Host.Map.FireMode);
		Assert.Equal(HighlightValue.XRangeHigh, Host.Map.Highlight);
		Assert.Same(battery, Host.Get<Counter>(Host.Map, "_counter"));
		// Movement stays 0 while the battery only waits in fire mode; after it fires, the last
		// assertion expects a nonzero value.
		Assert.Equal(0, battery.Movement);

		// The tap fires at once: the weapon sound is printed first, and the map stays blocked
		// until Settle lets the delayed resolution run.
		Host.TapMap(7, 4);
		Assert.StartsWith("[sound] _3Weapon", Host.Printed());
		Assert.True(Host.Map.IsBlocked);
		Settle();
		Assert.NotEqual("", Host.MapMessage);
		Assert.True(battery.HasFlag(Counter.XHasFired));
		Assert.NotEqual(0, battery.Movement);
	}

	[Fact]
	public void AirStrikeOnTheHotEnemyHexBombsItUsesTheSortieAndTheEnemyAAFiresBack()
	{
		// With both interception chances for side 1 at zero, nothing turns the strike back.
		Interception[1] = SAM[1] = 0;
		// Every counter but the AA battery next to the target counts as having fired at aircraft already.
		for (int x = 0; x < 12; x++)
			for (int y = 0; y < 10; y++)
				Host.Counters(x, y).FindAll(c => c.Unit.Name != "AA Battery").ForEach(c => c.AddScratch(8u));
		// Making (7,4) hot gives the air strike list its target hex.
		Host.TapMap(7, 4);
		Host.Press(8);
		// The squadron is read before the pick, so its sortie can be checked once the strike is
		// made.
		Counter mirage = Host.Control.AirSupport[0];
		Pick(0);
		// The pattern accepts any single digit at the end of the weapon sound's name.
		Assert.Matches(@"^\[sound\] JetFighter\n\[sound\] Bomb\n\[sound\] _9Weapon\d$", Host.Printed());
		Assert.NotEqual("", Host.MapMessage);
		Assert.False(Host.Control.CanAirMission(mirage));
		// TripFrom is (8,4), the AA battery's hex, the source of the return fire that Settle lets
		// resolve.
		Assert.Equal(new HexCoor(8, 4), Host.Control.TripFrom);
		Assert.True(Host.Map.IsBlocked);
		Settle();
		Assert.StartsWith("[toast] ", Host.Printed());
		Assert.False(Host.Counters(8, 4).Single().HasScratch(8u));

		Host.Press(8);
		Assert.Equal(new[] { "110th Squadron (12 x Vautour IIA)", "119th Squadron (4 x Mirage IIIR) RECON NIGHT", "69th Squadron (4 x B-17) CARPET SINGLE USE" }, Dialog.Top.Items);
	}

	[Fact]
	public void EnemyAirInterdictionBombsAUnitMovingInTravelModeAndStopsItsWalk()
	{
		Interdiction[1] = 100000;   // Egypt's, so high that every hex the tanks enter is hit
		Host.TapMap(2, 5);
		Host.Press(4);              // the tank company into travel mode
		Host.Printed();
		// The long press begins at (2,5) and the finger moves through (3,5) toward (4,5). The bomb
		// on entering (3,5) ends the walk there, so (3,5) is hot and C Company never reaches
		// (4,5).
		Host.Drag(false, (2, 5), (3, 5), (4, 5));
		Assert.Contains("[sound] Bomb", Host.Printed());
		Assert.Equal(new HexCoor(3, 5), Host.Map.Hot);
		Assert.DoesNotContain(Host.Counters(4, 5), c => c.Unit.Name == "C Company");
		Assert.NotEqual("", Host.MapMessage);
		// Settle also asserts that the map takes input again once the bombing's delayed work has
		// run.
		Settle();
	}

	[Fact]
	public void EnteringTheWiredBridgeHexMayBlowTheBridgeAndTheWireIsGoneEitherWay()
	{
		HexCoor bridge = new HexCoor(6, 6);
		// Interdiction for side 1 is off, so no bomb interferes with this move.
		Interdiction[1] = 0;
		Assert.False(Host.Control.WiredBridge(bridge).IsEmpty());
		Host.TapMap(5, 6);
		Host.Press(4);              // the engineers into travel mode
		Host.Drag(false, (5, 6), (6, 6));
		string toast = Host.HexToast();
		// Either outcome passes; the test asserts only that the toast, the removed wire and the
		// bridge damage agree.
		Assert.Contains(toast, new[] { "Demolition Triggered", "Demolition not Triggered" });
		Assert.True(Host.Control.WiredBridge(bridge).IsEmpty());
		Assert.Equal(toast == "Demolition Triggered", !Host.Control.BridgeDamage(bridge).IsEmpty());
		Settle();
	}

	[Fact]
	public void ArrivalPickPlacesTheGroupOnItsEntryHexAsMovedAndShowsIt()
	{
		// Toolbar button 11 opens the arrivals list, whose first group enters at (0,3).
		Host.Press(11);
		Pick(0);
		Counter tank = Host.Counters(0, 3).Single();
		Assert.Equal("Reserve Tank Company", tank.Unit.Name);
		Assert.True(tank.HasFlag(Counter.XHasMoved));
		Assert.Empty(Host.Control.Reinforcements(SideValue.XAlliedSide));
		Assert.StartsWith("[sound] _9Movement", Host.Printed());
		Assert.Contains("(0, 3)", Host.Status());
		// Drawn forces a redraw of the info panel, so its texts belong to the new hot hex.
		Assert.Contains("Reserve Tank Company", Host.Drawn(Host.Info));
	}

	[Fact]
	public void ScheduledUnitsListsDateUnitAndPlaceMarksTheDueOnesAndScrollsToThePick()
	{
		// Menu item 5 is Scheduled Units. The 12:00 entry is listed before the 10:00 one, so the
		// list is not in time order.
		Host.Select(5);
		Assert.Equal("Scheduled Units", Dialog.Top.Title);
		Assert.Equal(new[] { "12:00 5 June 1967 Paratroop Company at (0, 5) near Khan Yunis Road", "10:00 5 June 1967 AMX-13 Recon Company at (0, 1) near Khan Yunis Road" }, Dialog.Top.Items);
		Pick(1);
		Assert.Equal(new HexCoor(0, 1), Host.Map.Hot);
		Assert.Contains("(0, 1)", Host.Status());

		// After two phase steps the 10:00 entry is due and gains the "* " mark, while the 12:00
		// one does not.
		Host.Control.NextPhase();
		Host.Control.NextPhase();
		Host.Select(5);
		Assert.Equal("* 10:00 5 June 1967 AMX-13 Recon Company at (0, 1) near Khan Yunis Road", Dialog.Top.Items[1]);
		Assert.DoesNotContain("*", Dialog.Top.Items[0]);
	}

	[Fact]
	public void DeceptionPickDeploysTheDecoyAtTheHotHexAndADeployedOneMayNotMoveNow()
	{
		// (1,7) is made hot before the menu opens, and that hex is where the picked decoy is
		// deployed.
		Host.TapMap(1, 7);
		Host.Select(6);
		Assert.Equal("Deception Unit Selection", Dialog.Top.Title);
		Assert.Equal(new[] { "[Available] Decoy Company A, Deception Group at (0, 8)", "[Deployed] Decoy Company B, Deception Group at (3, 7)" }, Dialog.Top.Items);
		Pick(0);
		Assert.Equal("Decoy Company A", Host.Control.Deception(new HexCoor(1, 7)).Single().Unit.Name);
		Assert.DoesNotContain(Host.Counters(0, 8), c => c.Unit.Name == "Decoy Company A");

		// Once A is placed this turn, its label reads Deployed Now. Picking B, deployed earlier,
		// is refused with a toast, and B stays at (3,7).
		Host.Select(6);
		Assert.Equal("[Deployed Now] Decoy Company A, Deception Group at (1, 7)", Dialog.Top.Items[0]);
		Pick(1);
		Assert.Equal("[toast] Deception Unit redeployment is not possible at this time", Host.Printed());
		Assert.Single(Host.Control.Deception(new HexCoor(3, 7)));
	}

	[Fact]
	public void ScheduledUnitsAndDeceptionSaySoWhenTheFirstBattleHasNone()
	{
		// Scenario 0 has neither scheduled units nor decoys, so both menu items show a toast and
		// open no dialog.
		Host.Load(0);
		Host.Printed();
		Host.Select(5);
		Host.Select(6);
		Assert.Null(Dialog.Top);
		Assert.Equal("[toast] There are no reinforcements for this side in this scenario\n[toast] No Deception Units exist in this scenario", Host.Printed());
	}

	[Fact]
	public void AlternateFireMarksTheModesTheBatteryCannotFireAndFiresThePickedMode()
	{
		// After menu item 12, the tap on the target opens a choice of fire modes instead of firing
		// at once.
		Host.Select(12);
		Host.TapMap(1, 4);
		Host.Press(0);
		Host.TapMap(3, 6);
		Assert.Equal("Alternate Fire Selection", Dialog.Top.Title);
		// An X marks each mode this battery cannot fire; only Artillery Mines has none.
		Assert.Equal(new[] { "X Normal Fire", "X Persistent Chemicals", "X Non-Persistent Chemicals", "X Tactical Nukes", "Artillery Mines" }, Dialog.Top.Items);
		Host.Printed();
		Pick(0);
		// Normal fire on the empty hex (3,6) is refused. The mines item then lays a minefield
		// there, and MineLimit reads 1 afterwards.
		Assert.Equal("[toast] Cannot fire on empty hex", Host.Printed());

		Host.TapMap(3, 6);
		Pick(4);
		Settle();
		Assert.True(Host.Control.HasHexFlag(new HexCoor(3, 6), Units.XMine1Hex));
		Assert.Equal(1, Host.Control.MineLimit(SideValue.XAlliedSide));
	}

	// --- the rules under the jobs ---------------------------------------------------------------------------------

	[Fact]
	public void AAFireTiresTheAircraftByOneFatigueRollOfItsResultAsOtherFireDoes()
	{
		// This calls AAFire directly, without the UI, and compares the aircraft's fatigue with
		// FatigueLoss worked out beforehand.
		Counter mirage = Host.Control.AirSupport[0];
		HexCoor from = new HexCoor(8, 4), to = new HexCoor(7, 4);
		int position = Host.Counters(8, 4).FindIndex(c => c.Unit.Name == "AA Battery");
		Counter aa = Host.Counters(8, 4)[position];
		aa.Strength = 40;            // fire enough for a result of a few points
		Misc.randd = new Luck(0.5);  // every roll the same, so the result and its fatigue roll are known first
		// The result and its fatigue are computed first with the same fixed roll; the test expects
		// AAFire to reach the same fatigue.
		int result = Host.Control.FireResults(Host.Control.AAFireValue(aa, from, mirage, to), Host.Control.UnitModify(aa), mirage.Side());
		int fatigue = Host.Control.FatigueLoss(mirage, result);
		Host.Control.AAFire(from, to, position, mirage);
		// A seeded random source replaces the fixed dice before the assertions run.
		Misc.SetSeed(1);
		Assert.NotEqual(0, fatigue);
		Assert.Equal(fatigue, mirage.Fatigue);
	}

	[Fact]
	public void AirStrikeIsRefusedOnAnEmptyHexAndOnOwnUnitsWithoutUsingTheSortie()
	{
		Counter mirage = Host.Control.AirSupport[0];
		// (3,6) is empty and (4,5) holds own units. Both refusals come before any sortie is used,
		// so the squadron can still fly and the map is never blocked.
		Host.TapMap(3, 6);
		Host.Press(8);
		Pick(0);
		Assert.Equal("[toast] Air strike target hex is empty or unknown", Host.Printed());
		Host.TapMap(4, 5);
		Host.Press(8);
		Pick(0);
		Assert.Equal("[toast] Cannot call air strike on own units", Host.Printed());
		Assert.True(Host.Control.CanAirMission(mirage));
		Assert.False(Host.Map.IsBlocked);
	}

	[Fact]
	public void InterceptedAirMissionsUseTheSortieButLeaveTheTargetAlone()
	{
		// The summed strength of the target stack is the baseline that shows the intercepted
		// strikes did no damage.
		int strength = Host.Counters(7, 4).Sum(c => c.Strength);
		Host.TapMap(7, 4);
		// With air interception at 100 the first strike is turned back. The second strike clears
		// that chance and sets SAM to 100, so it is stopped by SAM instead.
		Interception[1] = 100;
		Host.Press(8);
		Pick(0);
		Assert.Equal("[sound] JetFighter\n[sound] Interception\n[toast] Air mission intercepted by enemy air units", Host.Printed());
		Interception[1] = 0;
		SAM[1] = 100;
		Host.Press(8);
		Pick(0);
		Assert.Equal("[sound] JetBomber\n[sound] SAM\n[toast] Air mission intercepted by enemy SAM units", Host.Printed());
		Assert.Equal(strength, Host.Counters(7, 4).Sum(c => c.Strength));
		Assert.DoesNotContain(Host.Control.AirSupport.Take(2), Host.Control.CanAirMission);
		Assert.False(Host.Map.IsBlocked);
	}

	[Fact]
	public void ArrivalsAreRefusedOnAnEnemyHexAndSetOffTheMinesOfAMinefield()
	{
		// Moving the only group's entry hex onto the Egyptian stack at (7,4) makes placement fail.
		// The unit stays in the group, and the hex is still shown.
		Reinforce group = Host.Control.Reinforcements(SideValue.XAlliedSide).Single();
		group.Location = new HexCoor(7, 4);
		Host.Press(11);
		Pick(0);
		Assert.Equal("[toast] Cannot place unit with enemy units", Host.Printed());
		Assert.Single(group.UnitList);
		Assert.Contains("(7, 4)", Host.Status());

		// (5,4) is a minefield. Entering it sets off the mines, and the arrival's Movement ends up
		// nonzero.
		group.Location = new HexCoor(5, 4);
		Host.Press(11);
		Pick(0);
		Assert.Contains("[sound] Mine", Host.Printed());
		Assert.NotEqual(0, Host.Counters(5, 4).Single(c => c.Unit.Name == "Reserve Tank Company").Movement);
		Settle();
	}

	[Fact]
	public void AnArrivalThatTheMinesWipeOutIsTakenOffTheMinefield()
	{
		Reinforce group = Host.Control.Reinforcements(SideValue.XAlliedSide).Single();
		group.Location = new HexCoor(5, 4);
		// With strength 1 and the lowest rolls, the mine hit destroys the only unit, so no counter
		// of it is left on the hex.
		group.UnitList.Single().Strength = 1;
		Host.Press(11);
		Misc.randd = new Luck(0);  // every roll at its lowest: the mines hit
		Pick(0);
		Misc.SetSeed(1);
		Assert.Contains("[sound] Mine", Host.Printed());
		Assert.DoesNotContain(Host.Counters(5, 4), c => c.Unit.Name == "Reserve Tank Company");
		Settle();
	}

	[Fact]
	public void PlacementProtectionBreaksEnemiesNearTheEntryHexAndAParaDropOnThemLandsNextToThem()
	{
		Control control = Host.NewControl(Tal, out _);
		// position and count receive Place's output. Here count becomes 1 and next becomes (6,4).
		int[] position = new int[8];
		int count = 0;
		HexCoor next = new HexCoor(-1, -1);
		Reinforce group = control.Reinforcements(SideValue.XAlliedSide)[0];
		group.Location = new HexCoor(6, 4);
		// Protection 2 breaks every counter at (7,4) but none at (8,4).
		group.Protection = 2;
		Assert.Equal("", control.Place(group, position, ref count, ref next));
		Assert.Equal((1, new HexCoor(6, 4)), (count, next));
		Assert.True(control.Counters(new HexCoor(7, 4)).All(c => c.HasFlag(Counter.XBroken)));
		Assert.DoesNotContain(control.Counters(new HexCoor(8, 4)), c => c.HasFlag(Counter.XBroken));

		control = Host.NewControl(Tal, out _);
		group = control.Reinforcements(SideValue.XAlliedSide)[0];
		group.Location = new HexCoor(7, 4);
		// A para group aimed at the enemy hex lands on an own-side hex at range 1 from it, and its
		// unit list is emptied.
		group.Flags = Reinforce.XParaReinf;
		Assert.Equal("", control.Place(group, position, ref count, ref next));
		Assert.Equal(1, HexCoor.Range(next, new HexCoor(7, 4)));
		Assert.Equal(SideValue.XAlliedSide, control.TopSide(next));
		Assert.Empty(group.UnitList);
	}

	[Fact]
	public void ScheduledGroupsArriveForTheirSideAtTheirDateAndAZeroChanceOneOnlyAfterAnArrival()
	{
		// Chance 0: the infantry, due at 10:00 and checked first, waits; the recon company follows the paratroops at 12:00.
		Control control = NewTal(text => text.Replace("\n2 1967 6 5 12 100", "\n2 1967 6 5 10 0 0 0 0 0 7 1 29 2 2 100 0 0 0 0\n2 1967 6 5 12 100")
			.Replace("\n4 0 0", "\n2 1967 6 5 12 0 0 0 0 0 6 1 28 2 2 10 0 0 0 0\n4 0 0"));
		// Names lists the first unit of each arrived group, in the order the model returns them.
		string Names() => string.Join(", ", control.Reinforcements(SideValue.XAlliedSide).Select(r => r.UnitList[0].Unit.Name));
		Assert.Equal("Reserve Tank Company", Names());
		string report = "";
		// The loop runs until the allied side's turn 3. Every phase before that still holds three
		// scheduled groups, and report keeps the last NewPhase message.
		while (control.Now.CurrentTurn() < 3 || control.Now.CurrentSide() != SideValue.XAlliedSide)
		{
			Assert.Equal(3, control.Schedule.Count);
			control.NextPhase();
			report = control.NewPhase();
		}
		Assert.StartsWith("*** Reinforcements have arrived ***", report);
		Assert.Equal("Reserve Tank Company, Paratroop Company, AMX-13 Recon Company", Names());
		// The zero-chance infantry is the only group still scheduled.
		Assert.Equal("Reserve Infantry Company", control.Schedule.Single().UnitList[0].Unit.Name);
	}

	[Fact]
	public void AirAvailabilityRecordsTakeSquadronsOutAndBackAtTheirDates()
	{
		// The edit adds two availability records after the existing one. The expected values show
		// the first two squadrons out at the first new phase and only the first back at the next.
		Control control = NewTal(text => text.Replace("\n14 4 31 32 33 34 1967 6 5 8 1", "\n14 4 31 32 33 34 1967 6 5 8 1\n14 4 31 32 33 34 1967 6 5 10 0\n14 1 31 1967 6 5 12 1"));
		string Available() => string.Join(" ", control.AirSupport.Take(2).Select(control.CanAirMission));
		// Called with no argument, CanAirMission returns an empty string while some squadron can
		// fly, and the refusal text otherwise.
		Assert.Equal(("True True", ""), (Available(), control.CanAirMission()));
		control.NextPhase();
		control.NextPhase();
		control.NewPhase();
		Assert.Equal(("False False", "No air units are currently available"), (Available(), control.CanAirMission()));
		control.NextPhase();
		control.NextPhase();
		control.NewPhase();
		Assert.Equal(("True False", ""), (Available(), control.CanAirMission()));
	}

	[Fact]
	public void DecoysDeployWithinThreeTimesTheRangeAndRedeployWithinTwiceItOnlyOnTheMidnightTurn()
	{
		Control control = Host.NewControl(Tal, out _);
		HexCoor decoy_a = new HexCoor(0, 8), decoy_b = new HexCoor(3, 7);
		// a is Decoy A's index in its hex; B is passed as index 0 at (3,7).
		int a = control.Counters(decoy_a).FindIndex(c => c.Unit.Name == "Decoy Company A");
		// Deployment from (0,8) fails at (7,8) and succeeds at (6,8). Redeploying B is refused for
		// the turn, before any distance is checked.
		Assert.Equal("Distance exceeds valid range for deploying Deception Units", control.DeceptionDeploy(a, decoy_a, new HexCoor(7, 8), false));
		Assert.Equal("Deception Units can only be redeployed on midnight turn", control.DeceptionDeploy(0, decoy_b, new HexCoor(4, 7), true));
		Assert.Equal("", control.DeceptionDeploy(a, decoy_a, new HexCoor(6, 8), false));
		Assert.Equal("Decoy Company A", control.Deception(new HexCoor(6, 8)).Single().Unit.Name);

		// The edited start line makes the opening turn the midnight one. There B may redeploy to
		// (7,7) but not to (8,7).
		control = NewTal(text => text.Replace("\n1967 6 5 8 0 0 1 8", "\n1967 6 5 0 0 0 1 8"));
		Assert.Equal("Distance exceeds valid range for deploying Deception Units", control.DeceptionDeploy(0, decoy_b, new HexCoor(8, 7), true));
		Assert.Equal("", control.DeceptionDeploy(0, decoy_b, new HexCoor(7, 7), true));
		// A decoy that has just redeployed cannot deploy again in the same turn, and (3,7) is left
		// empty.
		Assert.Equal("Deception Units cannot move and deploy in same turn", control.DeceptionDeploy(0, new HexCoor(7, 7), new HexCoor(6, 7), true));
		Assert.Empty(control.Deception(decoy_b));
	}
}
