/*
 * Checks and carries out the current side's unit actions on the hex map. These are moving a
 * selected stack into an adjacent hex or jumping helicopters over an enemy hex, Travel and Rail
 * Mode changes, bridge building and abandoning, digging in, mine laying and clearing, rail and
 * ferry damage, recon spotting, patrols, combining, restacking, turning, reinforcement placement
 * and removal. Most actions pair a private Can check, which stores failure text in Desc, with a
 * method that applies flags and costs to counters picked by position indices in one hex. Move
 * costs are computed once to validate and again to pay.
 */
using System;

// This file includes methods to move units, including Movement Phase,
// Reinforcement placement, Removal from play and related unit actions.

public class Move : Spotted {
	// Error messages.
	private const string MsgNoSelected     = "No units have been selected to move";
	private const string MsgMovePhase      = "Cannot move units unless in Movement Phase";
	private const string MsgOtherSide      = "Cannot move units from other side";
	private const string MsgNonAdjacent    = "Cannot move units to non-adjacent hex";
	private const string MsgEnemyUnits     = "Cannot move into hex containing enemy units";
	private const string MsgMaxStacking    = "Movement exceeds maximum stacking limitation";
	private const string MsgMaxTowed       = "Movement exceeds maximum towed gun stacking limitation";
	private const string MsgEnemyZOC       = "Cannot move units from enemy ZOC to enemy ZOC";
	private const string MsgOffMap         = "Cannot move off map";
	private const string MsgNoMove         = "Unit is not allowed to make requested move";
	private const string MsgExceeded       = "Movement allowance exceeded";
	private const string MsgNoRouted       = "Routed unit cannot move closer to enemy";
	private const string MsgNoFixed        = "Fixed unit cannot move";
	private const string MsgChangeOther    = "Cannot change units from other side";
	private const string MsgNoRemove       = "No units have been selected to remove";
	private const string MsgRemoveMove     = "Cannot remove units unless in Movement Phase";
	private const string MsgRemoveOther    = "Cannot remove units from other side";
	private const string MsgRemoveExit     = "Units are not on a valid exit hex";
	private const string MsgRemoveFixed    = "Fixed unit cannot be removed";
	private const string MsgNoFacing       = "No units have been selected to change facing";
	private const string MsgFacingOther    = "Cannot change facing of units from other side";
	private const string MsgNoTravel       = "No units have been selected to change Travel Mode";
	private const string MsgTravelOther    = "Cannot change Travel Mode of units from other side";
	private const string MsgPlaceEnemy     = "Cannot place unit with enemy units";
	private const string MsgPlaceFriendly  = "Cannot place unit near friendly units";
	private const string MsgNotMixed       = "Cannot mix units from different sides in same hex";
	private const string MsgPlaceMax       = "Placement exceeds maximum stack limitation";
	private const string MsgNoForward      = "No units have been selected to move forward";
	private const string MsgOtherFor       = "Cannot move units from other side forward";
	private const string MsgNoBackward     = "No units have been selected to move backward";
	private const string MsgOtherBack      = "Cannot move units from other side backward";
	private const string MsgNoMode         = "Unit must be in Travel Mode to move";
	private const string MsgNoTerrain      = "Unit is blocked by terrain";
	private const string MsgFromTerrain    = "Unit cannot move from terrain";
	private const string MsgNoSide         = "Unit is blocked by hexside";
	private const string MsgNoBridge       = "Unit cannot cross river hexside";
	private const string MsgGoodBridge     = "Bridge cannot support unit";
	private const string MsgNoBridgeEng    = "Only bridge engineers can build bridge";
	private const string MsgEngineerBunker = "Only non-bridge engineers can build bunkers";
	private const string MsgNoBunker       = "Bunkers cannot be made in this scenario";
	private const string MsgDisBridge      = "Disrupted or Broken units cannot build bridge";
	private const string MsgMoveBridge     = "Unit does not have enough Movement Points to build Bridge";
	private const string MsgNoBuilding     = "Units building or maintaining bridge cannot move away from bridge";
	private const string MsgNoPlotted      = "Artillery with plotted firing orders cannot move";
	private const string MsgBuildTurn      = "Units building or maintaining bridge cannot turn";
	private const string MsgFacingTurn     = "Units with facing cannot turn";
	private const string MsgNoRiver        = "No valid location for bridge exists from current hex";
	private const string MsgTravelBridge   = "Units in Travel or Rail Mode cannot build bridge";
	private const string MsgBridgeTravel   = "Units building bridge cannot change Travel Mode";
	private const string MsgModeBridge     = "Unit must be in Travel Mode to use bridge or ford";
	private const string MsgTravelTerrain  = "Unit cannot deploy in current terrain";
	private const string MsgTravelRail     = "Unit in Rail Mode cannot change Travel Mode";
	private const string MsgTravelMove     = "Unit can only change Travel Mode in Movement Phase";
	private const string MsgShipTravel     = "Ships do not have a Travel Mode";
	private const string MsgRailNoTravel   = "Rail units do not have a Travel Mode";
	private const string MsgDiggingMine    = "Cannot initiate Diggging-In in hex with mines or obstacles";
	private const string MsgDiggingMove    = "Unit can only change Digging-In in Movement Phase";
	private const string MsgNoDigging      = "No units have been selected to change Digging-In";
	private const string MsgDiggingOther   = "Cannot change Digging-In of units from other side";
	private const string MsgDiggingAlready = "Cannot initiate Digging-In in hex with fortifications";
	private const string MsgShipDigging    = "Ships cannot initiate Digging-In";
	private const string MsgHQDigging      = "Head-Quarters cannot initiate Digging-In";
	private const string MsgBridgeDigging  = "Units making bridge cannot initiate Digging-In";
	private const string MsgTravelDigging  = "Units in Travel or Rail Mode cannot initiate Digging-In";
	private const string MsgMoveDigging    = "Units which have moved or fired cannot initiate Digging-In";
	private const string MsgDisruptDigging = "Units which are Disrupted or Broken cannot initiate Digging-In";
	private const string MsgDiggingFrozen  = "Cannot initiate Digging-In under Frozen Conditions";
	private const string MsgRailMove       = "Unit can only change Rail Mode in Movement Phase";
	private const string MsgNoRail         = "No units have been selected to change Rail Mode";
	private const string MsgRailOther      = "Cannot change Rail Mode of units from other side";
	private const string MsgRailHex        = "Can only change to Rail Mode in hex containing valid rail line";
	private const string MsgBridgeRail     = "Units building bridge cannot change Rail Mode";
	private const string MsgRailTerrain    = "Unit cannot deploy in current terrain";
	private const string MsgRailCapacity   = "Rail capacity exceeded";
	private const string MsgNoRailExists   = "Valid rail line does not exist in selected direction";
	private const string MsgNoRailMove     = "Stacking in destination hex exceeds rail capacity";
	private const string MsgBrokenRail     = "Broken units cannot use Rail Mode";
	private const string MsgBrokenEnemy    = "Broken units cannot move closer to enemy units";
	private const string MsgRailDamage     = "Rail line has been damaged";
	private const string MsgRailDamageMove   = "Units can only damage rail in Movement Phase";
	private const string MsgNoRailDamage     = "No units have been selected to damage rail";
	private const string MsgRailDamageOther  = "Cannot damage rail using units from other side";
	private const string MsgRailDamageHex    = "Can only damage rail in hex containing valid rail line";
	private const string MsgValidDamageRail  = "No valid units have been selected to damage rail";
	private const string MsgRailDamageMode   = "Cannot damage rail in hex with units in Rail Mode";
	private const string MsgNoCombine        = "No units have been selected to Combine/Breakdown";
	private const string MsgCombineOther     = "Cannot Combine/Breakdown units from other side";
	private const string MsgCantCombine      = "Units cannot be combined";
	private const string MsgFixedRail        = "Fixed units cannot change Rail Mode";
	private const string MsgRailMode         = "Unit must be in Rail Mode to move";
	private const string MsgReconMove        = "Can only perform Recon Spotting in Movement Phase";
	private const string MsgNoRecon          = "No units have been selected to perform Recon Spotting";
	private const string MsgReconOther       = "Cannot perform Recon Spotting using units from other side";
	private const string MsgNotRecon         = "Selected unit is not a Recon unit";
	private const string MsgReconAllow       = "Unit does not have enough Movement Points to perform Recon Spotting";
	private const string MsgToShore          = "Ships cannot move adjacent to ground hexes";
	private const string MsgImpassible       = "Cannot move into Impassible hex";
	private const string MsgLayingMove       = "Unit can only change Laying Mines in Movement Phase";
	private const string MsgNoLaying         = "No units have been selected for Laying Mines";
	private const string MsgNoLayMines       = "Cannot lay mines in existing minefield";
	private const string MsgMoveLaying       = "Units which have moved or fired cannot initiate Laying Mines";
	private const string MsgNoDitch          = "Unit cannot cross Anti-Tank Ditch";
	private const string MsgNoWall           = "Unit cannot cross Wall";
	private const string MsgNoFlying         = "Helicopters must be in Travel Mode to move";
	private const string MsgNoMoveTravel     = "Units with no movement factor cannot change Travel Mode";
	private const string MsgNoMovement       = "Unit is not capable of movement";
	private const string MsgSupplyDigging    = "Supply Units cannot initiate Digging-In";
	private const string MsgDemolitionDigging= "Demolition Units cannot initiate Digging-In";
	private const string MsgFootOther        = "Cannot change on-foot mode of units from other side";
	private const string MsgBridgeWater      = "Cannot unbuild bridge while on bridge";
	private const string MsgNoPontoon        = "Pontoon Bridges cannot be built by this side";
	private const string MsgBridgeOther      = "Cannot do bridge operations with units from other side";
	private const string MsgBridgeMine       = "Bridge laying units cannot lay mines";
	private const string MsgNoWiredBridge    = "Wiring of bridges is controlled by Wired-Bridge feature";
	private const string MsgOneFerry         = "Only one unit can use Ferry per turn";
	private const string MsgCombinedFerry    = "Combined units cannot use Ferry";
	private const string MsgUsedFerry        = "Ferry has already been used this turn";
	private const string MsgFerryDamageMove  = "Units can only damage ferry in Movement Phase";
	private const string MsgNoFerryDamage    = "No units have been selected to damage ferry";
	private const string MsgFerryDamageOther = "Cannot damage ferry using units from other side";
	private const string MsgValidDamageFerry = "No valid units have been selected to damage ferry";
	private const string MsgFerryDamageHex   = "Can only damage ferry in hex containing ferry";
	private const string MsgRailExceed       = "Stacking exceeded in given hex preventing Rail Mode changes";
	private const string MsgPatrolOther      = "Cannot change Patrol status of units from other side";
	private const string MsgPatrolAllow      = "Unit does not have enough Movement Points to change Patrol status";
	private const string MsgNotPatrol        = "Unit is not capable of Patrolling";
	private const string MsgNoPatrol         = "No units have been selected to change Patrolling";
	private const string MsgPatrolMove       = "Can only change Patrol status in Movement Phase";
	private const string MsgNoHasBridge      = "Unit does not have a bridge";
	private const string MsgAbandonMove      = "Bridge may only be abandoned in the Movement Phase";
	private const string MsgNoAbandon        = "No units have been selected to abandon bridge";
	private const string MsgAbandonOther     = "Cannot abandon bridge of units from other side";
	private const string MsgNoBridgeAbandon  = "Unit does not have a built bridge to abandon";
	private const string MsgAbandonWater     = "Cannot abandon bridge while on it";
	private const string MsgNoBigAbandon     = "Cannot abandon pontoon bridge";
	private const string MsgNoLayingMines    = "Mine laying not allowed";
	private const string MsgTravelTowed      = "Change from Travel Mode exceeds Towed Gun Limitation";
	private const string MsgRailTowed        = "Change from Rail Mode exceeds Towed Gun Limitation";
	// Descriptive reason for move error.
	private string Desc = "";
	// Selection of 1 value from n.
	private Clash.Selection _pick = new Clash.Selection();
	/// <summary>
	/// Scratch index buffer that CombineAll(hex, idx) fills with the stack positions of a leader
	/// and its partners before calling Combine; it holds up to 128 indices and is reused on every
	/// call.
	/// </summary>
	private int[] _position = new int[128];
	// HexCoor work variable
	private HexCoor _thex = new HexCoor(-1, -1);

	// Movement multiple charged for ferry and large ferry crossings.
	private const int XVSTMultiple = 20;
	public Move(Clash.FileOpener file_open) : base(file_open) {
	}
	public string TravelModeX(HexCoor hex, int[] position, int number) {
		if (!TravelModeI(hex, position, number)) {
			return Desc;
		}
		return "";
	}
	/// <summary>
	/// The whole selection is checked before anything changes, so one unfit unit rejects the
	/// request for all, and the first failing rule decides Desc. The phase is enforced only when
	/// the XOptManualDF option is on.
	/// </summary>
	private bool CanTravelMode(HexCoor hex, int[] position, int number) {
		// Can Travel Mode with Move and not Movement Phase.
		if (HasOption(XOptManualDF) && (Now.CurrentPhase() != PhaseValue.XMovePhase)) {
			Desc = MsgTravelMove;
			return false;
		}
		// No units selected.
		if (number == 0) {
			Desc = MsgNoTravel;
			return false;
		}
		// Unit blocked by other side.
		if (TopSide(hex) != Now.CurrentSide()) {
			Desc = MsgTravelOther;
			return false;
		}
		// Unit blocked by towed gun limitation.
		int lim = _pdata.TowedLimitation();
		int sel = TotalTowedTravelSelected(hex, position, number);
		if (lim != 0 && sel > 0 && sel + TotalTowed(hex) > lim) {
			Desc = MsgTravelTowed;
			return false;
		}
		for (int loop = 0; loop < number; loop++) {
			Counter counter = Counters(hex)[position[loop]];
			UnitItem unit = counter.Unit;
			if (unit.Class == ClassValue.XNavalClass) {
				Desc = MsgShipTravel;
				return false;
			}
			if (unit.Class == ClassValue.XRailClass) {
				Desc = MsgRailNoTravel;
				return false;
			}
			// XRubbleHex on a counter is the Travel Mode flag that TravelMode toggles; zero-speed
			// units may leave Travel Mode but not enter it, unless they are supply units.
			if (unit.Speed == 0 && !counter.HasFlag(Parm.XRubbleHex) &&
			unit.Type != TypeValue.XSupplyType) {
				Desc = MsgNoMoveTravel;
				return false;
			}
			// Paying units need TravelModeCost still in their allowance, because
			// PayTravelModeCosts charges before the mode is toggled.
			if (ShouldPayTravel(counter) && !HasTravelModeCost(counter)) {
				Desc = MsgExceeded;
				return false;
			}
			// An engineer carrying XClearedHex is busy with a bridge (CanMoveMode reads the flag
			// the same way) and cannot switch.
			if (counter.HasFlag(Parm.XClearedHex) && unit.Type == TypeValue.XEngineerType) {
				Desc = MsgBridgeTravel;
				return false;
			}
			// Leaving Travel Mode needs terrain the unit can stand in; MoveCostX of 0 means the
			// hex is closed to its class, and gun-strength units are exempt.
			if (counter.HasFlag(Parm.XRubbleHex) && MoveCostX(counter, hex) == 0 &&
			unit.StrengthOf() != StrengthValue.XGunStrength) {
				Desc = MsgTravelTerrain;
				return false;
			}
			// XDemolitionHex is the Rail Mode flag toggled by RailMode; units in Rail Mode cannot
			// change Travel Mode.
			if (counter.HasFlag(Parm.XDemolitionHex)) {
				Desc = MsgTravelRail;
				return false;
			}
		}
		return true;
	}
	/// <summary>
	/// Runs before TravelMode, so ShouldPayTravel and TravelModeCost see each unit's mode before
	/// the switch. Non-paying units leaving Travel Mode under XOptManualDF, helicopters excepted,
	/// get XWiredBridgeHex instead, a flag that IsDeployed treats as not deployed.
	/// </summary>
	private void PayTravelModeCosts(HexCoor hex, int[] position, int number) {
		for (int loop = 0; loop < number; loop++) {
			Counter counter = Counters(hex)[position[loop]];
			UnitItem unit = counter.Unit;
			if (ShouldPayTravel(counter)) {
				counter.PayMovement(TravelModeCost(counter));
			} else if (HasOption(XOptManualDF) && counter.HasFlag(Parm.XRubbleHex) &&
			unit.Class != ClassValue.XHelicopterClass) {
				counter.AddFlag(Parm.XWiredBridgeHex);
			}
			counter.AddFlag(Parm.XMoved);
			// Any mode change drops the bridge-complete scratch and XBridgeDamageHex, which
			// DiggingInI toggles as the digging-in marker.
			counter.DelScratch(Parm.w_XBridgeComplete);
			counter.DelFlag(Parm.XBridgeDamageHex);
			if (ShouldSetup(counter)) {
				counter.AddFlag(Parm.XMustSetupBattle);
			}
		}
	}
	/// <summary>
	/// Rules are tried in order, so the Must Travel and older-rules cavalry rules, which charge
	/// only on entering Travel Mode, win over the zero-speed exemption; e.g. a zero-speed Must
	/// Travel unit still pays to enter.
	/// </summary>
	private bool ShouldPayTravel(Counter counter) {
		UnitItem unit = counter.Unit;
		// Must Travel units pay to enter Travel Mode.
		if (unit.MustTravel() && !counter.HasFlag(Parm.XRubbleHex)) {
			return true;
		}
		// Exception for Middle Ages.
		if (Misc.IsOlder() && unit.IsCavalry() &&
		!counter.HasFlag(Parm.XRubbleHex)) {
			return true;
		}
		// Units with 0 movement pay nothing.
		if (unit.Speed == 0) {
			return false;
		}
		// Leaving Travel Mode costs unless Move option.
		if (counter.HasFlag(Parm.XRubbleHex) && !HasOption(XOptManualDF)) {
			return true;
		}
		switch (unit.Type) {
		case TypeValue.XHvyArtilleryType:
		case TypeValue.XSiegeGunType:
			return true;
		default:
			break;
		}
		return false;
	}
	/// <summary>
	/// Toggles XRubbleHex for each selected unit that is neither rail class nor in Rail Mode, and
	/// rescales used movement so the unused fraction of the allowance carries over to the new
	/// allowance.
	/// </summary>
	private void TravelMode(HexCoor hex, int[] position, int number) {
		for (int loop = 0; loop < number; loop++) {
			Counter counter = Counters(hex)[position[loop]];
			UnitItem unit = counter.Unit;
			if (unit.Class != ClassValue.XRailClass &&
			!counter.HasFlag(Parm.XDemolitionHex)) {
				int old_total = Allowance(counter);
				int old = old_total - counter.Movement;
				if (counter.HasFlag(Parm.XRubbleHex)) {
					counter.DelFlag(Parm.XRubbleHex);
				} else {
					counter.AddFlag(Parm.XRubbleHex);
					counter.DelFlag(Parm.XRadiationHex);
					counter.DelFlag(Parm.XPlottedAxisHex);
					// only older methodolgy costs HQ.
					if (Misc.IsOlder() && unit.IsHQ()) {
						counter.AddFlag(Parm.XValHQCost);
					}
				}
				counter.DelFlag(Parm.XClearedHex);
				// Switching mode cancels bridge building or plotted fire and clears the plotted
				// target.
				counter.Plotted = new HexCoor(-1, -1);
				int new_total = Allowance(counter);
				// Example: allowance 12 with 4 used leaves 8; if the new allowance is 24, the
				// remaining becomes 8*24/12 = 16, so Movement is set to 24-16 = 8. A zero old
				// allowance marks the whole new allowance as used.
				int new_mov = old_total != 0 ? old * new_total / old_total : 0;
				counter.Movement = new_total - new_mov;
			}
		}
	}
	public string RailModeX(HexCoor hex, int[] position, int number) {
		if (!RailModeI(hex, position, number)) {
			return Desc;
		}
		return "";
	}
	/// <summary>
	/// Movement must be untouched (0) because entering or leaving Rail Mode costs the whole
	/// allowance in PayRailModeCosts; one failing unit rejects the whole selection.
	/// </summary>
	private bool CanRailMode(HexCoor hex, int[] position, int number) {
		// Can Rail Mode change Move and not Movement Phase.
		if (HasOption(XOptManualDF) && (Now.CurrentPhase() != PhaseValue.XMovePhase)) {
			Desc = MsgRailMove;
			return false;
		}
		// No units selected.
		if (number == 0) {
			Desc = MsgNoRail;
			return false;
		}
		// Unit blocked by other side.
		SideValue top_side = TopSide(hex);
		if (top_side != Now.CurrentSide()) {
			Desc = MsgRailOther;
			return false;
		}
		// Unit blocked by non-rail hex.
		if (!HasRail(hex)) {
			Desc = MsgRailHex;
			return false;
		}
		// Unit blocked by stack exceeding rail.
		if (TotalStack(hex, true) > _pdata.MaxStack()) {
			Desc = MsgRailExceed;
			return false;
		}
		// Unit blocked by towed gun limitation.
		int lim = _pdata.TowedLimitation();
		int sel = TotalTowedRailSelected(hex, position, number);
		if (lim != 0 && sel > 0 && sel + TotalTowed(hex) > lim) {
			Desc = MsgRailTowed;
			return false;
		}
		// Unit blocked by rail capacity.
		int hypo = RailUsage(top_side);
		for (int loop = 0; loop < number; loop++) {
			Counter counter = Counters(hex)[position[loop]];
			UnitItem unit = counter.Unit;
			if (counter.Movement != 0) {
				Desc = MsgExceeded;
				return false;
			}
			if (counter.HasFlag(Parm.XFixed)) {
				Desc = MsgFixedRail;
				return false;
			}
			// Busy building bridge cannot change rail mode.
			if (counter.HasFlag(Parm.XClearedHex) && unit.Type == TypeValue.XEngineerType) {
				Desc = MsgBridgeRail;
				return false;
			}
			// Unit cannot deploy in given terrain.
			if (counter.HasFlag(Parm.XDemolitionHex) && MoveCostX(counter, hex) == 0 &&
			unit.Class != ClassValue.XRailClass) {
				Desc = MsgRailTerrain;
				return false;
			}
			// Broken units cannot enter rail mode.
			if (counter.HasFlag(Parm.XFortHex) && !counter.HasFlag(Parm.XDemolitionHex)) {
				Desc = MsgBrokenRail;
				return false;
			}
			if (unit.Class != ClassValue.XRailClass) {
				if (counter.HasFlag(Parm.XDemolitionHex)) {
					--hypo;
				} else {
					if (hypo + 1 > _pdata.RailCapacity(top_side)) {
						Desc = MsgRailCapacity;
						return false;
					}
					++hypo;
				}
			}
		}
		return true;
	}
	/// <summary>
	/// Toggles XDemolitionHex. Entering also sets Travel Mode, but leaving clears Travel Mode only
	/// for rail-class units, so other units come out of Rail Mode still in Travel Mode.
	/// </summary>
	private void RailMode(HexCoor hex, int[] position, int number) {
		for (int loop = 0; loop < number; loop++) {
			Counter counter = Counters(hex)[position[loop]];
			UnitItem unit = counter.Unit;
			if (counter.HasFlag(Parm.XDemolitionHex)) {
				counter.DelFlag(Parm.XDemolitionHex);
				if (unit.Class == ClassValue.XRailClass) {
					counter.DelFlag(Parm.XRubbleHex);
				}
			} else {
				counter.AddFlag(Parm.XDemolitionHex);
				counter.AddFlag(Parm.XRubbleHex);
				counter.DelFlag(Parm.XRadiationHex);
				counter.DelFlag(Parm.XPlottedAxisHex);
				// only older methodolgy costs HQ.
				if (Misc.IsOlder() && unit.IsHQ()) {
					counter.AddFlag(Parm.XValHQCost);
				}
			}
			counter.DelFlag(Parm.XClearedHex);
			counter.Plotted = new HexCoor(-1, -1);
		}
	}
	/// <summary>
	/// Runs after RailMode, so the XDemolitionHex test sees the new mode: a unit that has just left
	/// Rail Mode under XOptManualDF gets XWiredBridgeHex. Each unit is charged its whole allowance,
	/// whichever way it switched.
	/// </summary>
	private void PayRailModeCosts(HexCoor hex, int[] position, int number) {
		for (int loop = 0; loop < number; loop++) {
			Counter counter = Counters(hex)[position[loop]];
			counter.PayMovement(Allowance(counter));
			if (HasOption(XOptManualDF) && !counter.HasFlag(Parm.XDemolitionHex)) {
				counter.AddFlag(Parm.XWiredBridgeHex);
			}
			// Unit used up.
			counter.AddFlag(Parm.XMoved);
			counter.DelScratch(Parm.w_XBridgeComplete);
			counter.DelFlag(Parm.XBridgeDamageHex);
			counter.DelFlag(Parm.XValDigging);
			if (ShouldSetup(counter)) {
				counter.AddFlag(Parm.XMustSetupBattle);
			}
		}
	}
	/// <summary>
	/// Same contract as TravelModeX, for rail damage.
	/// </summary>
	public string DamageRailX(HexCoor hex, int[] position, int number) {
		if (!DamageRailI(hex, position, number)) {
			return Desc;
		}
		return "";
	}
	/// <summary>
	/// The hex rules come first. After them the action is allowed once any single selected unit
	/// passes CanDamageRail(counter), so ineligible units in the selection do not block it.
	/// </summary>
	private bool CanDamageRail(HexCoor hex, int[] position, int number) {
		// Can Rail Damage with Move and not Movement Phase.
		if (HasOption(XOptManualDF) && (Now.CurrentPhase() != PhaseValue.XMovePhase)) {
			Desc = MsgRailDamageMove;
			return false;
		}
		// No units selected.
		if (number == 0) {
			Desc = MsgNoRailDamage;
			return false;
		}
		// Unit blocked by other side.
		SideValue top_side = TopSide(hex);
		if (top_side != Now.CurrentSide()) {
			Desc = MsgRailDamageOther;
			return false;
		}
		// Unit blocked by non-rail hex.
		if (!HasRail(hex) || HasHexFlag(hex, Parm.XRailDamageHex)) {
			Desc = MsgRailDamageHex;
			return false;
		}
		// Unit blocked by rail units in location.
		if (HasRailMode(hex)) {
			Desc = MsgRailDamageMode;
			return false;
		}
		for (int loop = 0; loop < number; loop++) {
			Counter counter = Counters(hex)[position[loop]];
			UnitItem unit = counter.Unit;
			if (CanDamageRail(counter)) {
				return true;
			}
		}
		Desc = MsgValidDamageRail;
		return false;
	}
	/// <summary>
	/// Per-unit eligibility, also used for ferry damage. Under Misc.IsOlder only engineers qualify,
	/// and partisans, broken units (XFortHex), units with XClearedHex or XRailDamageHex, and units
	/// without ActionCost left are excluded. Example: allowance 10, Movement 7 and ActionCost 4
	/// give 11 &gt; 10, so the unit fails.
	/// </summary>
	private bool CanDamageRail(Counter counter) {
		UnitItem unit = counter.Unit;
		if (Misc.IsOlder() && unit.Type != TypeValue.XEngineerType) {
			return false;
		}
		if (unit.Type == TypeValue.XPartisanType ||
		counter.HasFlag(Parm.XFortHex | Parm.XClearedHex | Parm.XRailDamageHex) ||
		(counter.Movement + ActionCost(counter) > Allowance(counter))) {
			return false;
		}
		return true;
	}
	/// <summary>
	/// Only the first eligible unit in selection order pays ActionCost and loses bridge building or
	/// plotted fire; the hex flag is set after the loop, and CanDamageRail(hex, ...) has already
	/// required that such a unit exists.
	/// </summary>
	private void DamageRail(HexCoor hex, int[] position, int number) {
		for (int loop = 0; loop < number; loop++) {
			Counter counter = Counters(hex)[position[loop]];
			if (CanDamageRail(counter)) {
				counter.PayMovement(ActionCost(counter));
				counter.DelFlag(Parm.XClearedHex);
				counter.Plotted = new HexCoor(-1, -1);
				break;
			}
		}
		AddHexFlag(hex, Parm.XRailDamageHex);
	}
	public string DamageFerryX(HexCoor hex, int[] position, int number) {
		if (!DamageFerryI(hex, position, number)) {
			return Desc;
		}
		return "";
	}
	private bool CanDamageFerry(HexCoor hex, int[] position, int number) {
		// Can Ferry Damage with Move and not Movement Phase.
		if (HasOption(XOptManualDF) && (Now.CurrentPhase() != PhaseValue.XMovePhase)) {
			Desc = MsgFerryDamageMove;
			return false;
		}
		// No units selected.
		if (number == 0) {
			Desc = MsgNoFerryDamage;
			return false;
		}
		// Unit blocked by other side.
		SideValue top_side = TopSide(hex);
		if (top_side != Now.CurrentSide()) {
			Desc = MsgFerryDamageOther;
			return false;
		}
		// Unit blocked by hex without ferry.
		if (FerryHas(hex).IsEmpty()) {
			Desc = MsgFerryDamageHex;
			return false;
		}
		for (int loop = 0; loop < number; loop++) {
			Counter counter = Counters(hex)[position[loop]];
			UnitItem unit = counter.Unit;
			if (CanDamageRail(counter)) {
				return true;
			}
		}
		Desc = MsgValidDamageFerry;
		return false;
	}
	/// <summary>
	/// Mirrors DamageRail: the first eligible unit pays, then the hex's ferry directions and
	/// used-ferry directions are both emptied, which removes the ferry.
	/// </summary>
	private void DamageFerry(HexCoor hex, int[] position, int number) {
		for (int loop = 0; loop < number; loop++) {
			Counter counter = Counters(hex)[position[loop]];
			if (CanDamageRail(counter)) {
				counter.PayMovement(ActionCost(counter));
				counter.DelFlag(Parm.XClearedHex);
				counter.Plotted = new HexCoor(-1, -1);
				break;
			}
		}
		SetFerryHas(hex, new DirectionSet(0));
		SetFerryUse(hex, new DirectionSet(0));
	}
	/// <summary>
	/// count and hex come back filled by PlaceI with the number of counters placed, their indices
	/// in position, and the hex they landed in, which can differ from the scheduled location after
	/// scatter.
	/// </summary>
	public string Place(Reinforce reinforce, int[] position, ref int count, ref HexCoor hex) {
		if (!PlaceI(reinforce, position, ref count, ref hex)) {
			return Desc;
		}
		return "";
	}
	/// <summary>
	/// Places one counter with only the side-mixing and stacking checks and charges no movement;
	/// boundary hexes skip the stacking check.
	/// </summary>
	public string PlaceCounterX(Counter counter, HexCoor hex) {
		UnitItem unit = counter.Unit;
		// Cannot mix sides in one hex.
		if (counter.Side() == Misc.OtherSide(TopSide(hex))) {
			return MsgNotMixed;
		}
		// Cannot stack above limits.
		bool is_naval = unit.Class == ClassValue.XNavalClass;
		bool is_flying = IsFlying(counter);
		// Boundary hexes always OK.
		if (!IsBoundaryHex(hex) &&
		IsOverstacked(1, StackValue(counter), hex, is_naval, is_flying)) {
			return MsgPlaceMax;
		}
		PlaceCounter(counter, hex);
		return "";
	}
	/// <summary>
	/// Terrain cost to enter 'to', with 0 meaning the terrain is closed to the unit. Flying
	/// helicopters pay a flat 4 except over water; landed ones and on-foot units use foot costs.
	/// Rubble triples the base, chemicals add half the allowance, an unpenetrated obstacle or
	/// congestion costs the whole allowance, and a penetrated obstacle adds a quarter for units not
	/// in Travel Mode. Example with allowance 12: base 2 in rubble gives 6, and a chemical adds 6
	/// more for 12.
	/// </summary>
	public int MoveCostX(Counter counter, HexCoor to) {
		UnitItem unit = counter.Unit;
		ClassValue unit_class = unit == null ? ClassValue.XFootClass : unit.Class;	
		Terrain the_ground = Ground(to);
		if (unit_class == ClassValue.XHelicopterClass) {
			if (IsFlying(counter)) {
				if (the_ground == Terrain.XWaterHex) {
					return 0;
				}
				return 4;
			}
			unit_class = ClassValue.XFootClass;
		}
		// Dismounted units switch to foot costs only where their own class may enter; where their
		// class cost is 0 they keep it, so the hex stays closed.
		if ((IsDismounted(counter)
		&& _pdata.MoveCost(the_ground, unit_class) != 0)
		|| counter.HasFlag(Parm.XOnFoot)) {
			unit_class = ClassValue.XFootClass;
		}
		int cost = _pdata.MoveCost(the_ground, unit_class);
		if (cost == 0) {
			return 0;
		}
		if (HasHexFlag(to, Parm.XRubbleHex)) {
			cost *= 3;
		}
		int allow = Allowance(counter);
		if (HasChemical(to)) {
			cost += allow / 2;
		}
		if (HasObstacle(to)) {
			if (!HasHexFlag(to, Parm.XPenetratedHex)) {
				cost = allow;
			} else if (!counter.HasFlag(Parm.XRubbleHex)) {
				cost += allow / 4;
			}
		}
		if (HasCongestion(to)) {
			cost = allow;
		}
		return cost;
	}
	/// <summary>
	/// Weather multiplier in percent for the unit's class under the current Condition, doubled in a
	/// storm; e.g. 150 becomes 300, so a base cost of 2 becomes 6 in GroundCost.
	/// </summary>
	private int MoveModX(Counter counter) {
		UnitItem unit = counter.Unit;
		ClassValue unit_class = unit == null ? ClassValue.XFootClass : unit.Class;
		if (IsDismounted(counter)) {
			unit_class = ClassValue.XFootClass;
		}
		ConditionValue weather = Condition;
		int mult = _pdata.MoveMod(weather, unit_class);
		if (IsStorm) {
			mult *= 2;
		}
		return mult;
	}
	/// <summary>
	/// Callers treat -1 as an uncrossable side. Dismounted units take the foot cost only when their
	/// class cost is positive, so a class cost of 0 or -1 stays as it is.
	/// </summary>
	private int MoveSideX(Counter counter, HexSide side) {
		UnitItem unit = counter.Unit;
		ClassValue unit_class = unit == null ? ClassValue.XFootClass : unit.Class;
		if (unit_class == ClassValue.XHelicopterClass && !IsFlying(counter)) {
			unit_class = ClassValue.XFootClass;
		}
		if (counter.HasFlag(Parm.XOnFoot)) {
			unit_class = ClassValue.XFootClass;
		}
		int cost = _pdata.MoveSide(side, unit_class);
		if (cost > 0 && IsDismounted(counter)) {
			cost = _pdata.MoveSide(side, ClassValue.XFootClass);
		}
		return cost;
	}
	/// <summary>
	/// Cross-country cost into the adjacent hex 'to', returning 0 with Desc set when the move is
	/// barred. Shore rules come first: a unit crossing between water and land by boat, with no road
	/// on the water hex, pays its whole allowance.
	/// </summary>
	private int GroundCost(Counter counter, HexCoor from, HexCoor to) {
		UnitItem unit = counter.Unit;
		ClassValue unit_class = unit == null ? ClassValue.XFootClass : unit.Class;	
		if (IsDismounted(counter)) {
			unit_class = ClassValue.XFootClass;
		}
		// Can't go adjacent to shore.
		if (IsShip(counter) && IsShoreHex(to)) {
			Desc = MsgToShore;
			return 0;
		}
		// Can't move from zero cost except on road/past ferry/boatlift/pontoon.
		if (MoveCostX(counter, from) == 0 && !HasRoadSide(from, to) &&
		!CanBoat(counter, from, to) && !HasBigFerryTo(from, to) &&
		!HasPontoonBridge(from, to) && !HasPontoonBridge(to, from)) {
			Desc = MsgFromTerrain;
			return 0;
		}
		// If moving to shore from water (with boat) can move all.
		if (Ground(from) == Terrain.XWaterHex && Ground(to) != Terrain.XWaterHex &&
		!HasRoad(from) && MoveCostX(counter, from) == 0) {
			return Allowance(counter);
		}
		// If moving from shore to water (with boat) can move all.
		if (Ground(from) != Terrain.XWaterHex && Ground(to) == Terrain.XWaterHex &&
		!HasRoad(to) && CanBoat(counter, from, to)) {
			return Allowance(counter);
		}
		// Basic movement terrain cost.
		int cost = MoveCostX(counter, to);
		if (cost == 0) {
			Desc = MsgNoTerrain;
			return 0;
		}
		// Change by conditions/weather modifier.
		int mult = MoveModX(counter);
		// Terrain and each hexside cost are scaled by the weather percentage separately with
		// integer division; e.g. cost 3 at 150 gives 4, not 4.5.
		cost = cost * mult / 100;
		DirectionValue dir = Direction.FromTo(from, to);
		// Only add bridgeside costs if no bridge/rail connection.
		if (!CanBridgeMove(counter, from, to)) {
			// Tank ditches and walls.
			if (TankDitch(from).Has(dir)) {
				// BridgeDamage marks ditch edges that have been breached.
				DirectionSet broken = BridgeDamage(from);
				// A damaged ditch side is crossed at trail cost, and an intact one at gully
				// cost. A -1 means it cannot be crossed.
				int side_cost = MoveSideX(counter, broken.Has(dir) ?
				HexSide.XTrailSide : HexSide.XGullySide);
				if (side_cost == -1) {
					Desc = Misc.IsOlder() ? MsgNoWall : MsgNoDitch;
					return 0;
				}
				side_cost = side_cost * mult / 100;
				cost += side_cost;
			}
			// Every non-road hexside type present on this edge, recorded from either hex, adds its
			// own cost. An uncrossable side fails the move, except for commandos outside older
			// rules, who pay their whole allowance for it.
			DirectionValue other = Direction.Other(dir);
			for (int loop = 0; loop < Hex.NumberSides; loop++) {
				HexSide side = (HexSide)loop;
				if (Hex.IsRoadSide(side)) {
					continue;
				}
				if (!Sides(from, side).Has(dir) && !Sides(to, side).Has(other)) {
					continue;
				}
				int side_cost = MoveSideX(counter, side);
				if (side_cost == -1) {
					if (unit.Type == TypeValue.XCommandoType && !Misc.IsOlder()) {
						side_cost = Allowance(counter);
					} else {
						Desc = MsgNoSide;
						return 0;
					}
				}
				side_cost = side_cost * mult / 100;
				cost += side_cost;
			}
		} else if (Sides(from, HexSide.XFordSide).Has(dir)) {
			// No other bridge-like cost.
			cost += _pdata.MoveSide(HexSide.XFordSide, unit_class);
		}
		return cost;
	}
	/// <summary>
	/// Decides whether road rates apply: the unit must be in Travel Mode, the destination free of
	/// congestion and impassible terrain and without a damaged bridge, and the edge must carry a
	/// road, bridge, pontoon or large ferry. how_much is the TotalNonSelected figure the callers
	/// pass.
	/// </summary>
	public bool CanRoad(Counter counter, HexCoor from, HexCoor to, int how_many, int how_much) {
		UnitItem unit = counter.Unit;
		// Must be in Travel Mode.
		if (!counter.HasFlag(Parm.XRubbleHex)) {
			return false;
		}
		// Prohibited by congestion.
		if (HasCongestion(to)) {
			return false;
		}
		// Cannot cross without pontoon, bridge, road or large ferry.
		if (!HasPontoonBridge(from, to) && !HasPontoonBridge(to, from) &&
		!HasBridge(from, to) && !HasRoad(from, to) &&
		!HasBigFerryTo(from, to)) {
			return false;
		}
		// Exception: damaged bridge.
		if (HasHexFlag(to, Parm.XBridgeDamageHex)) {
			return false;
		}
		DirectionValue dir = Direction.FromTo(from, to);
		// Cannot cross stream on bridge that cannot carry the unit.
		if (Sides(from, HexSide.XStreamSide).Has(dir) && HasBridge(from, to) &&
		!CanBridgeMove(counter, from, to)) {
			return false;
		}
		// Enemy units at the destination do not count toward road stacking.
		int stk = TotalStack(to, false);
		if (TopSide(to) == Misc.OtherSide(counter.Side())) {
			stk = 0;
		}
		// Units moved in stack or to move stack cannot exceed road limits.
		if (how_many > 1 || stk != 0) {
			if (how_much != 0 && how_much + stk > _pdata.MaxRoad()) {
				return false;
			}
		}
		// Prohibited terrain.
		if (Ground(to) == Terrain.XImpassHex || HasHexFlag(to, Parm.XImpassibleHex)) {
			return false;
		}
		return true;
	}
	/// <summary>
	/// Rail Mode movement needs a rail line in the move direction, no rail-mask flag at 'to' and no
	/// breached edge. The stack rule has the same shape as CanRoad's, using how_rail and
	/// TotalRailStack against MaxRoad.
	/// </summary>
	private bool CanRail(Counter counter, HexCoor from, HexCoor to, int how_many, int how_rail) {
		// Must have rail line in direction.
		if (!HasRail(from, to)) {
			return false;
		}
		DirectionValue dir = Direction.FromTo(from, to);
		DirectionSet broken = BridgeDamage(from);
		// Rail damaged at destination or bridge broken.
		if (HasHexFlag(to, Parm.x_XRailMask) || broken.Has(dir)) {
			return false;
		}
		int stk = TotalRailStack(to);
		// Units moved in stack or to rail stack cannot exceed road limits.
		if (how_many > 1 || stk != 0) {
			if (how_rail != 0 && how_rail + stk > _pdata.MaxRoad()) {
				return false;
			}
		}
		return true;
	}
	/// <summary>
	/// The first matching side type below sets the cost, and bridges are priced as the matching
	/// road grade. Primary roads, engineer bridges and pontoons skip the weather multiplier. A
	/// large ferry at the destination costs XVSTMultiple times the allowance, and stream and ford
	/// surcharges are added afterwards without the multiplier.
	/// </summary>
	private int RoadCost(Counter counter, HexCoor from, HexCoor to) {
		UnitItem unit = counter.Unit;
		ClassValue unit_class = unit == null ? ClassValue.XFootClass : unit.Class;
		if (IsDismounted(counter)) {
			unit_class = ClassValue.XFootClass;
		}
		ConditionValue weather = Condition;
		DirectionValue dir = Direction.FromTo(from, to);
		int cost = 0;
		int mult = _pdata.MoveMod(weather, unit_class);
		if (IsStorm) {
			mult *= 2;
		}
		// Large ferry crossing uses a multiple of the allowance.
		if (HasBigFerry(to)) {
			return XVSTMultiple * Allowance(counter);
		}
		if (Sides(from, HexSide.XTrailSide).Has(dir) || HasBigFerry(from)) {
			cost = _pdata.MoveSide(HexSide.XTrailSide, unit_class);
			cost = cost * mult / 100;
		} else if (Sides(from, HexSide.XSecRoadSide).Has(dir)) {
			cost = _pdata.MoveSide(HexSide.XSecRoadSide, unit_class);
			cost = cost * mult / 100;
		} else if (Sides(from, HexSide.XPrimRoadSide).Has(dir)) {
			cost = _pdata.MoveSide(HexSide.XPrimRoadSide, unit_class);
		} else if (Sides(from, HexSide.XRailSide).Has(dir)) {
			cost = _pdata.MoveSide(HexSide.XRailSide, unit_class);
			cost = cost * mult / 100;
		} else if (Sides(from, HexSide.XLtBridgeSide).Has(dir)) {
			cost = _pdata.MoveSide(HexSide.XTrailSide, unit_class);
			cost = cost * mult / 100;
		} else if (Sides(from, HexSide.XMedBridgeSide).Has(dir)) {
			cost = _pdata.MoveSide(HexSide.XSecRoadSide, unit_class);
			cost = cost * mult / 100;
		} else if (Sides(from, HexSide.XHvyBridgeSide).Has(dir)) {
			cost = _pdata.MoveSide(HexSide.XPrimRoadSide, unit_class);
			cost = cost * mult / 100;
		} else if (HasEngBridge(from, to, SideValue.XNoSide) || HasPontoonBridge(from, to) ||
		HasPontoonBridge(to, from)) {
			cost = _pdata.MoveSide(HexSide.XPrimRoadSide, unit_class);
		}
		// Stream crossing on bridge that cannot carry unit.
		if (Sides(from, HexSide.XStreamSide).Has(dir) && !CanBridgeMove(counter, from, to)) {
			cost += _pdata.MoveSide(HexSide.XStreamSide, unit_class);
		}
		// Ford without engineer bridge.
		if (Sides(from, HexSide.XFordSide).Has(dir) && !HasEngBridge(from, to, SideValue.XNoSide)) {
			int ford = _pdata.MoveSide(HexSide.XFordSide, unit_class);
			if (ford == 0) {
				ford = _pdata.MoveSide(HexSide.XStreamSide, unit_class);
			}
			cost += ford;
		}
		return cost;
	}
	/// <summary>
	/// True when the unit can cross a river by itself or with a ferrying engineer; EmptyCost then
	/// charges the whole allowance. The unit needs untouched movement and Travel Mode. Amphibious
	/// units pass before the disruption and ferry-eligibility rules, and non-bridging engineers
	/// need no helper.
	/// </summary>
	public bool CanFerry(Counter counter, HexCoor from, HexCoor to) {
		UnitItem unit = counter.Unit;
		if (Misc.IsOlder()) {
			return false;
		}
		// Must start adjacent to/end inside water.
		if (MoveCostX(counter, to) == 0 || Allowance(counter) == 0) {
			return false;
		}
		// Prohibited by excess movement.
		if (counter.Movement != 0) {
			return false;
		}
		// Must be in Travel Mode.
		if (!counter.HasFlag(Parm.XRubbleHex)) {
			return false;
		}
		// Amphibious units can always cross.
		if (unit.HasFlag(Parm.x_XAmphibious)) {
			return true;
		}
		// Disrupted or broken units cannot use Ferry.
		if (counter.HasFlag(Parm.XHidden | Parm.XFortHex)) {
			return false;
		}
		// Can only be ferried units.
		if (!unit.CanBeFerried() && !counter.HasFlag(Parm.XOnFoot)) {
			return false;
		}
		// Non-bridging engineers can cross on their own.
		if (unit.Type == TypeValue.XEngineerType && !unit.IsBridgelaying()) {
			return true;
		}
		SideValue side = counter.Side();
		return HasFerryEng(from, side) || HasFerryEng(to, side);
	}
	/// <summary>
	/// True when a built ferry leaves 'from' in the move direction and the unit is fresh, not
	/// disrupted or broken, and in Travel Mode; EmptyCost enforces the once-per-turn,
	/// single-counter and uncombined limits.
	/// </summary>
	public bool CanUseFerry(Counter counter, HexCoor from, HexCoor to) {
		UnitItem unit = counter.Unit;
		// Must start adjacent to/end inside water.
		if (MoveCostX(counter, to) == 0 || Allowance(counter) == 0) {
			return false;
		}
		// Prohibited by excess movement.
		if (counter.Movement != 0) {
			return false;
		}
		// Disrupted or broken units cannot use Ferry.
		if (counter.HasFlag(Parm.XHidden | Parm.XFortHex)) {
			return false;
		}
		// Must be in Travel Mode.
		if (!counter.HasFlag(Parm.XRubbleHex)) {
			return false;
		}
		// Make sure ferry exists.
		DirectionValue dir = Direction.FromTo(from, to);
		return FerryHas(from).Has(dir);
	}
	/// <summary>
	/// Decides whether this move uses up the ferry, so MoveI can mark its direction. It must run
	/// before PayMoveCosts because both ferry tests need Movement still 0. Only single-counter
	/// river moves that cannot self-ferry count.
	/// </summary>
	private bool UsingFerry(HexCoor from, HexCoor to, int[] position, int number) {
		// Only applies to one counter.
		if (number > 1) {
			return false;
		}
		// Only applies to adjacent rivers.
		if (!HasRiver(from, to)) {
			return false;
		}
		Counter counter = Counters(from)[position[0]];
		return !CanFerry(counter, from, to) && CanUseFerry(counter, from, to);
	}
	/// <summary>
	/// Boat transport is for ferry-eligible or on-foot units whose class cannot move in water, with
	/// untouched movement and Travel Mode. Disruption only blocks boarding from land. Engineers
	/// flagged XMustSetupBattle qualify alone, while others need a boat engineer next to the water
	/// start hex or the destination.
	/// </summary>
	public bool CanBoat(Counter counter, HexCoor from, HexCoor to) {
		UnitItem unit = counter.Unit;
		SideValue side = counter.Side();
		// Must be able to boat.
		if (!unit.CanBeFerried() && !counter.HasFlag(Parm.XOnFoot)) {
			return false;
		}
		// Unit must not be able to move in water.
		ClassValue unit_class = unit == null ? ClassValue.XFootClass : unit.Class;	
		if (_pdata.MoveCost(Terrain.XWaterHex, unit_class) != 0) {
			return false;
		}
		// Prohibited by excess movement.
		if (counter.Movement != 0) {
			return false;
		}
		// Disrupted or broken units cannot board from land.
		if (Ground(from) != Terrain.XWaterHex &&
		counter.HasFlag(Parm.XHidden | Parm.XFortHex)) {
			return false;
		}
		// Must be in Travel Mode.
		if (!counter.HasFlag(Parm.XRubbleHex)) {
			return false;
		}
		// Engineers have more default abilities.
		if (unit.Type == TypeValue.XEngineerType &&
		counter.HasFlag(Parm.XMustSetupBattle)) {
			return true;
		}
		// From boatlift or adjacent to boatlift at destination.
		if (Ground(from) == Terrain.XWaterHex && HasAdjBoatEng(from, side)) {
			return true;
		}
		return HasAdjBoatEng(to, side);
	}
	/// <summary>
	/// Restacking is allowed only in hexes topped by the current side; an empty selection is
	/// accepted silently, the same in ToBottomX.
	/// </summary>
	public string ToTopX(HexCoor hex, int[] position, int number) {
		if (number == 0) {
			return "";
		}
		// Cannot change sides.
		if (TopSide(hex) != Now.CurrentSide()) {
			return MsgChangeOther;
		}
		ToTop(hex, position, number);
		return "";
	}
	public string ToBottomX(HexCoor hex, int[] position, int number) {
		if (number == 0) {
			return "";
		}
		// Cannot change sides.
		if (TopSide(hex) != Now.CurrentSide()) {
			return MsgChangeOther;
		}
		ToBottom(hex, position, number);
		return "";
	}
	/// <summary>
	/// Unlike ToTopX, an empty selection here is an error.
	/// </summary>
	public string ForwardX(HexCoor hex, int[] position, int number) {
		// Cannot move non-existent pile
		if (number == 0) {
			return MsgNoForward;
		}
		// Cannot change sides.
		if (TopSide(hex) != Now.CurrentSide()) {
			return MsgOtherFor;
		}
		Forward(hex, position, number);
		return "";
	}
	public string BackwardX(HexCoor hex, int[] position, int number) {
		// Cannot move non-existent pile
		if (number == 0) {
			return MsgNoBackward;
		}
		// Cannot change sides.
		if (TopSide(hex) != Now.CurrentSide()) {
			return MsgOtherBack;
		}
		Backward(hex, position, number);
		return "";
	}
	public string ClockwiseX(HexCoor hex, int[] position, int number) {
		if (!ClockwiseI(hex, position, number)) {
			return Desc;
		}
		return "";
	}
	public string CounterclockX(HexCoor hex, int[] position, int number) {
		if (!CounterclockI(hex, position, number)) {
			return Desc;
		}
		return "";
	}
	/// <summary>
	/// Engineers with XClearedHex or XPersistentHex, who are building or holding a bridge along
	/// their Facing, cannot turn, and neither can units with XValHasStackFacing. One such unit
	/// blocks the whole selection.
	/// </summary>
	private bool CanTurn(HexCoor hex, int[] position, int number) {
		// No units selected.
		if (number == 0) {
			Desc = MsgNoFacing;
			return false;
		}
		// Unit blocked by other side.
		if (TopSide(hex) != Now.CurrentSide()) {
			Desc = MsgFacingOther;
			return false;
		}
		for (int loop = 0; loop < number; loop++) {
			Counter counter = Counters(hex)[position[loop]];
			UnitItem unit = counter.Unit;
			// Busy building bridge cannot turn.
			if (counter.HasFlag(Parm.XClearedHex | Parm.XPersistentHex) &&
			unit.Type == TypeValue.XEngineerType) {
				Desc = MsgBuildTurn;
				return false;
			}
			// Prevent direction changes for those with facing.
			if (counter.HasFlag(Parm.XValHasStackFacing)) {
				Desc = MsgFacingTurn;
				return false;
			}
		}
		return true;
	}
	/// <summary>
	/// Applies a reinforcement's Protection over the MakeBox square of radius |distance| around the
	/// entry hex. A positive distance clears the entry hex of enemies and breaks enemy stacks
	/// closer than distance. A negative distance forbids placement if a friendly hex lies within
	/// -distance. Example distance 2: an enemy at range 1 is broken and one at range 2 is
	/// untouched.
	/// </summary>
	private bool Protect(HexCoor to, int distance) {
		// Guarantee protect hex >= 0.
		int protect = distance;
		if (protect < 0) {
			protect = -protect;
		}
		int min_x;
		int max_x;
		int min_y;
		int max_y;
		MakeBox(to, protect, out min_x, out max_x, out min_y, out max_y);
		HexCoor hex = new HexCoor(-1, -1);
		for (int loop_x = min_x; loop_x <= max_x; ++loop_x) {
			for (int loop_y = min_y; loop_y <= max_y; ++loop_y) {
				hex.Set(loop_x, loop_y);
				if (distance > 0) {
					// Unit is entering.
					ProtectEnemy(hex, to, distance);
				} else if (!ProtectFriendly(hex, to, distance)) {
					Desc = MsgPlaceFriendly;
					return false;
				}
			}
		}
		return true;
	}
	private void ProtectEnemy(HexCoor hex, HexCoor to, int distance) {
		// Only enemy hexes are affected.
		if (TopSide(hex) != Misc.OtherSide(Now.CurrentSide())) {
			return;
		}
		// Enemy on destination hex is removed.
		if (hex == to) {
			// Enemy counters in the entry hex are removed from the list outright, without going
			// through loss counting.
			Counters(hex).Clear();
			return;
		}
		// Only enemies inside protected range are affected.
		if (HexCoor.Range(hex, to) >= distance) {
			return;
		}
		// Break all enemy units in hex.
		foreach (Counter counter in Counters(hex)) {
			counter.DelFlag(Parm.XHidden);
			counter.AddFlag(Parm.XFortHex);
			counter.DelXFlag(Parm.w_XChosen);
		}
	}
	/// <summary>
	/// Example distance -2: a friendly hex at range 2 fails (2 &gt; 2 is false) and one at range 3
	/// passes; the entry hex itself is at range 0 and fails if friendly.
	/// </summary>
	private bool ProtectFriendly(HexCoor hex, HexCoor to, int distance) {
		// Only friendly hexes matter.
		if (TopSide(hex) != Now.CurrentSide()) {
			return true;
		}
		// Friendly unit outside protected range is fine.
		if (HexCoor.Range(hex, to) > -distance) {
			return true;
		}
		return false;
	}
	/// <summary>
	/// Arrival costs by arrival type, tested in this order: shallow landing and glider pay
	/// ActionCost, plane pays double, and anything else pays nothing. Example ActionCost 3: a plane
	/// arrival pays 6.
	/// </summary>
	private void PayReinforceCosts(ref Reinforce reinforce, int[] position, int count, HexCoor hex) {
		for (int loop = 0; loop < count; loop++) {
			Counter counter = Counters(hex)[position[loop]];
			UnitItem unit = counter.Unit;
			int cost = 0;
			if (reinforce.HasFlag(Parm.XShallow)) {
				cost = ActionCost(counter);
			} else if (reinforce.HasFlag(Parm.XPlane)) {
				cost = 2 * ActionCost(counter);
			} else if (reinforce.HasFlag(Parm.XGlider)) {
				cost = ActionCost(counter);
			}
			counter.PayMovement(cost);
			counter.AddFlag(Parm.XMoved);
			// Landing in minefield spots.
			if (HasHexFlag(hex, Parm.x_XMinMask)) {
				SpotSet(hex, TopSide(hex), SpottedValue.SpottedYes, true);
				if (unit.HasFlag(Parm.x_XBigRad | Parm.x_XSmallRad)) {
					counter.AddFlag(Parm.XRadiationHex);
				}
			}
			counter.DelFlag(Parm.XPlottedAxisHex);
			if (ShouldSetup(counter)) {
				counter.AddFlag(Parm.XMustSetupBattle);
			}
		}
	}
	public string RemoveX(HexCoor hex, int[] position, int number) {
		if (!RemoveI(hex, position, number)) {
			return Desc;
		}
		return "";
	}
	/// <summary>
	/// Mode prerequisites for moving one counter, with Desc set on failure. Rail-class units need
	/// Rail Mode, landed helicopters need Travel Mode or XFriendlyFlight unless dismounted, and
	/// Must Travel units need Travel Mode or XFriendlyFlight. EmptyCost calls it in both the
	/// validation and the payment pass.
	/// </summary>
	private bool CanMove(Counter counter) {
		UnitItem unit = counter.Unit;
		// Unit must be capable of moving.
		if (!CanMoveMode(counter)) {
			return false;
		}
		// Rail units must be in Rail Mode.
		if (unit.Class == ClassValue.XRailClass && !counter.HasFlag(Parm.XDemolitionHex)) {
			Desc = MsgRailMode;
			return false;
		}
		// Helicopters must be in Travel Mode.
		if (unit.Class == ClassValue.XHelicopterClass &&
		!counter.HasFlag(Parm.XRubbleHex | Parm.XFriendlyFlight) && !IsDismounted(counter)) {
			Desc = MsgNoFlying;
			return false;
		}
		// Unit blocked by movement mode.
		if (unit.MustTravel() && !counter.HasFlag(Parm.XRubbleHex | Parm.XFriendlyFlight)) {
			Desc = MsgNoMode;
			return false;
		}
		return true;
	}
	/// <summary>
	/// Lists the directions where damage can start: a real bridge or tank ditch on that edge, or a
	/// neighbour flagged XWiredBridgeHex, unless BridgeDamage already marks the edge. Edges leading
	/// off the map are skipped.
	/// </summary>
	public DirectionSet StartDamage(HexCoor hex) {
		DirectionSet starts = new DirectionSet(0);
		for (DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir;
		dir = Direction.Next(dir)) {
			if (!IsHex(dir, hex, ref _thex)) {
				continue;
			}
			// Can start damage in any direction where bridge exists now.
			if (HasRealBridge(hex, _thex) || TankDitch(hex).Has(dir) ||
			HasHexFlag(_thex, Parm.XWiredBridgeHex)) {
				if (!BridgeDamage(hex).Has(dir)) {
					starts.Add(dir);
				}
			}
		}
		return starts;
	}
	/// <summary>
	/// Returns the counter with the largest numeric Class value; ties keep the earliest in the
	/// selection, and an empty selection returns null.
	/// </summary>
	public Counter MovingUnit(HexCoor from, int[] position, int number) {
		Counter fast = null;
		// Pick unit with highest class.
		for (int loop = 0; loop < number; loop++) {
			Counter counter = Counters(from)[position[loop]];
			UnitItem unit = counter.Unit;
			if (fast == null || (int)fast.Unit.Class < (int)unit.Class) {
				fast = counter;
			}
		}
		return fast;
	}
	private int FigureCost(HexCoor hex) {
		return 0;
	}
	/// <summary>
	/// Only a hex topped by the other side is refused here, a looser test than the not-current-side
	/// test most actions use.
	/// </summary>
	public string BuyBulletX(HexCoor hex, int[] position, int number) {
		if (number == 0) {
			return "";
		}
		// Cannot buy for other side.
		if (TopSide(hex) == Misc.OtherSide(Now.CurrentSide())) {
			return MsgChangeOther;
		}
		BuyBullet(hex, position, number);
		return "";
	}
	private void BuyBullet(HexCoor hex, int[] position, int number) {
		for (int loop = 0; loop < number; loop++) {
			Counter counter = Counters(hex)[position[loop]];
			BuyBullet(counter);
		}
	}
	/// <summary>
	/// Toggles the counter's XRailDamageHex, which here marks bought bullets. A set flag is cleared
	/// without checks; setting it needs an attack unit with BulletCost still fitting its allowance.
	/// Nothing is charged now; CanMove and FlyingMove add BulletCost to later moves. Under
	/// XOptManualDF it does nothing.
	/// </summary>
	private void BuyBullet(Counter counter) {
		if (HasOption(XOptManualDF)) {
			return;
		}
		UnitItem unit = counter.Unit;
		// Toggle off if already bought.
		if (counter.HasFlag(Parm.XRailDamageHex)) {
			counter.DelFlag(Parm.XRailDamageHex);
			return;
		}
		if (!unit.IsAttack() ||
		(counter.Movement + BulletCost(counter) > Allowance(counter))) {
			return;
		}
		counter.AddFlag(Parm.XRailDamageHex);
	}
	/// <summary>
	/// dir picks the crossing edge, normally one offered by StartBridge; enemy-topped hexes are
	/// refused before BridgeBuildI validates and toggles.
	/// </summary>
	public string BridgeBuildX(HexCoor hex, int[] position, int number, DirectionValue dir) {
		// Cannot make bridge against other side.
		if (TopSide(hex) == Misc.OtherSide(Now.CurrentSide())) {
			return MsgBridgeOther;
		}
		if (!BridgeBuildI(hex, position, number, dir)) {
			return Desc;
		}
		return "";
	}
	/// <summary>
	/// Units already flagged XClearedHex are toggling off and need no checks, except that a unit
	/// holding a finished bridge cannot undo it from a water hex. To start, a unit needs an
	/// unabandoned bridge, a crossable edge or pontoon site, bridge engineering unless a large
	/// bridge exists, no disruption, no Travel or Rail Mode, and enough movement.
	/// </summary>
	private bool CanBridgeBuild(HexCoor hex, int[] position, int number) {
		for (int loop = 0; loop < number; loop++) {
			Counter counter = Counters(hex)[position[loop]];
			UnitItem unit = counter.Unit;
			SideValue side = unit.Side();
			// Just recycling flag means no mtp verification.
			if (!counter.HasFlag(Parm.XClearedHex)) {
				// Unit must not have abandoned its bridge.
				if (counter.HasXFlag(Parm.w_XAbandoned)) {
					Desc = MsgNoHasBridge;
					return false;
				}
				// Must be river, tank ditch, walls or pontoon.
				if (!counter.HasFlag(Parm.XPersistentHex) && !AdjacentRiverStream(hex) &&
				TankDitch(hex).IsEmpty() && !CanBuildBig(hex, side) &&
				!HasBigBridge(hex)) {
					Desc = MsgNoRiver;
					return false;
				}
				// Must be bridge engineer to make bridge.
				if (!HasBigBridge(hex) && !unit.HasFlag(Parm.x_XBridgeEng)) {
					Desc = MsgNoBridgeEng;
					return false;
				}
				// Wired bridge case handled special.
				if (HasBigBridge(hex) && TopSide(hex) == Misc.OtherSide(_pdata.WiredSide())) {
					Desc = MsgNoWiredBridge;
					return false;
				}
				// Must not be disrupted or broken to make bridge.
				if (counter.HasFlag(Parm.XHidden | Parm.XFortHex)) {
					Desc = MsgDisBridge;
					return false;
				}
				// Must not be in travel nor rail mode to make bridge.
				if (!HasBigBridge(hex) && counter.HasFlag(Parm.XRubbleHex | Parm.XFriendlyFlight)) {
					Desc = MsgTravelBridge;
					return false;
				}
				// Tracked units pay a third of their allowance and others all of it. Example:
				// allowance 12 with 4 used leaves 8, so a tracked unit (cost 4) may start but any
				// other unit (cost 12) may not.
				int cost = Allowance(counter);
				if (unit.Class == ClassValue.XTrackedClass) {
					cost = Allowance(counter) / 3;
				}
				// Must have mtp to build bridge.
				if (cost > Allowance(counter) - counter.Movement) {
					Desc = MsgMoveBridge;
					return false;
				}
			// Can undo complete bridge as long as you are not on it.
			} else if (counter.HasFlag(Parm.XPersistentHex) &&
			Ground(hex) == Terrain.XWaterHex) {
				Desc = MsgBridgeWater;
				return false;
			}
		}
		return true;
	}
	/// <summary>
	/// Toggles XClearedHex. Starting stores dir as Facing for units without a finished bridge and
	/// adds the cost that CanBridgeBuild checked directly to Movement. If Facing points into a
	/// water hex and there is no large bridge, it calls SetPontoonWait for that hex with the side's
	/// PontoonWait less one.
	/// </summary>
	private void BridgeBuild(HexCoor hex, int[] position, int number, DirectionValue dir) {
		for (int loop = 0; loop < number; loop++) {
			Counter counter = Counters(hex)[position[loop]];
			UnitItem unit = counter.Unit;
			SideValue side = counter.Side();
			// Just recycling flag means no mtp addition.
			if (counter.HasFlag(Parm.XClearedHex)) {
				counter.DelFlag(Parm.XClearedHex);
			} else {
				counter.AddFlag(Parm.XClearedHex);
				// Remember direction.
				if (!counter.HasFlag(Parm.XPersistentHex) &&
				dir != DirectionValue.NoDir) {
					counter.Facing = dir;
				}
				int cost = Allowance(counter);
				if (unit.Class == ClassValue.XTrackedClass) {
					cost = Allowance(counter) / 3;
				}
				counter.Movement += cost;
				// Take pontoon.
				DirectionValue trial = counter.Facing;
				if (!HasBigBridge(hex) && IsHex(trial, hex, ref _thex) &&
				Ground(_thex) == Terrain.XWaterHex) {
					SetPontoonWait(_thex, side, _pdata.PontoonWait(side) - 1);
				}
			}
			counter.AddFlag(Parm.XMoved);
			counter.DelScratch(Parm.w_XBridgeComplete);
			counter.DelFlag(Parm.XBridgeDamageHex);
		}
	}
	public string DiggingInX(HexCoor hex, int[] position, int number) {
		if (!DiggingInI(hex, position, number)) {
			return Desc;
		}
		return "";
	}
	/// <summary>
	/// Fortifications, trenches or an unvacated bunker bar the hex outright. Units already digging
	/// in (XBridgeDamageHex) are skipped so they can always stop, and every other unit must pass
	/// the rules below in order.
	/// </summary>
	private bool CanDiggingIn(HexCoor hex, int[] position, int number) {
		// Can Digging-In with Move and not Movement Phase.
		if (HasOption(XOptManualDF) && (Now.CurrentPhase() != PhaseValue.XMovePhase)) {
			Desc = MsgDiggingMove;
			return false;
		}
		// No units selected.
		if (number == 0) {
			Desc = MsgNoDigging;
			return false;
		}
		// Unit blocked by other side.
		if (TopSide(hex) != Now.CurrentSide()) {
			Desc = MsgDiggingOther;
			return false;
		}
		// Hex already fortified.
		if (HasHexFlag(hex, Parm.XFortHex | Parm.XTrenchHex)) {
			Desc = MsgDiggingAlready;
			return false;
		}
		if (HasHexFlag(hex, Parm.XBunkerHex) && !HasHexFlag(hex, Parm.XVacatedHex)) {
			Desc = MsgDiggingAlready;
			return false;
		}
		for (int loop = 0; loop < number; loop++) {
			Counter counter = Counters(hex)[position[loop]];
			UnitItem unit = counter.Unit;
			// Stopping Digging-In is always allowed.
			if (counter.HasFlag(Parm.XBridgeDamageHex)) {
				continue;
			}
			if (Condition == ConditionValue.XFrozenCond) {
				Desc = MsgDiggingFrozen;
				return false;
			}
			if (unit.Class == ClassValue.XNavalClass) {
				Desc = MsgShipDigging;
				return false;
			}
			if (unit.Type == TypeValue.XSupplyType) {
				Desc = MsgSupplyDigging;
				return false;
			}
			if (unit.IsHQ()) {
				Desc = MsgHQDigging;
				return false;
			}
			if (unit.HasFlag(Parm.XPenetratedHex)) {
				Desc = MsgDemolitionDigging;
				return false;
			}
			if (counter.HasFlag(Parm.XClearedHex)) {
				Desc = MsgBridgeDigging;
				return false;
			}
			if (counter.HasFlag(Parm.XRubbleHex | Parm.XFriendlyFlight)) {
				Desc = MsgTravelDigging;
				return false;
			}
			if (counter.HasFlag(Parm.XHidden | Parm.XFortHex)) {
				Desc = MsgDisruptDigging;
				return false;
			}
			if (counter.Movement != 0) {
				Desc = MsgMoveDigging;
				return false;
			}
			if (HasHexFlag(hex, Parm.x_XMinMask)) {
				Desc = MsgDiggingMine;
				return false;
			}
			// MakeBunkerHex decides whether digging here produces a bunker; if so, the scenario
			// must allow bunkers and the digger must be a non-bridging engineer.
			if (MakeBunkerHex(hex) && _pdata.BunkerOK() == 0) {
				Desc = MsgNoBunker;
				return false;
			}
			// Only non-bridging engineers build bunkers.
			if (MakeBunkerHex(hex)) {
				if (unit.Type != TypeValue.XEngineerType || unit.IsBridgelaying()) {
					Desc = MsgEngineerBunker;
					return false;
				}
			}
		}
		return true;
	}
	public string GroundReconX(HexCoor hex, int[] position, int number) {
		// The phase, empty-selection and side checks live here, not in CanGroundRecon, so calling
		// GroundReconI directly skips them.
		if (HasOption(XOptManualDF) && (Now.CurrentPhase() != PhaseValue.XMovePhase)) {
			return MsgReconMove;
		}
		if (number == 0) {
			return MsgNoRecon;
		}
		if (TopSide(hex) != Now.CurrentSide()) {
			return MsgReconOther;
		}
		if (!GroundReconI(hex, position, number)) {
			return Desc;
		}
		return "";
	}
	/// <summary>
	/// Every selected unit must be a recon unit with ActionCost still within its allowance.
	/// </summary>
	private bool CanGroundRecon(HexCoor hex, int[] position, int number) {
		for (int loop = 0; loop < number; loop++) {
			Counter counter = Counters(hex)[position[loop]];
			UnitItem unit = counter.Unit;
			if (unit.Type != TypeValue.XReconType) {
				Desc = MsgNotRecon;
				return false;
			}
			if (counter.Movement + ActionCost(counter) > Allowance(counter)) {
				Desc = MsgReconAllow;
				return false;
			}
		}
		return true;
	}
	/// <summary>
	/// Sweeps the MakeBox square of radius Visibility around the recon unit. It skips hexes neither
	/// enemy-topped nor InterestingHex and hexes already fully spotted. A roll can raise a hex to
	/// spotted, or from unspotted to unknown, but never lowers it. ActionCost is added to Movement
	/// once per unit.
	/// </summary>
	private void GroundRecon(Counter counter, HexCoor hex) {
		// Determine any changes in visibility.
		SideValue side = counter.Side();
		SideValue other = Misc.OtherSide(side);
		int min_x;
		int max_x;
		int min_y;
		int max_y;
		MakeBox(hex, Visibility(), out min_x, out max_x, out min_y, out max_y);
		HexCoor find = new HexCoor(-1, -1);
		for (int loop_x = min_x; loop_x <= max_x; ++loop_x) {
			for (int loop_y = min_y; loop_y <= max_y; ++loop_y) {
				find.Set(loop_x, loop_y);
				SpottedValue left = IsSpotted(find, side);
				if (TopSide(find) != other && !InterestingHex(find)) {
					continue;
				}
				if (left == SpottedValue.SpottedYes) {
					continue;
				}
				SpottedValue active = GroundSpotted(counter, hex, find);
				if (active == SpottedValue.SpottedYes) {
					SpotSet(find, side, active, true);
				} else if (left == SpottedValue.SpottedNo && active == SpottedValue.SpottedUnknown) {
					SpotSet(find, side, active, true);
				}
			}
		}
		counter.Movement += ActionCost(counter);
	}
	/// <summary>
	/// With no line of sight the roll is a miss. Chance is stack/(stack+100) after UnitModify,
	/// halved if disrupted, zero if broken, divided by 1 + 0.25 per hex beyond the first, then
	/// scaled by target terrain and quality, with 4 unchanged. Example: stack 100, range 5, terrain
	/// -20, quality 6 give 0.5/2 = 0.25, then 0.2, then 0.3; a roll under 0.15 spots and under 0.3
	/// gives unknown.
	/// </summary>
	private SpottedValue GroundSpotted(Counter counter, HexCoor hex, HexCoor to) {
		UnitItem unit = counter.Unit;
		// Blocked for line of sight.
		if (!GoodLOS(hex, to)) {
			return SpottedValue.SpottedNo;
		}
		int stack = StackValue(counter);
		stack = (100 + UnitModify(counter)) * stack / 100;
		int range = HexCoor.Range(hex, to);
		double chance = stack / (stack + 100.0);
		if (counter.HasFlag(Parm.XHidden)) {
			chance /= 2;
		}
		if (counter.HasFlag(Parm.XFortHex)) {
			chance = 0;
		}
		chance /= 0.25 * (range - 1) + 1;
		int mask = _pdata.TerrainMod(Ground(to));
		chance *= (100 + mask) / 100.0;
		switch (unit.Quality) {
		case 6 :
			chance *= 1.5;
			break;
		case 5 :
			chance *= 1.25;
			break;
		case 3 :
			chance *= 0.8;
			break;
		case 2 :
			chance *= 0.6;
			break;
		case 1 :
			chance *= 0.4;
			break;
		}
		double x = Misc.random();
		if (x < chance / 2) {
			return SpottedValue.SpottedYes;
		}
		if (x < chance) {
			return SpottedValue.SpottedUnknown;
		}
		return SpottedValue.SpottedNo;
	}
	public string LayingMinesX(HexCoor hex, int[] position, int number) {
		if (!LayingMinesI(hex, position, number)) {
			return Desc;
		}
		return "";
	}
	/// <summary>
	/// Non-engineers and engineers already laying mines (XPlottedAxisHex) are skipped, so stopping
	/// always works and mixed stacks pass. Starting engineers need no frost, no existing minefield
	/// and untouched movement, and bridge layers also need x_XManualMine.
	/// </summary>
	private bool CanLayingMines(HexCoor hex, int[] position, int number) {
		// No units selected.
		if (number == 0) {
			Desc = MsgNoLaying;
			return false;
		}
		// Unit blocked by other side.
		if (TopSide(hex) != Now.CurrentSide()) {
			Desc = MsgChangeOther;
			return false;
		}
		// Can Laying Mines with Move and not Movement Phase.
		if (HasOption(XOptManualDF) && (Now.CurrentPhase() != PhaseValue.XMovePhase)) {
			Desc = MsgLayingMove;
			return false;
		}
		// Older scenarios do not allow mine laying.
		if (Misc.IsOlder()) {
			Desc = MsgNoLayingMines;
			return false;
		}
		for (int loop = 0; loop < number; loop++) {
			Counter counter = Counters(hex)[position[loop]];
			UnitItem unit = counter.Unit;
			// Skip if already doing mines.
			if (counter.HasFlag(Parm.XPlottedAxisHex) ||
			unit.Type != TypeValue.XEngineerType) {
				continue;
			}
			if (Condition == ConditionValue.XFrozenCond) {
				Desc = MsgDiggingFrozen;
				return false;
			}
			if (HasHexFlag(hex, Parm.x_XMinMask)) {
				Desc = MsgNoLayMines;
				return false;
			}
			// Units that have moved cannot start mine laying.
			if (counter.Movement != 0) {
				Desc = MsgMoveLaying;
				return false;
			}
			if (unit.IsBridgelaying() && !unit.HasFlag(Parm.x_XManualMine)) {
				Desc = MsgBridgeMine;
				return false;
			}
		}
		return true;
	}
	/// <summary>
	/// Empty selections succeed silently. Units already clearing (XRadiationHex) stop, others start
	/// only if CanInitClear allows, and ineligible units are left as they are without an error.
	/// </summary>
	public string ClearingMinesX(HexCoor hex, int[] position, int number) {
		if (number == 0) {
			return "";
		}
		if (TopSide(hex) != Now.CurrentSide()) {
			return MsgChangeOther;
		}
		ClearingMines(hex, position, number);
		return "";
	}
	private void ClearingMines(HexCoor hex, int[] position, int number) {
		for (int loop = 0; loop < number; loop++) {
			Counter counter = Counters(hex)[position[loop]];
			if (counter.HasFlag(Parm.XRadiationHex)) {
				counter.DelFlag(Parm.XRadiationHex);
			} else if (CanInitClear(counter, hex)) {
				counter.AddFlag(Parm.XRadiationHex);
				counter.DelFlag(Parm.XPlottedAxisHex);
				counter.DelFlag(Parm.XBridgeDamageHex);
				counter.DelScratch(Parm.w_XBridgeComplete);
			}
		}
	}
	/// <summary>
	/// Never allowed under older rules. Units with x_XBigRad or x_XSmallRad may start in a mined
	/// hex, and non-bridging engineers in a hex flagged XRubbleHex with no mines and no
	/// XRadiationHex.
	/// </summary>
	private bool CanInitClear(Counter counter, HexCoor hex) {
		UnitItem unit = counter.Unit;
		if (Misc.IsOlder()) {
			return false;
		}
		if (unit.HasFlag(Parm.x_XBigRad | Parm.x_XSmallRad) &&
		HasHexFlag(hex, Parm.x_XMinMask)) {
			return true;
		}
		if (unit.Type == TypeValue.XEngineerType && !unit.IsBridgelaying() &&
		HasHexFlag(hex, Parm.XRubbleHex) &&
		!HasHexFlag(hex, Parm.x_XMinMask | Parm.XRadiationHex)) {
			return true;
		}
		return false;
	}
	/// <summary>
	/// After a paid move, vehicle units with more than one step may lose one step at random. This
	/// applies outside Rail Mode, not onto a large ferry, and only with a positive breakdown
	/// factor. Probability is steps*cost*factor/(40000*quality factor), tripled when the UnitItem
	/// carries XRailDamageHex. Example: 4 steps, cost 10, factor 100 and modifier 0 give 0.1.
	/// </summary>
	private void Breakdown(Counter counter, int move_cost, HexCoor to) {
		UnitItem unit = counter.Unit;
		int stk = counter.Strength;
		// Environmental degradation.
		int mult = _pdata.Breakdown(unit.Side());
		// Only multi-step vehicles not in rail mode or on large ferry can break down.
		if (unit.StrengthOf() == StrengthValue.XVehicleStrength && stk > 1 && mult > 0 &&
		!counter.HasFlag(Parm.XDemolitionHex) && !HasBigFerry(to)) {
			double mag = (100 + QualityModify(counter)) / 100.0;
			double val = stk * move_cost * mult / (40000 * mag);
			if (unit.HasFlag(Parm.XRailDamageHex)) {
				val *= 3;
			}
			if (Misc.random() < val) {
				counter.Strength = stk - 1;
			}
		}
	}
	/// <summary>
	/// With all set, every combinable group in the hex is merged and the selection is ignored;
	/// otherwise CombineI combines or breaks down the selection.
	/// </summary>
	public string CombineX(HexCoor hex, int[] position, int number, bool all) {
		if (number == 0 && !all) {
			return MsgNoCombine;
		}
		// Cannot change sides.
		if (TopSide(hex) != Now.CurrentSide()) {
			return MsgCombineOther;
		}
		return CombineY(hex, position, number, all);
	}
	/// <summary>
	/// Skips the side check that CombineX makes.
	/// </summary>
	public string CombineY(HexCoor hex, int[] position, int number, bool all) {
		if (all) {
			CombineAll(hex);
		} else {
			if (!CombineI(hex, position, number)) {
				return Desc;
			}
		}
		return "";
	}
	/// <summary>
	/// Finds the first counter without XNonPersistHex that can combine and merges it with its
	/// partners. The scan restarts after each merge because Combine changes the hex's counter list
	/// and indices, and it stops after a pass that merges nothing.
	/// </summary>
	private void CombineAll(HexCoor hex) {
		bool hit;
		do {
			hit = false;
			for (int loop = 0; loop < Counters(hex).Count; ++loop) {
				Counter counter = Counters(hex)[loop];
				UnitItem unit = counter.Unit;
				if (counter.HasFlag(Parm.XNonPersistHex) || !unit.CanCombine()) {
					continue;
				}
				if (CombineAll(hex, loop)) {
					hit = true;
					break;
				}
			}
		} while(hit);
	}
	/// <summary>
	/// Gathers the leader at idx and every counter whose unit CanCombine with the leader's into
	/// _position in stack order, the leader passing by index; a merge happens only if at least one
	/// partner exists (found &gt; 1).
	/// </summary>
	private bool CombineAll(HexCoor hex, int idx) {
		// Try to find all counters that combine with leader.
		Counter afrom = Counters(hex)[idx];
		UnitItem aunit = afrom.Unit;
		int found = 0;
		for (int loop = 0; loop < Counters(hex).Count; ++loop) {
			Counter counter = Counters(hex)[loop];
			UnitItem unit = counter.Unit;
			if (loop != idx && !unit.CanCombine(aunit)) {
				continue;
			}
			_position[found++] = loop;
		}
		if (found > 1) {
			Combine(hex, _position, found);
			return true;
		}
		return false;
	}
	/// <summary>
	/// Clears the w_XJumped scratch that FlyingMove sets on each moved counter.
	/// </summary>
	public void ClearJumped(HexCoor hex) {
		foreach (Counter counter in Counters(hex)) {
			counter.DelScratch(Parm.w_XJumped);
		}
	}
	/// <summary>
	/// Returns no edges for hexes not topped by the current side or already having a large bridge.
	/// </summary>
	public DirectionSet StartBridge(HexCoor hex, int[] position, int number) {
		if (TopSide(hex) != Now.CurrentSide() || HasBigBridge(hex)) {
			return new DirectionSet(0);
		}
		return StartBridgeI(hex, position, number);
	}
	/// <summary>
	/// Sets XOnFoot on each selected unit that CanOnFoot and skips others silently; nothing here
	/// clears it. The flag makes MoveCostX and MoveSideX use foot costs.
	/// </summary>
	public string OnFootX(HexCoor hex, int[] position, int count) {
		if (TopSide(hex) != Now.CurrentSide()) {
			return MsgFootOther;
		}
		OnFoot(hex, position, count);
		return "";
	}
	private void OnFoot(HexCoor hex, int[] position, int count) {
		for (int loop = 0; loop < count; loop++) {
			Counter counter = Counters(hex)[position[loop]];
			UnitItem unit = counter.Unit;
			if (unit.CanOnFoot()) {
				counter.AddFlag(Parm.XOnFoot);
			}
		}
	}
	/// <summary>
	/// Deployed means carrying neither XWiredBridgeHex nor Rail Mode, not being in Travel Mode
	/// (helicopters excepted), and being able to stand in the hex's terrain (rail and helicopters
	/// excepted).
	/// </summary>
	public bool IsDeployed(Counter counter, HexCoor hex) {
		UnitItem unit = counter.Unit;
		if (counter.HasFlag(Parm.XWiredBridgeHex)) {
			return false;
		}
		if (counter.HasFlag(Parm.XDemolitionHex)) {
			return false;
		}
		if (counter.HasFlag(Parm.XRubbleHex) && unit.Class != ClassValue.XHelicopterClass) {
			return false;
		}
		if (MoveCostX(counter, hex) == 0 && unit.Class != ClassValue.XRailClass &&
		unit.Class != ClassValue.XHelicopterClass) {
			return false;
		}
		return true;
	}
	public string OnPatrollingX(HexCoor hex, int[] position, int count) {
		if (!OnPatrollingI(hex, position, count)) {
			return Desc;
		}
		return "";
	}
	/// <summary>
	/// A patrolling unit (w_XChosen) may stop if it has used at most half its allowance, since
	/// stopping charges half. Example: allowance 10 allows stopping up to Movement 5. Starting
	/// needs CanPatrol and untouched movement, because it charges the whole allowance.
	/// </summary>
	private bool CanPatrolling(HexCoor hex, int[] position, int count) {
		// Can change Patrol with Move and not Movement Phase.
		if (HasOption(XOptManualDF) && (Now.CurrentPhase() != PhaseValue.XMovePhase)) {
			Desc = MsgPatrolMove;
			return false;
		}
		if (count == 0) {
			Desc = MsgNoPatrol;
			return false;
		}
		if (TopSide(hex) != Now.CurrentSide()) {
			Desc = MsgPatrolOther;
			return false;
		}
		for (int loop = 0; loop < count; loop++) {
			Counter counter = Counters(hex)[position[loop]];
			if (counter.HasXFlag(Parm.w_XChosen)) {
				// Stopping patrol costs half the allowance.
				if (counter.Movement > Allowance(counter) / 2) {
					Desc = MsgPatrolAllow;
					return false;
				}
			} else {
				if (!CanPatrol(counter)) {
					Desc = MsgNotPatrol;
					return false;
				}
				if (counter.Movement != 0) {
					Desc = MsgPatrolAllow;
					return false;
				}
			}
		}
		return true;
	}
	public string AbandonBridgeX(HexCoor hex, int[] position, int count) {
		if (!AbandonBridgeI(hex, position, count)) {
			return Desc;
		}
		return "";
	}
	/// <summary>
	/// The hex must not be water, and each selected unit must hold a finished bridge
	/// (XPersistentHex) whose Facing does not point into a water hex, which is how a pontoon bridge
	/// is recognised.
	/// </summary>
	private bool CanAbandonBridge(HexCoor hex, int[] position, int count) {
		// Can abandon with Move and not Movement Phase.
		if (HasOption(XOptManualDF) && (Now.CurrentPhase() != PhaseValue.XMovePhase)) {
			Desc = MsgAbandonMove;
			return false;
		}
		if (count == 0) {
			Desc = MsgNoAbandon;
			return false;
		}
		if (TopSide(hex) != Now.CurrentSide()) {
			Desc = MsgAbandonOther;
			return false;
		}
		if (Ground(hex) == Terrain.XWaterHex) {
			Desc = MsgAbandonWater;
			return false;
		}
		for (int loop = 0; loop < count; loop++) {
			Counter counter = Counters(hex)[position[loop]];
			if (!counter.HasFlag(Parm.XPersistentHex)) {
				Desc = MsgNoBridgeAbandon;
				return false;
			}
			// Bridge into water is a pontoon bridge.
			DirectionValue trial = counter.Facing;
			if (IsHex(trial, hex, ref _thex) && Ground(_thex) == Terrain.XWaterHex) {
				Desc = MsgNoBigAbandon;
				return false;
			}
		}
		return true;
	}
	// Helper for PlaceI
	private bool PlaceReinforce(Reinforce reinforce, int[] position, ref int count, ref HexCoor hex) {
		hex.Set(reinforce.Location);
		int range = reinforce.Scatter;
		bool is_infil = reinforce.HasFlag(Parm.XInfiltrate);
		int where = DropScatter(ref hex, range, is_infil);
		// Cannot drop in an enemy hex.
		SideValue top_side = TopSide(hex);
		if (top_side != SideValue.XNoSide && top_side != Now.CurrentSide() &&
		!reinforce.HasFlag(Parm.XPlane | Parm.XGlider)) {
			Desc = MsgPlaceEnemy;
			return false;
		}
		// Cannot drop in overstack hex.
		if (IsOverstacked(reinforce)) {
			Desc = MsgPlaceMax;
			return false;
		}
		bool is_air = reinforce.HasFlag(Parm.XPlane);
		bool is_glider = reinforce.HasFlag(Parm.XGlider);
		bool is_copter = reinforce.HasFlag(Reinforce.XHelicopterReinf);
		bool is_airborne = is_air  || is_glider || is_copter;
		bool is_shallow = reinforce.HasFlag(Parm.XShallow);
		// Scattered reinforcements are placed one unit at a time.
		count = 0;
		for (int loop = 0; loop < reinforce.UnitList.Count; ) {
			Counter counter = reinforce.UnitList[loop];
			// Landing may incapacitate part of the landed troops.
			if (is_shallow && Now.CurrentSide() == _pdata.InvasionSide() &&
			Misc.random() < _pdata.InvasionPercent() / 100.0) {
				double mult = _pdata.InvasionLoss() / 100.0;
				int how = (int)(Misc.random() * mult * counter.Strength);
				if (how >= counter.Strength) {
					how = counter.Strength - 1;
				}
				CountLosses(counter, how);
			}
			if (!is_airborne || GoodDropHex(counter, hex, where, is_glider, is_copter)) {
				PlaceCounter(counter, hex);
				// PlaceCounter puts the counter last in the hex's list, so its index is Count - 1.
				position[count++] = Counters(hex).Count - 1;
			}
			reinforce.UnitList.RemoveAt(loop);
			if (range != 0) {
				break;
			}
		}
		ChangeHands(hex);
		return true;
	}
	/// <summary>
	/// Random walk of up to scatter steps. Each step draws an ordinal from 0 to NoDir, where NoDir
	/// means stay, and steps leading off the map are skipped. Infiltrators landing on an occupied
	/// hex move to an empty neighbour chosen through _pick, if one exists. The returned range from
	/// the start raises losses in GoodDropHex.
	/// </summary>
	private int DropScatter(ref HexCoor hex, int scatter, bool is_infiltration) {
		HexCoor from = new HexCoor(hex);
		// Try to land somewhere in circle of radius scatter-hexes.
		while (scatter-- > 0) {
			// Center means no change of direction.
			int ord = (int)(Misc.random() * ((int)DirectionValue.NoDir + 1));
			if (ord == (int)DirectionValue.NoDir) {
				continue;
			}
			DirectionValue where = Direction.IntToDirection(ord);
			// Skip directions leading off the map.
			if (!IsHex(where, hex, ref _thex)) {
				continue;
			}
			hex.Set(_thex);
		}
		// Infiltrators landing on an occupied hex shift to a random empty adjacent hex.
		if (is_infiltration && (Counters(hex).Count != 0)) {
			HexCoor empty = new HexCoor(-1, -1);
			_pick.Reset(1);
			for (DirectionValue dir = DirectionValue.UpDir; dir !=DirectionValue.NoDir; dir=Direction.Next(dir)) {
				if (!IsHex(dir, hex, ref _thex)) {
					continue;
				}
				if (Counters(_thex).Count != 0 || !_pick.Select()) {
					continue;
				}
				empty.Set(_thex);	
			}
			if (empty.IsValid()) {
				hex.Set(empty);
			}
		}
		return HexCoor.Range(hex, from);
	}
	// Helper for PlaceReinforce
	private bool GoodDropHex(Counter counter, HexCoor hex, int dist, bool is_glider, bool is_helicopter) {
		SideValue side = counter.Side();
		// Landing on an enemy hex shifts to an adjacent hex.
		if (TopSide(hex) == Misc.OtherSide(side) && !MoveAdj(counter, ref hex, is_helicopter)) {
			return false;
		}
		// Water and impassible terrain destroy the unit.
		if (Ground(hex) == Terrain.XWaterHex || Ground(hex) == Terrain.XImpassHex ||
		HasHexFlag(hex, Parm.XImpassibleHex)) {
			CountLosses(counter, counter.Strength);
			return false;
		}
		double mult = 0.0;
		bool is_impassible = false;
		if (!is_helicopter) {
			// Bad ground raises losses.
			is_impassible = BadGround(hex, is_glider);
			mult = is_impassible ? 0.6 : 0.2;
		}
		// Scatter distance raises losses.
		mult += 0.1 * dist;
		// Minefields raise losses.
		if (HasHexFlag(hex, Parm.XHeavyHex)) {
			mult += 0.02;
		} else if (HasHexFlag(hex, Parm.XRight)) {
			mult += 0.04;
		} else if (HasHexFlag(hex, Parm.XLight)) {
			mult += 0.06;
		}
		// Scale by side's air drop loss.
		mult *= _pdata.AirDropLoss(side) / 100.0;
		// Example: glider on good ground, scatter 2, XLight minefield and AirDropLoss 50 give
		// (0.2+0.2+0.06)*0.5 = 0.23, so a strength-10 unit loses 0 to 2 steps.
		int how = (int)(Misc.random() * mult * counter.Strength);
		if (how > counter.Strength) {
			how = counter.Strength;
		}
		if (CountLosses(counter, how)) {
			return false;
		}
		ApplyFatigue(counter, FatigueLoss(counter, how));
		// Shaken units become disrupted.
		if (is_impassible ||
		(!is_glider && !is_helicopter && (dist != 0 || !IsDaytime()))) {
			counter.AddFlag(Parm.XHidden);
		}
		counter.AddFlag(Parm.XMoved);
		return true;
	}
	/// <summary>
	/// Marsh and swamp are bad for everyone; gliders also count orchard, woods, jungle, rough,
	/// bocage and built-up terrain.
	/// </summary>
	private bool BadGround(HexCoor hex, bool is_glider) {
		Terrain terrain = Ground(hex);
		switch (terrain) {
		case Terrain.XMarshHex :
		case Terrain.XSwampHex :
			return true;
		default :
			break;
		}
		// Gliders also worried about this stuff.
		if (is_glider) {
			switch (Ground(hex)) {
			case Terrain.XOrchardHex :
			case Terrain.XForestHex :
			case Terrain.XJungleHex :
			case Terrain.XRoughHex :
			case Terrain.XBocageHex :
			case Terrain.XVillageHex :
			case Terrain.XTownHex :
			case Terrain.XCityHex :
			case Terrain.XIndustrialHex :
				return true;
			}
		}
		return false;
	}
	// Helper for PlaceReinforce
	private bool MoveAdj(Counter counter, ref HexCoor hex, bool is_helicopter) {
		SideValue side = counter.Side();
		_pick.Reset(1);
		HexCoor choice = new HexCoor(-1, -1);
		for (DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; dir = Direction.Next(dir)) {
			if (!IsHex(dir, hex, ref _thex)) {
				continue;
			}
			if (TopSide(_thex) != Misc.OtherSide(side) && _pick.Select()) {
				choice.Set(_thex);
			}
		}
		if (!choice.IsValid()) {
			CountLosses(counter, counter.Strength);
			return false;
		}
		hex.Set(choice);
		double mult = is_helicopter ? 0.4 : 0.8;
		int how = (int)(mult * counter.Strength);
		if (CountLosses(counter, how)) {
			return false;
		}
		ApplyFatigue(counter, FatigueLoss(counter, how));
		return true;
	}
	public string MoveX(HexCoor from, HexCoor to, int[] position, int number) {
		if (!MoveI(from, to, position, number)) {
			return Desc;
		}
		return "";
	}
	/// <summary>
	/// Full per-counter cost, with 0 meaning illegal and Desc set. Stacking is checked only when
	/// joining a friendly-topped hex or when a ship moves at sea; the rest comes from EmptyCost.
	/// </summary>
	public int MoveCost(Counter counter, HexCoor from, HexCoor to, int how_many, int how_much, int how_rail) {
		UnitItem unit = counter.Unit;
		SideValue side = counter.Side();
		bool is_naval = unit.Class == ClassValue.XNavalClass;
		bool is_flying = IsFlying(counter);
		// Stacking only checked when joining friends or ships at sea.
		if (TopSide(to) == side || (is_naval && Ground(to) == Terrain.XWaterHex)) {
			if (IsOverstacked(how_many, how_much, to, is_naval, is_flying)) {
				Desc = MsgMaxStacking;
				return 0;
			}
		}
		return EmptyCost(counter, from, to, how_many, how_much, how_rail);
	}
	/// <summary>
	/// Cost ignoring destination stacking, with rules in priority order: impassible flag, unit
	/// mode, built-bridge direction, Rail Mode at 1 per hex, flying at 4, river crossing, and
	/// broken units closing on the enemy. After those come road or ground cost, climbing, visible
	/// minefields and ZOC.
	/// </summary>
	public int EmptyCost(Counter counter, HexCoor from, HexCoor to, int how_many, int how_much, int how_rail) {
		UnitItem unit = counter.Unit;
		SideValue side = counter.Side();
		if (HasHexFlag(to, Parm.XImpassibleHex)) {
			Desc = MsgImpassible;
			return 0;
		}
		if (!CanMove(counter)) {
			return 0;
		}
		DirectionValue dir = Direction.FromTo(from, to);
		// Units with a built bridge can only move along it.
		if (counter.HasFlag(Parm.XPersistentHex) && dir != counter.Facing) {
			if (Ground(from) != Terrain.XWaterHex || Direction.Other(dir) != counter.Facing) {
				Desc = MsgNoBuilding;
				return 0;
			}
		}
		// Rail Mode movement.
		if (counter.HasFlag(Parm.XDemolitionHex)) {
			if (CanRail(counter, from, to, how_many, how_rail)) {
				return 1;
			}
			DirectionSet broken = BridgeDamage(from);
			if (!HasRail(from, to)) {
				Desc = MsgNoRailExists;
			} else if (HasHexFlag(to, Parm.x_XRailMask) || broken.Has(dir)) {
				Desc = MsgRailDamage;
			} else {
				Desc = MsgNoRailMove;
			}
			return 0;
		}
		if (IsFlying(counter)) {
			return 4;
		}
		// River crossing without usable bridge.
		if (HasRiver(from, to) && !CanBridgeMove(counter, from, to)) {
			if (CanFerry(counter, from, to)) {
				return Allowance(counter);
			}
			// A fixed ferry costs XVSTMultiple times the allowance; it fails if used this turn,
			// for more than one counter, or for a combined counter.
			if (CanUseFerry(counter, from, to)) {
				if (FerryUse(from).Has(dir)) {
					Desc = MsgUsedFerry;
				} else if (how_many > 1) {
					Desc = MsgOneFerry;
				} else if (counter.SubUnits.Count > 0) {
					Desc = MsgCombinedFerry;
				} else {
					return XVSTMultiple * Allowance(counter);
				}
			} else if (!HasBridge(from, to)) {
				Desc = MsgNoBridge;
			} else if (!counter.HasFlag(Parm.XRubbleHex)) {
				Desc = MsgModeBridge;
			} else {
				Desc = MsgGoodBridge;
			}
			return 0;
		}
		// Broken units cannot move closer to enemy.
		if (counter.HasFlag(Parm.XFortHex) && SpottedEnemyRange(to) < SpottedEnemyRange(from)) {
			Desc = MsgBrokenEnemy;
			return 0;
		}
		int cost = 0;
		// Road rates need CanRoad, a destination without rubble or with it cleared, and no
		// obstacle; otherwise GroundCost applies.
		if (CanRoad(counter, from, to, how_many, how_much) &&
		(!HasHexFlag(to, Parm.XRubbleHex) || HasHexFlag(to, Parm.XClearedHex)) &&
		!HasObstacle(to)) {
			cost = RoadCost(counter, from, to);
		} else {
			cost = GroundCost(counter, from, to);
		}
		if (cost == 0) {
			return 0;
		}
		// Climbing costs extra.
		int climb = Meters(to) - Meters(from);
		if (climb > 0) {
			cost += climb * _pdata.MoveElev() / 100;
		}
		// Mine clearing units stop at visible minefields.
		if (HasHexFlag(to, Parm.XLight | Parm.XHeavyHex | Parm.XRight) &&
		unit.HasFlag(Parm.x_XBigRad | Parm.x_XSmallRad) && IsVisibleHex(to)) {
			cost += ActionCost(counter);
		}
		// ZOC adjustments apply only to the moving side's own counters.
		if (side == Now.CurrentSide()) {
			ZOCMovement(counter, from, to, ref cost, how_much);
		}
		return cost;
	}
	/// <summary>
	/// A jump needs a non-adjacent destination not held by the enemy, a selection made only of
	/// flying helicopters, and an enemy-topped neighbour mid. The same direction that leads from
	/// 'from' to mid must lead on from mid to 'to', giving a straight two-hex line.
	/// </summary>
	private bool CanFly(HexCoor from, out HexCoor mid, HexCoor to, int[] position, int number) {
		mid = new HexCoor(-1, -1);
		SideValue my_side = Now.CurrentSide();
		SideValue other = Misc.OtherSide(my_side);
		// Only jumps over a hex apply.
		DirectionValue dir = Direction.FromTo(from, to);
		if (dir != DirectionValue.NoDir) {
			return false;
		}
		if (!AllFlyingHelicopters(from, position, number)) {
			return false;
		}
		if (TopSide(to) == other) {
			return false;
		}
		// Must fly straight over an enemy hex.
		for (DirectionValue step = DirectionValue.UpDir; step != DirectionValue.NoDir; step = Direction.Next(step)) {
			if (IsHex(step, from, ref mid) && TopSide(mid) == other) {
				DirectionValue next = Direction.FromTo(mid, to);
				if (step == next) {
					return true;
				}
			}
		}
		return false;
	}
	/// <summary>
	/// Checks every unit before charging any, so a failure leaves all counters untouched. Each unit
	/// pays a flat 12 plus BulletCost if bullets were bought, and CanMoveOne lets a unit go
	/// regardless. The destination is spotted by the mover, and MakeAllUnknown is applied unless
	/// all movers are broken.
	/// </summary>
	private bool FlyingMove(HexCoor from, HexCoor mid, HexCoor to, int[] position,
	int number) {
		// No units selected.
		if (number == 0) {
			Desc = MsgNoSelected;
			return false;
		}
		// Unit blocked by other side.
		SideValue my_side = Now.CurrentSide();
		if (TopSide(from) != my_side) {
			Desc = MsgOtherSide;
			return false;
		}
		// Can Move with Move and not Movement Phase.
		if (HasOption(XOptManualDF) && (Now.CurrentPhase() != PhaseValue.XMovePhase)) {
			Desc = MsgMovePhase;
			return false;
		}
		// Unit blocked by movement allowance.
		int loop;
		for (loop = 0; loop < number; ++loop) {
			Counter counter = Counters(from)[position[loop]];
			UnitItem unit = counter.Unit;
			int cost = 12;
			if (counter.HasFlag(Parm.XRailDamageHex)) {
				cost += BulletCost(counter);
			}
			if (!CanMoveOne(counter) && cost + counter.Movement > Allowance(counter)) {
				Desc = MsgExceeded;
				return false;
			}
		}
		for (loop = 0; loop < number; ++loop) {
			Counter counter = Counters(from)[position[loop]];
			UnitItem unit = counter.Unit;
			int cost = 12;
			if (counter.HasFlag(Parm.XRailDamageHex)) {
				cost += BulletCost(counter);
			}
			counter.PayMovement(cost);
			// Mark unit as moved.
			counter.AddFlag(Parm.XMoved);
			counter.DelScratch(Parm.w_XBridgeComplete);
			counter.AddFlag(Parm.XFlewHelicopter);
			counter.AddFlag(Parm.XValRubbleXVST);
			counter.AddScratch(Parm.w_XJumped);
			Breakdown(counter, cost, to);
		}
		MoveTo(from, to, position, number);
		SpotSet(to, my_side, SpottedValue.SpottedYes, true);
		if (!AllBroken(to, position, number)) {
			MakeAllUnknown(to, SideValue.XNoSide);
		}
		return true;
	}
	/// <summary>
	/// Marks the whole allowance as used, ending movement for the selection.
	/// </summary>
	private void Freeze(HexCoor hex, int[] position, int number) {
		for (int loop = 0; loop < number; loop++) {
			Counter counter = Counters(hex)[position[loop]];
			counter.Movement = Allowance(counter);
		}
	}
	/// <summary>
	/// Stack-level checks come first, then the per-unit CanMove, where the first failing unit's
	/// Desc stands. unselected and rail are computed once from the 'from' stack and passed on as
	/// how_much and how_rail.
	/// </summary>
	private bool CanMove(HexCoor from, HexCoor to, int[] position, int number) {
		// No units selected.
		if (number == 0) {
			Desc = MsgNoSelected;
			return false;
		}
		// Unit blocked by other side.
		SideValue my_side = Now.CurrentSide();
		if (TopSide(from) != my_side) {
			Desc = MsgOtherSide;
			return false;
		}
		// Unit blocked by enemy at destination.
		if (TopSide(to) == Misc.OtherSide(TopSide(from))) {
			Desc = MsgEnemyUnits;
			return false;
		}
		// Destination must be adjacent.
		DirectionValue dir = Direction.FromTo(from, to);
		if (dir == DirectionValue.NoDir) {
			Desc = MsgNonAdjacent;
			return false;
		}
		// ZOC to ZOC move.
		if (BlockedZOCtoZOC(from, position, number, to)) {
			Desc = MsgEnemyZOC;
			return false;
		}
		// Used to compute road costs.
		int unselected = TotalNonSelected(from, position, number);
		int rail = TotalRailSelected(from, position, number);
		for (int loop = 0; loop < number; ++loop) {
			Counter counter = Counters(from)[position[loop]];
			if (!CanMove(counter, from, to, number, unselected, rail)) {
				return false;
			}
		}
		return true;
	}
	/// <summary>
	/// Blocks only when both hexes are in enemy ZOC, not all selected units may move in ZOC, and
	/// the move is not a forced bridge move. Either XOptLockingZOC must be on, or the scenario must
	/// have no ZOC multiplier and a destination that is not friendly.
	/// </summary>
	private bool BlockedZOCtoZOC(HexCoor from, int[] position, int number, HexCoor to) {
		SideValue my_side = Now.CurrentSide();
		// Start and destination hex both must be enemy ZOC.
		if (!InZOC(from, my_side) || !InZOC(to, my_side)) {
			return false;
		}
		// All units can move under any condition.
		if (AllCanMoveZOC(from, position, number)) {
			return false;
		}
		// Special exception for bridging.
		if (IsForcedBridgeMove(from, position, number, to)) {
			return false;
		}
		// Blocked under ZOC option, or without ZOC multiplier unless moving to friends.
		return HasOption(XOptLockingZOC) || (_pdata.ZOCMultiplier() == 0 &&
		   TopSide(to) != my_side);
	}
	// Checks a single counter's move.
	private bool CanMove(Counter counter, HexCoor from, HexCoor to, int how_many,
	int how_much, int how_rail) {
		UnitItem unit = counter.Unit;
		// Unit blocked by phase.
		if (HasOption(XOptManualDF) && Now.CurrentPhase() != PhaseValue.XMovePhase) {
			Desc = MsgMovePhase;
			return false;
		}
		int cost = MoveCost(counter, from, to, how_many, how_much, how_rail);
		// MoveCost() has Desc set.
		if (cost == 0) {
			return false;
		}
		// Bought bullets add to movement cost.
		if (counter.HasFlag(Parm.XRailDamageHex)) {
			cost += BulletCost(counter);
		}
		// Extra cost for patrolling units.
		if (counter.HasXFlag(Parm.w_XChosen)) {
			cost += Allowance(counter)/2;
		}
		if (CanMoveOne(counter)) {
			return true;
		}
		// Unit blocked by too little movement allowance.
		if (cost + counter.Movement > Allowance(counter)) {
			Desc = "X";
			return false;
		}
		return true;
	}
	/// <summary>
	/// Recomputes every cost against the 'from' stack; it must run before MoveTo, because counters
	/// are found by position in 'from' and the stacking and road figures depend on the unmoved
	/// stacks.
	/// </summary>
	private void PayMoveCosts(HexCoor from, HexCoor to, int[] position, int number) {
		// Used to compute road costs.
		int unselected = TotalNonSelected(from, position, number);
		int rail = TotalRailSelected(from, position, number);
		for (int loop = 0; loop < number; ++loop) {
			Counter counter = Counters(from)[position[loop]];
			PayMoveCosts(counter, from, to, number, unselected, rail);
		}
	}
	// Should only be called by PayMoveCosts(). 
	private void PayMoveCosts(Counter counter, HexCoor from, HexCoor to, int how_many,
	int how_much, int how_rail) {
		UnitItem unit = counter.Unit;
		int cost = MoveCost(counter, from, to, how_many, how_much, how_rail);
		// Extra cost for patrolling units.
		if (counter.HasXFlag(Parm.w_XChosen)) {
			cost += Allowance(counter)/2;
		}
		counter.PayMovement(cost);
		// Mark unit as moved.
		counter.AddFlag(Parm.XMoved);
		counter.DelScratch(Parm.w_XBridgeComplete);
		counter.DelFlag(Parm.XBridgeDamageHex);
		counter.DelFlag(Parm.XValDigging);
		counter.DelFlag(Parm.XValHasStackFacing);
		counter.DelXFlag(Parm.w_XChosen);
		counter.AddFlag(Parm.XFlewHelicopter);
		counter.AddFlag(Parm.XValRubbleXVST);
		counter.DelFlag(Parm.XClearedHex);
		counter.Plotted = new HexCoor(-1, -1);
		Breakdown(counter, cost, to);
		// Mine clearing units entering minefields start clearing.
		if (HasHexFlag(to, Parm.x_XMinMask)) {
			if (unit.HasFlag(Parm.x_XBigRad | Parm.x_XSmallRad)) {
				counter.AddFlag(Parm.XRadiationHex);
			}
		} else {
			counter.DelFlag(Parm.XRadiationHex);
		}
		counter.DelFlag(Parm.XPlottedAxisHex);
		if (ShouldSetup(counter)) {
			counter.AddFlag(Parm.XMustSetupBattle);
		}
		// Night movement may cause disruption.
		NightDisruption(counter, from, to, how_many, how_much);
	}
	/// <summary>
	/// Chance is NightMove percent, scaled by quality unless NightMove is 100, with quality 4
	/// unchanged; e.g. NightMove 20 at quality 1 gives 0.8. No roll is made in daytime, in Rail
	/// Mode, on road-rate Travel Mode moves, or for broken units.
	/// </summary>
	private void NightDisruption(Counter counter, HexCoor from, HexCoor to, int how_many,
	int how_much) {
		UnitItem unit = counter.Unit;
		double prob = _pdata.NightMove() / 100.0;
		// Chance of disruption depends on quality.
		if (_pdata.NightMove() != 100) {
			switch (unit.Quality) {
			case 6 :
				prob *= 0.25;
				break;
			case 5 :
				prob *= 0.50;
				break;
			case 3 :
				prob *= 1.50;
				break;
			case 2 :
				prob *= 2.00;
				break;
			case 1 :
				prob *= 4.00;
				break;
			}
		}
		if (IsDaytime() || counter.HasFlag(Parm.XDemolitionHex)) {
			return;
		}
		// Road movement in Travel Mode is safe.
		if (counter.HasFlag(Parm.XRubbleHex) &&
		CanRoad(counter, from, to, how_many, how_much)) {
			return;
		}
		// Broken units are not disrupted further.
		if (counter.HasFlag(Parm.XFortHex) || Misc.random() >= prob) {
			return;
		}
		counter.AddFlag(Parm.XHidden);
		return;
	}
	// See CanMove for context.
	protected bool CanMoveMode(Counter counter) {
		UnitItem unit = counter.Unit;
		// Unit blocked by zero speed.
		if (unit.Speed == 0) {
			Desc = MsgNoMovement;
			return false;
		}
		// Unit blocked by fixed.
		if (counter.HasFlag(Parm.XFixed)) {
			Desc = MsgNoFixed;
			return false;
		}
		// Unit blocked by bridge building or plotted fire.
		if (counter.HasFlag(Parm.XClearedHex)) {
			if (unit.Type == TypeValue.XEngineerType) {
				Desc = MsgNoBuilding;
			} else {
				Desc = MsgNoPlotted;
			}
			return false;
		}
		return true;
	}
	// Must be governed by CanMove() for legality.
	protected void ZOCMovement(Counter counter, HexCoor from, HexCoor to, ref int
	move_cost, int how_much) {
		UnitItem unit = counter.Unit;
		SideValue side = unit.Side();
		int all = Allowance(counter);
		if (!InSpottedZOC(from, side) || !InSpottedZOC(to, side) ||
		TopSide(to) == Misc.OtherSide(side) || how_much == 0) {
			return;
		}
		int mult = _pdata.ZOCMultiplier();
		// Bridged ZOC to ZOC movement costs all.
		if (HasBridge(from, to)) {
			move_cost = all;
			return;
		}
		// Blocked under ZOC option.
		if (!CanMoveZOC(counter) && HasOption(XOptLockingZOC)) {
			move_cost = 0;
			return;
		}
		// Normal case.
		if (mult != 0) {
			move_cost = move_cost * mult;
			return;
		}
		// Moving to friends costs all.
		if (TopSide(to) == side || CanMoveZOC(counter)) {
			move_cost = all;
			return;
		}
		move_cost = 0;
	}
	/// <summary>
	/// Drops the finished-bridge flag and sets w_XAbandoned, which makes CanBridgeBuild refuse a
	/// new bridge for the unit.
	/// </summary>
	protected bool AbandonBridgeI(HexCoor hex, int[] position, int count) {
		if (!CanAbandonBridge(hex, position, count)) {
			return false;
		}
		for (int loop = 0; loop < count; loop++) {
			Counter counter = Counters(hex)[position[loop]];
			counter.DelFlag(Parm.XPersistentHex);
			counter.AddXFlag(Parm.w_XAbandoned);
		}
		return true;
	}
	/// <summary>
	/// Stopping a patrol charges half the allowance and starting one charges the whole allowance,
	/// matching the limits in CanPatrolling.
	/// </summary>
	protected bool OnPatrollingI(HexCoor hex, int[] position, int count) {
		if (!CanPatrolling(hex, position, count)) {
			return false;
		}
		for (int loop = 0; loop < count; loop++) {
			Counter counter = Counters(hex)[position[loop]];
			if (counter.HasXFlag(Parm.w_XChosen)) {
				counter.DelXFlag(Parm.w_XChosen);
				counter.PayMovement(Allowance(counter) / 2);
			} else {
				counter.AddXFlag(Parm.w_XChosen);
				counter.PayMovement(Allowance(counter));
			}
		}
		return true;
	}
	/// <summary>
	/// Toggles XPlottedAxisHex as the mine-laying marker, and starting cancels mine clearing and
	/// digging in. Non-engineers, and bridge layers without x_XManualMine, are left unchanged.
	/// </summary>
	protected bool LayingMinesI(HexCoor hex, int[] position, int number) {
		if (!CanLayingMines(hex, position, number)) {
			return false;
		}
		for (int loop = 0; loop < number; loop++) {
			Counter counter = Counters(hex)[position[loop]];
			UnitItem unit = counter.Unit;
			if (counter.HasFlag(Parm.XPlottedAxisHex)) {
				counter.DelFlag(Parm.XPlottedAxisHex);
			} else if (unit.Type == TypeValue.XEngineerType) {
				if (!unit.IsBridgelaying() || unit.HasFlag(Parm.x_XManualMine)) {
					counter.AddFlag(Parm.XPlottedAxisHex);
					counter.DelFlag(Parm.XRadiationHex);
					counter.DelFlag(Parm.XBridgeDamageHex);
					counter.DelScratch(Parm.w_XBridgeComplete);
				}
			}
		}
		return true;
	}
	protected bool GroundReconI(HexCoor hex, int[] position, int number) {
		if (!CanGroundRecon(hex, position, number)) {
			return false;
		}
		for (int loop = 0; loop < number; loop++) {
			Counter counter = Counters(hex)[position[loop]];
			GroundRecon(counter, hex);
		}
		return true;
	}
	/// <summary>
	/// If every selected counter carries XNonPersistHex the request is a breakdown and needs no
	/// checks. Otherwise the first selected unit leads and every other must CanCombine with it, and
	/// Combine handles both cases.
	/// </summary>
	protected bool CombineI(HexCoor hex, int[] position, int number) {
		// Only combining needs checks, breakdown is always allowed.
		bool combining = false;
		for (int loop = 0; loop < number; loop++) {
			Counter counter = Counters(hex)[position[loop]];
			if (!counter.HasFlag(Parm.XNonPersistHex)) {
				combining = true;
			}
		}
		if (combining) {
			Counter lead = Counters(hex)[position[0]];
			UnitItem lead_unit = lead.Unit;
			if (!lead_unit.CanCombine()) {
				Desc = MsgCantCombine;
				return false;
			}
			for (int loop = 1; loop < number; loop++) {
				Counter counter = Counters(hex)[position[loop]];
				UnitItem unit = counter.Unit;
				if (!unit.CanCombine(lead_unit)) {
					Desc = MsgCantCombine;
					return false;
				}
			}
		}
		Combine(hex, position, number);
		return true;
	}
	/// <summary>
	/// Toggles the digging-in marker XBridgeDamageHex, and starting cancels mine clearing and
	/// laying. Both directions mark the unit moved and cancel bridge building or plotted fire.
	/// </summary>
	protected bool DiggingInI(HexCoor hex, int[] position, int number) {
		if (!CanDiggingIn(hex, position, number)) {
			return false;
		}
		for (int loop = 0; loop < number; loop++) {
			Counter counter = Counters(hex)[position[loop]];
			if (counter.HasFlag(Parm.XBridgeDamageHex)) {
				counter.DelFlag(Parm.XBridgeDamageHex);
			} else {
				counter.AddFlag(Parm.XBridgeDamageHex);
				counter.DelFlag(Parm.XRadiationHex);
				counter.DelFlag(Parm.XPlottedAxisHex);
			}
			counter.AddFlag(Parm.XMoved);
			counter.DelScratch(Parm.w_XBridgeComplete);
			counter.DelFlag(Parm.XClearedHex);
			counter.Plotted = new HexCoor(-1, -1);
		}
		return true;
	}
	/// <summary>
	/// Offers edges with a river, stream, gully or tank ditch that lack an engineer bridge, plus
	/// pontoon sites while the side's PontoonWait is nonzero.
	/// </summary>
	protected DirectionSet StartBridgeI(HexCoor hex, int[] position, int number) {
		// Cannot make bridge against other side or where bridge already exists.
		if (!CanBridgeBuild(hex, position, number)) {
			return new DirectionSet(0);
		}
		// Collect directions.
		SideValue side = TopSide(hex);
		DirectionSet result = new DirectionSet(0);
		for (DirectionValue dir = DirectionValue.UpDir; dir !=DirectionValue.NoDir; dir=Direction.Next(dir)) {
			if (!IsHex(dir, hex, ref _thex)) {
				continue;
			}
			// Must click to actual bridge-like sides.
			if (HasRiver(hex, _thex) || Sides(hex, HexSide.XStreamSide).Has(dir) ||
			Sides(hex, HexSide.XGullySide).Has(dir) || TankDitch(hex).Has(dir)) {
				if (!HasEngBridge(hex, _thex, SideValue.XNoSide)) {
					result.Add(dir);
				}
			}
			// Check pontoons.
			if (_pdata.PontoonWait(side) != 0 && CanBuildBig(hex, dir)) {
				result.Add(dir);
			}
		}
		// Only offer directions if some unit is not yet building.
		for (int loop = 0; loop < number; loop++) {
			Counter counter = Counters(hex)[position[loop]];
			if (!counter.HasFlag(Parm.XClearedHex) && !counter.HasFlag(Parm.XPersistentHex)) {
				return result;
			}
		}
		return new DirectionSet(0);
	}
	protected bool BridgeBuildI(HexCoor hex, int[] position, int number, DirectionValue dir =
	DirectionValue.NoDir) {
		// Cannot make bridge against other side or where bridge already exists.
		if (!CanBridgeBuild(hex, position, number)) {
			return false;
		}
		BridgeBuild(hex, position, number, dir);
		return true;
	}
	/// <summary>
	/// Pays before toggling (see PayTravelModeCosts), then calls ChangeHands on the hex.
	/// </summary>
	protected bool TravelModeI(HexCoor hex, int[] position, int number) {
		if (!CanTravelMode(hex, position, number)) {
			return false;
		}
		PayTravelModeCosts(hex, position, number);
		TravelMode(hex, position, number);
		ChangeHands(hex);
		return true;
	}
	/// <summary>
	/// Toggles before paying, the reverse of TravelModeI, so PayRailModeCosts sees the new mode.
	/// </summary>
	protected bool RailModeI(HexCoor hex, int[] position, int number) {
		if (!CanRailMode(hex, position, number)) {
			return false;
		}
		RailMode(hex, position, number);
		PayRailModeCosts(hex, position, number);
		return true;
	}
	protected bool DamageRailI(HexCoor hex, int[] position, int number) {
		if (!CanDamageRail(hex, position, number)) {
			return false;
		}
		DamageRail(hex, position, number);
		return true;
	}
	protected bool DamageFerryI(HexCoor hex, int[] position, int number) {
		if (!CanDamageFerry(hex, position, number)) {
			return false;
		}
		DamageFerry(hex, position, number);
		return true;
	}
	/// <summary>
	/// Protect acts around the scheduled location before scatter can move the landing hex. Costs
	/// are then paid on the final hex, and MakeAllUnknown is applied unless all placed units are
	/// broken. A minefield there is marked penetrated unless only flying helicopters arrived.
	/// </summary>
	protected bool PlaceI(Reinforce reinforce, int[] position, ref int count, ref HexCoor
	hex) {
		hex = reinforce.Location;
		// Protect clears enemies near or forbids friends near entry hex.
		int protect = reinforce.Protection;
		if (protect != 0 && !Protect(hex, protect)) {
			return false;
		}
		if (!PlaceReinforce(reinforce, position, ref count, ref hex)) {
			return false;
		}
		PayReinforceCosts(ref reinforce, position, count, hex);
		if (!AllBroken(hex, position, count)) {
			MakeAllUnknown(hex, SideValue.XNoSide);
		}
		// Helicopters flying over minefield don't penetrate it.
		if (HasHexFlag(hex, Parm.x_XMinMask) &&
		!AllFlyingHelicopters(hex, position, count)) {
			AddHexFlag(hex, Parm.XPenetratedHex);
		}
		return true;
	}
	/// <summary>
	/// Removal needs the Movement Phase whatever the options. The hex must be a boundary hex or an
	/// objective of the current side with negative Value, and no selected unit may be fixed.
	/// </summary>
	protected bool RemoveI(HexCoor hex, int[] position, int number) {
		if (number == 0) {
			Desc = MsgNoRemove;
			return false;
		}
		// Can only remove units in movement phase.
		if (Now.CurrentPhase() != PhaseValue.XMovePhase) {
			Desc = MsgRemoveMove;
			return false;
		}
		// Cannot remove other side.
		if (TopSide(hex) != Now.CurrentSide()) {
			Desc = MsgRemoveOther;
			return false;
		}
		Objective objective = GetObjective(hex);
		// Can only remove those on boundary edge or non-objective exit.
		if (!IsBoundaryHex(hex) && (objective.Value >= 0 ||
		objective.Side() != Now.CurrentSide())) {
			Desc = MsgRemoveExit;
			return false;
		}
		for (int loop = 0; loop < number; ++loop) {
			Counter counter = Counters(hex)[position[loop]];
			UnitItem unit = counter.Unit;
			// Cannot remove fixed units.
			if (counter.HasFlag(Parm.XFixed)) {
				Desc = MsgRemoveFixed;
				return false;
			}
		}
		Depart(hex, position, number);
		return true;
	}
	/// <summary>
	/// Turns the selection, then calls Forward on the same selection, as ForwardX would.
	/// </summary>
	protected bool ClockwiseI(HexCoor hex, int[] position, int number) {
		if (!CanTurn(hex, position, number)) {
			return false;
		}
		Clockwise(hex, position, number);
		Forward(hex, position, number);
		return true;
	}
	protected bool CounterclockI(HexCoor hex, int[] position, int number) {
		if (!CanTurn(hex, position, number)) {
			return false;
		}
		Counterclock(hex, position, number);
		Forward(hex, position, number);
		return true;
	}
	/// <summary>
	/// A helicopter jump is tried first. After a failed move, a destination with a reveal-mask flag
	/// becomes spotted by the mover. Ferry use is decided before paying because both ferry tests
	/// need Movement 0, and costs are paid before MoveTo because they are read from the 'from'
	/// stack.
	/// </summary>
	protected bool MoveI(HexCoor from, HexCoor to, int[] position, int number) {
		HexCoor mid;
		// Helicopters may jump over an enemy hex.
		if (CanFly(from, out mid, to, position, number)) {
			return FlyingMove(from, mid, to, position, number);
		}
		if (!CanMove(from, to, position, number)) {
			// Failed move reveals hidden obstacles.
			if (HasHexFlag(to, Parm.x_XRevealMask)) {
				SpotSet(to, TopSide(from), SpottedValue.SpottedYes, true);
			}
			return false;
		}
		DirectionValue dir = Direction.FromTo(from, to);
		DirectionSet used = FerryUse(from);
		if (UsingFerry(from, to, position, number)) {
			used.Add(dir);
		}
		PayMoveCosts(from, to, position, number);
		SetFerryUse(from, used);
		MoveTo(from, to, position, number);
		SideValue my_side = Now.CurrentSide();
		SpotSet(to, my_side, SpottedValue.SpottedYes, true);
		if (!AllBroken(to, position, number)) {
			MakeAllUnknown(to, SideValue.XNoSide);
		}
		// Entering enemy ZOC ends movement.
		if (InZOC(to, my_side) && HasOption(XOptManualDF)) {
			Freeze(to, position, number);
		}
		return true;
	}
}
