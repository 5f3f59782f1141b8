// The unit commands (menu 3) and the engineer operations (menu 4) on the second scenario: the hex is
// made hot by a tap on the map, the item is picked in the dialog, and the result is read back from the game model;
// refusals are read from the toasts the stand-in prints. Then the rules these rest on: phase and side checks,
// engineer eligibility and the directions offered.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.OS;
using Xunit;

public class CommandTests : IDisposable
{
	public CommandTests()
	{
		Misc.SetSeed(1);
		Host.Start();
		Host.CloseDialogs();
		Host.Select(2);
		Dialog.Top.Pick(4);  // Tal's Division; cancelling the strategy dialog applies its first operation
		Host.CloseDialogs();
		Host.Capture();
	}

	public void Dispose() { Host.Stop(); }

	// --- how the user does it -------------------------------------------------------------------------------------

	/// <summary>Menu 3 (Unit Commands) or menu 4 (Engineer Operations), then item n of its dialog.</summary>
	private void Command(int item) => Pick(3, "Unit Commands", item);

	private void Engineer(int item) => Pick(4, "Engineer Operations", item);

	private void Pick(int menu, string title, int item)
	{
		Host.Select(menu);
		Assert.Equal(title, Dialog.Top.Title);
		Dialog.Top.Pick(item);
		Looper.Drain();
	}

	/// <summary>A tap on hex (x, y): it becomes hot with all its units selected.</summary>
	private static void TapMap(int x, int y)
	{
		Host.TapMap(x, y);
		Assert.Equal(new HexCoor(x, y), Host.Map.Hot);
	}

	private static string[] Toasts() => Host.Printed().Split('\n').Where(l => l.StartsWith("[toast] ")).Select(l => l.Substring(8).TrimEnd()).ToArray();

	// --- what the game holds ----------------------------------------------------------------------------------------

	private static Control Game => Host.Control;

	private static Counter At(int x, int y, int k = 0) => Game.Counters(new HexCoor(x, y))[k];

	private static uint XFlags(Counter counter) => Host.Get<uint>(counter, "_xflags");

	private static bool HexFlag(int x, int y, uint flag) => Game.HasHexFlag(new HexCoor(x, y), flag);

	// --- unit commands ----------------------------------------------------------------------------------------------

	[Fact]
	public void ChangeRailModePutsTheUnitOnTheRailForItsWholeAllowance()
	{
		TapMap(2, 1);
		Command(0);
		Counter company = At(2, 1);
		Assert.True(company.HasFlag(Counter.XRailMode));
		Assert.Equal(Game.Allowance(company), company.Movement);
		Assert.Empty(Toasts());
	}

	[Fact]
	public void DamageRailCutsTheRailLineOfTheHexForOneAction()
	{
		TapMap(2, 1);
		Command(1);
		Assert.True(HexFlag(2, 1, Units.XRailDamageHex));
		Assert.Equal(Game.ActionCost(At(2, 1)), At(2, 1).Movement);
		Command(1);
		Assert.Equal(new[] { "Can only damage rail in hex containing valid rail line" }, Toasts());
	}

	[Fact]
	public void DamageFerryRemovesTheFerryOfTheHex()
	{
		TapMap(5, 9);
		Assert.False(Game.FerryHas(new HexCoor(5, 9)).IsEmpty());
		Command(2);
		Assert.True(Game.FerryHas(new HexCoor(5, 9)).IsEmpty());
		Assert.Equal(Game.ActionCost(At(5, 9)), At(5, 9).Movement);
	}

	[Fact]
	public void ReconSpottingFromBehindTheLineFindsAHiddenEnemyForOneAction()
	{
		// The Egyptian front line blocks the sight into its rear, so the recon company first drives round its north end.
		HexCoor rear = new HexCoor(10, 4);
		Assert.Equal(SpottedValue.SpottedNo, Game.IsSpotted(rear, SideValue.XAlliedSide));
		HexCoor from = new HexCoor(6, 3);
		foreach (HexCoor to in new[] { new HexCoor(6, 2), new HexCoor(7, 2), new HexCoor(8, 1) })
		{
			Assert.Equal("", Game.MoveX(from, to, new[] { 0 }, 1));
			from = to;
		}
		Assert.Equal(SpottedValue.SpottedNo, Game.IsSpotted(rear, SideValue.XAlliedSide));
		int moved = At(8, 1).Movement;
		TapMap(8, 1);
		Misc.SetSeed(1);
		Command(3);
		Assert.Equal(SpottedValue.SpottedUnknown, Game.IsSpotted(rear, SideValue.XAlliedSide));
		Assert.Equal(moved + Game.ActionCost(At(8, 1)), At(8, 1).Movement);
		Assert.Empty(Toasts());
	}

	[Fact]
	public void GoOnFootDismountsTheInfantry()
	{
		TapMap(4, 5);
		Command(4);
		Assert.True(At(4, 5).HasFlag(Counter.XOnFoot));
		Assert.Empty(Toasts());
	}

	[Fact]
	public void TogglePatrollingStartsAPatrolForTheWholeAllowance()
	{
		TapMap(4, 5);
		Command(5);
		Assert.Equal(Counter.XXPatrolling, XFlags(At(4, 5)) & Counter.XXPatrolling);
		Assert.Equal(Game.Allowance(At(4, 5)), At(4, 5).Movement);
		Assert.Empty(Toasts());
	}

	[Fact]
	public void RemoveFromMapTakesTheUnitsOffAtTheMapEdge()
	{
		TapMap(0, 5);
		Command(6);
		Assert.Empty(Game.Counters(new HexCoor(0, 5)));
		Assert.Equal("Division HQ", Game.Exit.Single().Unit.Name);
		TapMap(1, 4);
		Command(6);
		Assert.Equal(new[] { "Units are not on a valid exit hex" }, Toasts());
		Assert.Single(Game.Counters(new HexCoor(1, 4)));
	}

	[Fact]
	public void UseWMDFiresTheSelectedChemicalUnitAtTheNeighbourInTheChosenDirection()
	{
		// The tanks join the 175mm battery at (1,6) in front of it; only the battery, the second counter, is selected.
		Assert.Equal("", Game.MoveX(new HexCoor(2, 5), new HexCoor(1, 6), new[] { 0 }, 1));
		TapMap(1, 6);
		Host.TapSlot(0);
		Counter battery = At(1, 6, 1);
		Assert.Equal("B Battery", battery.Unit.Name);
		Command(7);
		Assert.Equal("Direction Selection", Dialog.Top.Title);
		Assert.Equal(new[] { "Up", "Up Right", "Down Right", "Down", "Down Left", "Up Left" }, Dialog.Top.Items);
		Dialog.Top.Pick(3);  // Down: (1,7)
		Host.Resolve(2100);
		Assert.Contains("[sound] Chemical", Host.Printed());
		Assert.True(HexFlag(1, 7, Units.XPersistentHex));
		Assert.Equal(0u, XFlags(battery) & Counter.XXHasPersistent);
		Assert.Equal(Counter.XXHasNonPersist | Counter.XXHasNuclear, XFlags(battery) & Counter.XXWMDFlags);
	}

	[Fact]
	public void UseWMDWithoutAChemicalUnitSelectedIsRefusedOverTheHex()
	{
		TapMap(1, 4);
		Command(7);
		Assert.Null(Dialog.Top);
		Assert.Equal(new[] { "No valid units with chemical or nuclear weapons have been selected" }, Toasts());
		Assert.Equal("No valid units with chemical or nuclear weapons have been selected", Host.HexToast());
	}

	// --- engineer operations ----------------------------------------------------------------------------------------

	[Fact]
	public void BridgeOperationsOffersTheRiverSidesAndStartsTheBridgeInThePickedOne()
	{
		TapMap(5, 7);
		Engineer(0);
		Assert.Equal("Direction Selection", Dialog.Top.Title);
		Assert.Equal(new[] { "Up Right", "Down Right" }, Dialog.Top.Items);
		Dialog.Top.Pick(1);
		Counter company = At(5, 7);
		Assert.True(company.HasFlag(Counter.XBuilding));
		Assert.Equal(DirectionValue.DownRightDir, company.Facing);
		Assert.Equal(Game.Allowance(company) / 3, company.Movement);
		Assert.Empty(Toasts());
	}

	[Fact]
	public void ClearMinesOrRubbleSetsTheMineClearerAndTheEngineerOnRubbleClearing()
	{
		TapMap(5, 4);
		Engineer(1);
		Assert.True(At(5, 4).HasFlag(Counter.XClearingMines));
		TapMap(5, 6);
		Engineer(1);
		Assert.True(At(5, 6).HasFlag(Counter.XClearingMines));
		Assert.Empty(Toasts());
	}

	[Fact]
	public void LayMinesSetsTheEngineerLayingMines()
	{
		TapMap(5, 6);
		Engineer(2);
		Assert.True(At(5, 6).HasFlag(Counter.XLayingMines));
		Assert.Empty(Toasts());
	}

	[Fact]
	public void DamageBridgeOffersTheBridgeAndTheDitchAndDamagesThePickedOne()
	{
		TapMap(5, 6);
		Engineer(3);
		Assert.Equal(new[] { "Up Right", "Down Right" }, Dialog.Top.Items);
		Dialog.Top.Pick(1);  // the bridge to (6,6)
		Assert.Contains("[sound] Mine", Host.Printed());
		Host.Resolve(2100);
		Assert.Equal(DirectionValue.DownRightDir, (DirectionValue)Game.BridgeDamage(new HexCoor(5, 6)).Value);
		Assert.Equal(Game.Allowance(At(5, 6)), At(5, 6).Movement);
		Assert.Equal(DirectionValue.UpRightDir, (DirectionValue)Game.StartDamage(new HexCoor(5, 6)).Value);
	}

	[Fact]
	public void AbandonBridgeLeavesTheBuiltBridge()
	{
		TapMap(5, 8);
		Engineer(4);
		Counter company = At(5, 8);
		Assert.False(company.HasFlag(Counter.XHasBridge));
		Assert.Equal(Counter.XXNoBridge, XFlags(company) & Counter.XXNoBridge);
		Engineer(4);
		Assert.Equal(new[] { "Unit does not have a built bridge to abandon" }, Toasts());
	}

	// --- the rules they rest on -------------------------------------------------------------------------------------

	[Fact]
	public void ChemicalFireDisruptsOnlyTheUnitsThatFailTheirMoraleCheck()
	{
		// The tanks go on to (1,7), below the 175mm battery at (1,6), which fires down on them alone.
		Assert.Equal("", Game.MoveX(new HexCoor(2, 5), new HexCoor(1, 6), new[] { 0 }, 1));
		Assert.Equal("", Game.MoveX(new HexCoor(1, 6), new HexCoor(1, 7), new[] { 0 }, 1));
		TapMap(1, 6);
		Command(7);
		Misc.randd = new Luck(0.99);  // every roll high: the hit calls for no morale check
		Dialog.Top.Pick(3);
		Host.Resolve(2100);
		Misc.SetSeed(1);
		Counter tanks = At(1, 7);
		Assert.NotEqual(0, tanks.Fatigue);
		Assert.False(tanks.HasFlag(Counter.XDisrupted));
	}

	[Fact]
	public void WithPhasesTheCommandsWaitForTheMovementPhase()
	{
		Control control = Host.NewControl("MDC_67_Tal_Div_ALT.scn", out _);
		control.Options |= Units.XOptManualDF;
		control.NextPhase();
		control.NextPhase();
		Assert.Equal((SideValue.XAlliedSide, PhaseValue.XOffFirePhase), (control.Now.CurrentSide(), control.Now.CurrentPhase()));
		int[] first = { 0 };
		HexCoor H(int x, int y) => new HexCoor(x, y);
		bool wired = false;
		Assert.Equal(new[]
		{
			"Unit can only change Rail Mode in Movement Phase",
			"Units can only damage rail in Movement Phase",
			"Units can only damage ferry in Movement Phase",
			"Can only perform Recon Spotting in Movement Phase",
			"Can only change Patrol status in Movement Phase",
			"Cannot remove units unless in Movement Phase",
			"Unit can only change Laying Mines in Movement Phase",
			"Bridge damage only possible in Movement Phase",
			"Bridge may only be abandoned in the Movement Phase",
		}, new[]
		{
			control.RailModeX(H(2, 1), first, 1),
			control.DamageRailX(H(2, 1), first, 1),
			control.DamageFerryX(H(5, 9), first, 1),
			control.GroundReconX(H(6, 3), first, 1),
			control.OnPatrollingX(H(4, 5), first, 1),
			control.RemoveX(H(0, 5), first, 1),
			control.LayingMinesX(H(5, 6), first, 1),
			control.DamageX(H(5, 6), first, 1, DirectionValue.DownRightDir, ref wired),
			control.AbandonBridgeX(H(5, 8), first, 1),
		});
		Assert.False(control.Counters(H(2, 1))[0].HasFlag(Counter.XRailMode));
		Assert.False(control.HasHexFlag(H(2, 1), Units.XRailDamageHex));
		Assert.Single(control.Counters(H(0, 5)));
		Assert.True(control.Counters(H(5, 8))[0].HasFlag(Counter.XHasBridge));
	}

	[Fact]
	public void CommandsOnTheEnemyStackAndDuringTheAITurnAreRefused()
	{
		// Tapping the spotted Egyptian infantry selects it; every item is refused over the hex (no bridge is near it).
		TapMap(7, 4);
		for (int item = 0; item < 8; item++)
			Command(item);
		for (int item = 0; item < 5; item++)
			Engineer(item);
		Assert.Equal(new[]
		{
			"Cannot change Rail Mode of units from other side",
			"Cannot damage rail using units from other side",
			"Cannot damage ferry using units from other side",
			"Cannot perform Recon Spotting using units from other side",
			"Cannot change on-foot mode of units from other side",
			"Cannot change Patrol status of units from other side",
			"Cannot remove units from other side",
			"No valid units with chemical or nuclear weapons have been selected",
			"Cannot do bridge operations with units from other side",
			"Cannot change units from other side",
			"Cannot change units from other side",
			"No valid bridge or AT ditch exists adjacent to current Hot Spot hex",
			"Cannot abandon bridge of units from other side",
		}, Toasts());
		Assert.Equal("Cannot abandon bridge of units from other side", Host.HexToast());
		Assert.Null(Dialog.Top);

		// On a side under A/I control the commands are refused with a centred toast.
		TapMap(2, 1);
		Game.SetAI(SideValue.XAlliedSide, true);
		Command(0);
		Host.Select(4);
		Assert.Null(Dialog.Top);
		Assert.Equal(new[] { "This turn is under A/I control", "This turn is under A/I control" }, Toasts());
		Assert.Equal("Cannot abandon bridge of units from other side", Host.HexToast());
		Assert.False(At(2, 1).HasFlag(Counter.XRailMode));
	}

	[Fact]
	public void OnlyTheRightEngineersBuildBridgesClearLayMinesAndDamage()
	{
		// B Engineer Company at (5,6) is no bridge engineer; the bridging companies neither clear, lay mines nor damage.
		TapMap(5, 6);
		Engineer(0);
		Assert.Null(Dialog.Top);
		Assert.Equal(new[] { "Only bridge engineers can build bridge" }, Toasts());
		Assert.False(At(5, 6).HasFlag(Counter.XBuilding));

		TapMap(5, 7);
		Engineer(1);
		Assert.False(At(5, 7).HasFlag(Counter.XClearingMines));
		Engineer(2);
		Assert.Equal(new[] { "Bridge laying units cannot lay mines" }, Toasts());
		Assert.False(At(5, 7).HasFlag(Counter.XLayingMines));
		bool wired = false;
		Assert.Equal("No valid engineer units have been selected for damage",
			Game.DamageX(new HexCoor(5, 7), new[] { 0 }, 1, DirectionValue.UpRightDir, ref wired));

		// A Engineer Company stands in a minefield: no mines on mines; once it has moved it can start nothing more.
		TapMap(5, 4);
		Engineer(2);
		Assert.Equal(new[] { "Cannot lay mines in existing minefield" }, Toasts());
		TapMap(5, 6);
		Engineer(3);
		Dialog.Top.Pick(0);  // the ditch
		Host.Resolve(2100);
		Host.Printed();
		Engineer(2);
		Assert.Equal(new[] { "Units which have moved or fired cannot initiate Laying Mines" }, Toasts());
		Assert.False(At(5, 6).HasFlag(Counter.XLayingMines));
	}

	[Fact]
	public void BridgeDirectionsAreTheUnbridgedRiverSidesAndNoneAwayFromTheRiver()
	{
		HexCoor bank = new HexCoor(5, 7);
		Assert.Equal(DirectionValue.UpRightDir | DirectionValue.DownRightDir, (DirectionValue)Game.StartBridge(bank, new[] { 0 }, 1).Value);
		// Once the company is building, it offers no direction any more; picking again stops the build.
		Assert.Equal("", Game.BridgeBuildX(bank, new[] { 0 }, 1, DirectionValue.UpRightDir));
		Assert.True(Game.StartBridge(bank, new[] { 0 }, 1).IsEmpty());
		TapMap(5, 7);
		Engineer(0);
		Assert.Null(Dialog.Top);
		Assert.False(At(5, 7).HasFlag(Counter.XBuilding));

		// Away from the river there is nothing to bridge.
		Assert.Equal("", Game.MoveX(bank, new HexCoor(4, 7), new[] { 0 }, 1));
		TapMap(4, 7);
		Engineer(0);
		Assert.Equal(new[] { "No valid location for bridge exists from current hex" }, Toasts());
	}
}
