// The options menu, loading a scenario, ending the turn, victory, reports and help, through the activity as Android drives it.
using System;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Xunit;

/// <summary>
/// Every test begins with the first scenario loaded and its start dialogs closed. Output is
/// captured, so toasts, sounds and intents can be read with Host.Printed.
/// </summary>
public class MenuTests : IDisposable
{
	private const string Tal = "Tal's Division: Rafah Junction (ALT)";

	public MenuTests()
	{
		Host.Start();
		Host.CloseDialogs();
		Host.Capture();
	}

	public void Dispose() { Host.Stop(); }

	/// <summary>
	/// OnPrepareOptionsMenu runs first so that the toggle items carry titles for the current state.
	/// </summary>
	private static string Title(int id)
	{
		Host.Activity.OnPrepareOptionsMenu(Host.Menu);
		return ((MenuItem)Host.Menu.FindItem(id)).Title;
	}

	/// <summary>Loads Tal's Division and leaves its strategy dialog (under the report and briefing) on top.</summary>
	private static void LoadToStrategy()
	{
		Host.Layout.LoadFile(4);
		// Cancels dialogs from the top down until the strategy dialog is the top one.
		while (Dialog.Top.Title != "Strategy Selection")
			Dialog.Top.Cancel();
	}

	private static string[] Titles => Dialog.Shown.Select(d => d.Title).ToArray();

	[Fact]
	public void MenuListsTwelveItemsAndTheTogglesShowTheirActionAndFlip()
	{
		Host.Activity.OnPrepareOptionsMenu(Host.Menu);
		// Item 12, alternate fire, is listed between 7 and 8 rather than in id order.
		Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7, 12, 8, 9, 10, 11 }, Host.Menu.Items.Select(i => i.ItemId));
		// Each toggle title names the action a pick would take, so "On" is shown while the feature
		// is off.
		Assert.Equal(new[] { "Alternate Fire On", "Labels On", "Highlight On" }, new[] { 12, 8, 10 }.Select(Title));
		// 100 ms of looper time lets the map redraw before its drawn texts are read. With labels
		// off, no place name is drawn.
		Looper.RunFor(100);
		Assert.DoesNotContain("Bir Test", Host.Layout.GetChildAt(0).LastTexts);

		Host.Select(12);
		Host.Select(8);
		Host.Select(10);
		Assert.Equal(new[] { "Alternate Fire Off", "Labels Off", "Highlight Off" }, new[] { 12, 8, 10 }.Select(Title));
		Assert.True(Host.Layout.AltFire);
		Assert.True(Host.Layout.AltHighlight());
		Looper.RunFor(100);
		Assert.Contains("Bir Test", Host.Layout.GetChildAt(0).LastTexts);
	}

	[Fact]
	public void SoundOffStopsTheSoundsFromBeingStarted()
	{
		Host.Load(4);
		Assert.Equal("Sound Off", Title(9));
		Host.Select(9);
		Assert.Equal("Sound On", Title(9));
		Host.Select(1);
		// Reading the output here discards it, so the next Printed shows only what the arrival
		// pick produced.
		Host.Printed();
		// In Tal's Division, Next Turn opens the arrival selection first, and placing the arrival
		// is the step that would start a sound.
		Dialog.Top.Pick(0);
		Assert.DoesNotContain("[sound]", Host.Printed());

		// Sound is turned back on and the scenario is reloaded, so the arrival is waiting again.
		Host.Select(9);
		Host.Load(4);
		Host.Select(1);
		Host.Printed();
		Dialog.Top.Pick(0);
		Assert.Contains("[sound]", Host.Printed());
	}

	[Fact]
	public void AlternateFireOnMakesFireInFireModeOpenTheAlternateFireSelection()
	{
		Host.Load(4);
		// 12 is the Alternate Fire menu item.
		Host.Select(12);
		Host.Tap(Host.Map, 78, 315);     // hex (1, 6): the 175mm battery that can fire chemicals, nukes and mines
		Host.Tap(Host.Toolbar, 19, 20);  // toolbar 0: fire mode
		Host.Tap(Host.Map, 312, 225);    // hex (7, 4): the Egyptian infantry
		Assert.Equal("Alternate Fire Selection", Dialog.Top.Title);
		Assert.Equal(new[] { "Normal Fire", "Persistent Chemicals", "Non-Persistent Chemicals", "Tactical Nukes", "Artillery Mines" }, Dialog.Top.Items);
	}

	[Fact]
	public void LoadListsTheScenarioNamesAndLoadsEitherBattle()
	{
		Host.Select(2);
		string[] names = Dialog.Top.Items;
		Assert.Equal("New Scenario Selection", Dialog.Top.Title);
		// The list has 14 slots, of which only two hold a name; the check below skips the empty
		// ones.
		Assert.Equal(14, names.Length);
		Assert.Equal(new[] { "Getting Started: Test Battle", Tal }, names.Where(n => n != "").ToArray());
		// Index 4 is the slot that Host.Load(4) and LoadFile(4) use for Tal's Division.
		Assert.Equal(Tal, names[4]);

		Dialog.Top.Pick(4);
		Looper.Drain();
		Assert.Equal(Tal, Host.Activity.Title);
		Assert.Equal(Tal, Host.Control.Title);
		Assert.Equal(new[] { "Strategy Selection", "Israel Command Report", "Scenario Briefing" }, Titles);
		Assert.Contains("Artillery mine ammunition available: 2", Dialog.Shown[1].Message);
		Assert.StartsWith("Author: Scenario Test Author", Dialog.Shown[2].Message);
		// Child 3 shows the hot hex: (4, 5) in Tal's Division and (2, 4) in the first scenario.
		Assert.Contains("(4, 5)", Host.Layout.GetChildAt(3).LastTexts[0]);

		Host.CloseDialogs();
		Host.Select(2);
		Dialog.Top.Pick(0);
		Host.CloseDialogs();
		Assert.Equal("Getting Started: Test Battle", Host.Activity.Title);
		// The 10 x 10 test battle is loaded again.
		Assert.Equal(10, Host.Control.Width);
		Assert.Contains("(2, 4)", Host.Layout.GetChildAt(3).LastTexts[0]);
	}

	[Fact]
	public void LoadOfAMissingScenarioShowsTheReadErrorAndKeepsTheBattle()
	{
		Host.Select(2);
		// Slot 1 has no name. Picking it must fail to read and leave the loaded battle untouched.
		Assert.Equal("", Dialog.Top.Items[1]);
		Host.Printed();
		Dialog.Top.Pick(1);
		Assert.Contains("[toast] Error reading scenario or battle file", Host.Printed());
		Assert.Equal("Getting Started: Test Battle", Host.Activity.Title);
		Assert.Equal("Getting Started: Test Battle", Host.Control.Title);
		Assert.DoesNotContain("Scenario Briefing", Titles);
	}

	[Fact]
	public void StrategyDialogAppliesThePickedOperationAndCancelAppliesTheFirst()
	{
		LoadToStrategy();
		Assert.Equal(new[] { "Reinforce the Coast Road (1 Reinforcements)", "Reinforce the Wadi (1 Reinforcements)" }, Dialog.Top.Items);
		Dialog.Top.Pick(1);
		// Picking a strategy uses up the strategy list and adds its reinforcement to the schedule.
		Assert.Empty(Host.Control.Strategies);
		Assert.Contains("Reserve Infantry Company", Host.Control.Schedule.Select(s => s.UnitList[0].Unit.Name));
		Assert.Null(Dialog.Top);

		LoadToStrategy();
		// Cancel is not a refusal here: the first operation, the coast road, is applied as if it
		// had been picked.
		Dialog.Top.Cancel();
		Looper.Drain();
		Assert.Contains("AMX-13 Recon Company", Host.Control.Schedule.Select(s => s.UnitList[0].Unit.Name));
		Assert.DoesNotContain("Reserve Infantry Company", Host.Control.Schedule.Select(s => s.UnitList[0].Unit.Name));
	}

	[Fact]
	public void NextTurnAsksThenSavesAndHandsTheTurnToTheAI()
	{
		// The battle file is written only once a turn is confirmed.
		string saved = Path.Combine(Context.DataDir, "battle.btl");
		Host.Select(1);
		Assert.Equal("Next Turn", Dialog.Top.Title);
		Assert.Equal("OK to advance to next turn?", Dialog.Top.Message);
		Dialog.Top.Cancel();
		Looper.Drain();
		// Cancelling leaves the turn with XAlliedSide and writes no file.
		Assert.Equal(SideValue.XAlliedSide, Host.Control.Now.CurrentSide());
		Assert.False(File.Exists(saved));

		Host.Select(1);
		Dialog.Top.Ok();
		Assert.True(File.Exists(saved));
		Assert.Equal(SideValue.XAxisSide, Host.Control.Now.CurrentSide());
		Assert.True(Host.Map.AIRunning && Host.Map.IsBlocked);
	}

	[Fact]
	public void NextTurnWithArrivalsWaitingOpensTheArrivalSelectionFirst()
	{
		Host.Load(4);
		Host.Select(1);
		Assert.Equal("Arrival Selection", Dialog.Top.Title);
		Assert.Equal(new[] { "Reserve Tank Company at (0, 3) near Khan Yunis Road" }, Dialog.Top.Items);
		Dialog.Top.Pick(0);
		// Once the single arrival is placed, no reinforcement is left, and Next Turn goes on to
		// its confirmation.
		Assert.Empty(Host.Control.Reinforcements(SideValue.XNoSide));
		Host.Select(1);
		Assert.Equal("Next Turn", Dialog.Top.Title);
	}

	[Fact]
	public void TurnSequenceGoesThroughPhasesAndSidesAndEndsAfterTheLastTurn()
	{
		// Steps records each phase as side digit, phase digit and turn number. It calls NewPhase
		// on every phase until NextPhase reports the end.
		string Steps(Control control)
		{
			string steps = "";
			do
			{
				steps += (int)control.Now.CurrentSide() + "" + (int)control.Now.CurrentPhase() + control.Now.CurrentTurn() + " ";
				control.NewPhase();
			}
			while (control.NextPhase());
			return steps;
		}

		Control sides = Host.NewControl("MDC_Started.scn", out _);
		// Without the option, each side gets a single phase 0 per turn. For example, "001" is side
		// 0, phase 0, turn 1, and six turns give twelve steps.
		Assert.Equal("001 101 002 102 003 103 004 104 005 105 006 106 ", Steps(sides));

		Control phases = Host.NewControl("MDC_Started.scn", out _);
		// With bit 1 of Options set, each side gets phases 0 to 3, interleaved as the list shows.
		// Six turns then give 4 x 2 x 6 = 48 steps, ending with "136": side 1, phase 3, turn 6.
		phases.Options |= 1;
		string[] steps = Steps(phases).Split(' ', StringSplitOptions.RemoveEmptyEntries);
		Assert.Equal(new[] { "001", "111", "021", "031", "101", "011", "121", "131", "002" }, steps.Take(9));
		Assert.Equal(48, steps.Length);
		Assert.Equal("136", steps.Last());
	}

	[Fact]
	public void LastTurnEndsTheScenarioWithVictoryAndEndOfScenarioAndARefightIsManual()
	{
		Control control = Host.Control;
		// Steps the phases directly on Control up to the XAxisSide part of turn 6, the last turn.
		while (control.Now.CurrentTurn() < 6 || control.Now.CurrentSide() != SideValue.XAxisSide)
			control.NextPhase();
		// Ending that turn ends the scenario. The victory and end dialogs open, and both sides are
		// left without AI and without fog of war, so a refight is played by hand.
		Host.Layout.OnNext();
		Assert.Equal(new[] { "Victory Dialog", "End of Scenario" }, Titles);
		Assert.Contains("Outcome: Draw", Dialog.Shown[0].Message);
		Assert.False(control.IsAI(SideValue.XAlliedSide) || control.IsAI(SideValue.XAxisSide));
		Assert.False(control.IsFOW(SideValue.XAlliedSide) || control.IsFOW(SideValue.XAxisSide));
		Assert.False(Host.Map.AIRunning || Host.Map.IsBlocked);
	}

	[Fact]
	public void VictoryStatusShowsPointsLevelsOutcomeAndLosses()
	{
		Host.Select(7);
		Assert.Equal("Victory Dialog", Dialog.Top.Title);
		string[] lines = Dialog.Top.Message.Split('\n');
		// The 10 Israel victory points equal the 10 objective points that the last assertion reads
		// from Control.
		Assert.Equal(new[] { "Israel Victory Points: 10", "Victory Levels: -10 10 30 50", "Outcome: Draw" }, lines.Take(3));
		Assert.Contains("Arab Side:", lines);
		Assert.Contains("    Vehicle Losses: 0, Points: 0", lines);
		Assert.Contains("Israel Objective Points: 10", lines);
		Assert.Equal(10, Host.Control.ObjectivePoints());
	}

	[Fact]
	public void HelpOffersItsSixItems()
	{
		Host.Select(11);
		Assert.Equal(new[] { "Quick Reference", "Scenario Briefing", "Getting Started", "User Manual", "Parameter Data", "About" }, Dialog.Top.Items);
		Dialog.Top.Pick(0);
		Assert.Equal("Quick Reference", Dialog.Top.Title);
		Host.CloseDialogs();

		Host.Select(11);
		Dialog.Top.Pick(1);
		Assert.StartsWith("Author: Test Author\n\nA small 10x10 test battle.\n", Dialog.Top.Message);
		// The briefing picked from help sets _in_briefing, and closing the briefing clears the
		// flag again.
		Assert.True(Host.Get<bool>(Host.Layout, "_in_briefing"));
		Host.CloseDialogs();
		Assert.False(Host.Get<bool>(Host.Layout, "_in_briefing"));

		Host.Select(11);
		Dialog.Top.Pick(2);
		Assert.Equal("[web] loaded Hlp/started.html", ((Android.Webkit.WebView)Dialog.Top.View).Page);
		Host.CloseDialogs();

		Host.Select(11);
		Host.Printed();
		Dialog.Top.Pick(3);
		// The printed line has the form "[intent] action uri" and is split on its spaces.
		string[] intent = Host.Printed().Split(' ');
		Assert.Equal(new[] { "[intent]", Intent.ActionView }, intent.Take(2));
		// Only the scheme and the end of the path of the manual link are checked.
		Assert.True(Uri.TryCreate(intent[2], UriKind.Absolute, out Uri manual) && manual.Scheme == "http");
		Assert.EndsWith("/user/index.html", manual.AbsolutePath);

		Host.Select(11);
		Dialog.Top.Pick(4);
		Assert.Equal("Parameter Data", Dialog.Top.Title);
		Assert.Contains("Dawn: 5:00", Dialog.Top.Message);
		Host.CloseDialogs();

		Host.Select(11);
		Dialog.Top.Pick(5);
		Assert.StartsWith("About", Dialog.Top.Title);
	}

	[Fact]
	public void ParameterDataShowsTheScenarioLoadedSinceItWasLastOpened()
	{
		Host.Select(11);
		Dialog.Top.Pick(4);
		// Parameter data shows the scenario loaded when it is opened: 10% for the first scenario,
		// then 50% after Tal's Division is loaded.
		Assert.Contains("Israel Air Availability: 10%", Dialog.Top.Message);
		Host.CloseDialogs();

		Host.Load(4);
		Host.Select(11);
		Dialog.Top.Pick(4);
		Assert.Contains("Israel Air Availability: 50%", Dialog.Top.Message);
	}
}
