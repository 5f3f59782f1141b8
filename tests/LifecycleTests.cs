// The lifecycle: saving on pause, resuming (in the same activity and in a new run), a damaged saved battle,
// layout and the status bar, through the activity as Android drives it.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using PanzerCampaigns;
using Xunit;

/// <summary>
/// Each test starts the activity itself, some of them twice with keep_data so that the second run
/// reads what the first one saved. Dispose stops whichever run is left.
/// </summary>
public class LifecycleTests : IDisposable
{
	public void Dispose() { Host.Stop(); }

	/// <summary>
	/// Reads the saved battle from the app data directory. File.ReadAllText throws if no pause or
	/// turn change has written the file yet.
	/// </summary>
	private static string Battle => File.ReadAllText(Path.Combine(Context.DataDir, "battle.btl"));

	private static View View(string field) => Host.Get<View>(Host.Layout, field);

	/// <summary>What Control.Write gives for the game now in the activity.</summary>
	private static string Written()
	{
		StringWriter text = new StringWriter();
		Host.Control.Write(text);
		return text.ToString();
	}

	/// <summary>
	/// Confirms the next turn through its OK dialog, then drains the looper so the hand-over to the
	/// AI side has run before the test goes on.
	/// </summary>
	private static void NextTurn()
	{
		Host.Layout.OnConfirmNext();
		Dialog.Top.Ok();
		Looper.Drain();
	}

	[Fact]
	public void PauseStopsTheTimersAndWritesTheBattleAndThePreferences()
	{
		Host.Start();
		Host.CloseDialogs();
		Host.Drag(false, (2, 4), (3, 4));
		Host.Call("OnPause");
		foreach (string view in new[] { "_draw", "_info", "_toolbar" })
			Assert.False(Host.Get<bool>(View(view), "_is_running"));
		Assert.Null(Host.Get<Java.Util.Timer>(Host.Layout, "_ai_timer"));
		// The file holds the game text as Control.Write produces it, followed by the author and
		// then the description, each on a line of its own.
		Assert.Equal(Written() + "Test Author\n" + Host.Get<string>(Host.Layout, "_description") + "\n", Battle);
		// The name of the preferences file comes from a private constant of MainLayout, read
		// through reflection, so the test follows the constant if it changes.
		string name = (string)typeof(MainLayout).GetField("XPrefsName", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
		ISharedPreferences prefs = Host.Activity.GetSharedPreferences(name, FileCreationMode.Private);
		// The saved centre is (3, 4), the hex the unit was just dragged to.
		Assert.Equal(3, prefs.GetInt("center_x", -1));
		Assert.Equal(4, prefs.GetInt("center_y", -1));
		Assert.Equal(Host.Map.Scale, prefs.GetFloat("draw_scale", 0));
	}

	[Fact]
	public void ResumeAndANewRunReadTheBattleBackWithTheMovedUnitAndNoBriefing()
	{
		Host.Start();
		Host.CloseDialogs();
		Host.Drag(false, (2, 4), (3, 4));
		Host.Call("OnPause");
		string saved = Battle;
		Host.Call("OnResume");
		Assert.Empty(Dialog.Shown);
		// StartsWith is used rather than Equal because the saved file also carries the author and
		// description after the game text.
		Assert.StartsWith(Written(), saved);
		Assert.True(Host.Control.ForcesInHex(new HexCoor(3, 4)));
		Assert.False(Host.Control.ForcesInHex(new HexCoor(2, 4)));
		Host.Stop();

		// keep_data leaves the saved battle in place, so this run starts from it. Unlike a first
		// start, it shows no report or briefing dialog.
		Host.Start(keep_data: true);
		Assert.Empty(Dialog.Shown);
		Assert.Equal("Getting Started: Test Battle", Host.Activity.Title);
		Assert.StartsWith(Written(), saved);
		Assert.Equal(new HexCoor(3, 4), Host.Map.Hot);
		Assert.Equal(4, Host.Control.TopCounter(new HexCoor(3, 4)).Unit.Index);
		Assert.Equal(1, Host.Control.Now.CurrentTurn());
		Assert.Equal(PhaseValue.XMovePhase, Host.Control.Now.CurrentPhase());
		Assert.Equal("Test Author", Host.Get<string>(Host.Layout, "_author"));
	}

	[Fact]
	public void APauseInTheAITurnIsResumedWithTheAIMovingAgain()
	{
		Host.Start();
		Host.CloseDialogs();
		NextTurn();
		// 2500 ms of looper time lets the AI begin its turn before the pause arrives.
		Looper.RunFor(2500);
		Host.Call("OnPause");
		Assert.False(Host.Map.AIRunning);
		string saved = Battle;
		Host.Stop();

		Host.Start(keep_data: true);
		Assert.StartsWith(Written(), saved);
		// The restored battle is still in the AI side's turn, and the AI starts moving again with
		// no input.
		Assert.True(Host.Control.IsAI(SideValue.XNoSide));
		Assert.True(Host.Map.AIRunning && Host.Map.IsBlocked);
	}

	[Fact]
	public void ThePreferencesComeBackOnResumeAndInANewRun()
	{
		Host.Start();
		Host.CloseDialogs();
		Menu menu = new Menu();
		Host.Activity.OnCreateOptionsMenu(menu);
		// Items 12 and 9 toggle alternate fire and sound. The OnToolbar(12, false) call below
		// switches the map to division counters.
		Host.Activity.OnOptionsItemSelected(menu.FindItem(12));
		Host.Activity.OnOptionsItemSelected(menu.FindItem(9));
		Host.Layout.OnToolbar(12, false);
		Host.Map.SetHighlight(HighlightValue.XSpottedHigh);
		Host.Pinch(View("_toolbar"), 1.5f);
		float toolbar_scale = Host.Toolbar.Scale;
		// A pause and resume within the same activity must keep the highlight. The new run below
		// then checks every setting.
		Host.Call("OnPause");
		Host.Call("OnResume");
		Assert.Equal(HighlightValue.XSpottedHigh, Host.Map.Highlight);
		Host.Stop();

		Host.Start(keep_data: true);
		Assert.True(Host.Layout.AltFire);
		Assert.False(Host.Layout.SoundOn());
		Assert.True(Host.Map.IsDivision);
		Assert.Equal(HighlightValue.XSpottedHigh, Host.Map.Highlight);
		Assert.Equal(toolbar_scale, Host.Toolbar.Scale);
		// The toolbar is 40 high at scale 1, so the kept pinch of 1.5 gives 60.
		Assert.Equal(60, View("_toolbar").Height);
	}

	[Fact]
	public void PortraitAndLandscapePlaceTheFourViewsAndAPinchRelaysThemOut()
	{
		Host.Start();
		// Place returns a view's left, top, right and bottom edges, read from its private fields.
		int[] Place(string view) => new[] { "_left", "_top", "_right", "_bottom" }.Select(f => Host.Get<int>(View(view), f)).ToArray();
		// In portrait, 480 x 800, the views stack without gaps: toolbar 0–40, map 40–590, info
		// 590–770, status 770–800.
		Assert.Equal(new[] { 0, 0, 480, 40 }, Place("_toolbar"));
		Assert.Equal(new[] { 0, 40, 480, 590 }, Place("_draw"));
		Assert.Equal(new[] { 0, 590, 480, 770 }, Place("_info"));
		Assert.Equal(new[] { 0, 770, 480, 800 }, Place("_status"));
		Host.Pinch(View("_info"), 0.7f);
		// A pinch of 0.7 shrinks the info view. The map's bottom edge follows the new info top, so
		// the two views still meet.
		Assert.Equal(Place("_draw")[3], Place("_info")[1]);
		Assert.True(Place("_info")[1] > 590);
		Host.Stop();

		// In landscape, 800 x 480, the info view sits left of the map in the same band under the
		// toolbar.
		Host.Start(landscape: true);
		Assert.Equal(new[] { 0, 0, 800, 40 }, Place("_toolbar"));
		Assert.Equal(new[] { 0, 40, 315, 450 }, Place("_info"));
		Assert.Equal(new[] { 315, 40, 800, 450 }, Place("_draw"));
		Assert.Equal(new[] { 0, 450, 800, 480 }, Place("_status"));
		Host.Pinch(View("_toolbar"), 1.5f);
		// A pinch of 1.5 makes the toolbar 60 high. That pushes the info top from 40 to 60, while
		// its bottom stays at 450.
		Assert.Equal(new[] { 0, 60, 315, 450 }, Place("_info"));
	}

	[Fact]
	public void TheStatusBarShowsDateTurnConditionDaylightAndHexAndAIWhileTheAIMoves()
	{
		Host.Start();
		Host.CloseDialogs();
		Assert.Equal("08:00 5/6/1967 Israel Turn 1 of 6, Normal, Day (2, 4)", Host.Status());
		NextTurn();
		// On the AI side's turn, the status bar adds "A/I" before the hex.
		Assert.Equal("08:00 5/6/1967 Arab Turn 1 of 6, Normal, Day A/I (2, 4)", Host.Status());
	}

	[Fact]
	public void ABattleCutInTheUnitsGivesTheReadErrorToastAndTheFirstScenario()
	{
		Host.Start();
		Host.Stop();
		// Keeping only the first 15 lines and appending "1 2" truncates the file, so the read
		// fails partway through.
		File.WriteAllText(Path.Combine(Context.DataDir, "battle.btl"), string.Join("\n", Battle.Split('\n').Take(15)) + "\n1 2");
		// Capturing starts before the new run so that the run's read-error toast can be seen.
		Host.Capture();
		Host.Start(keep_data: true);
		Assert.Contains("[toast] Error reading scenario or battle file", Host.Printed());
		// After the failed read, the first scenario is loaded fresh: its start dialogs appear
		// again and the unit is back in its start hex (2, 4).
		Assert.Equal("Getting Started", Dialog.Top.Title);
		Assert.True(Host.Control.ForcesInHex(new HexCoor(2, 4)));
	}
}
