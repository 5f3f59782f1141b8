/*
 * Runs one ground assault against a single defending hex. A caller sets the target with SetDefend,
 * commits stacks from adjacent hexes with AddAttack, and may check the setup with GoodAssaultX or
 * AssaultOddsI before calling AssaultResolve. Committed attackers carry the ScratchAssault scratch
 * bit, and together with the _def coordinate that bit is the state every method shares;
 * AssaultReset clears both. AssaultCalc rebuilds the attacker and defender totals, and the resolve
 * step turns them into loss totals through _pdata. It then spreads the losses randomly over
 * counters and, when the defenders give way, retreats them, reduces those left behind and advances
 * the attackers. A failure is reported by setting _desc and returning false, or by returning that
 * message as a string.
 */
using System;
using System.Linq;

using Clash;

/// <summary>
/// Relies on the board, counter, option and _pdata helpers of its AirMine base for hex contents,
/// movement costs, flags and result tables.
/// </summary>
public class Assault : AirMine {
	// Private
	private const string MsgAssaultPhase = "Can only initiate assault in Assault Phase";
	private const string MsgNoUnits = "No units in target hex";
	private const string MsgOwnUnits = "Cannot assault against own units";
	private const string MsgNoDefending = "No defending hex has been specified";
	private const string MsgNoAttacking = "No attacking units have been selected";
	private const string MsgNonAdjacent = "Cannot assault from non-adjacent hex";
	private const string MsgUnitCommited = "Unit is already commited to assault";
	private const string MsgCannotMove = "Units cannot make move into defending hex";
	private const string MsgAllAttacked = "Cannot assault with units that have already assaulted";
	private const string MsgTotalForce = "Total attacking force exceeds stacking limitations";
	private const string MsgNoFixed = "Fixed unit cannot assault";
    private const string MsgNoDisrupted = "Cannot assault with Disrupted units";
	private const string MsgLossOf = "Loss of ";
	private const string MsgToDefender = " to defender\n    and ";
	private const string MsgToAttacker = " to attacker\n";
	private const string MsgDefenderLoss = "Defender defeated\n";
	private const string MsgAttackerLoss = "Attacker fails to take hex\n";
	private const string MsgAttacking = "Attacking at ";
	private const string MsgModifierOf = "Modifier of "; 
	private const string MsgAttOther = "Cannot assault using units from other side";
	private const string MsgOverrun = "Defending hex overrun\n";
	private const string MsgUnknown = "Unknown assault odds (Fog Of War)";
	private const string MsgAuto = "Assault Overrun";
	private const string MsgTo = " to ";
	private const string MsgNoMP = "Unit does not have enough Movement Points to assault";
	private const string MsgNoAssault = "Unit is not capable of assaulting";
	private const string MsgNoDigging = "Unit Digging-In cannot assault";
	private const string MsgAttModifier = "Attack modifier of ";
	private const string MsgDefModifier = "Defend modiifer of ";
	private const string MsgNoBuilding = "Units building or maintaining bridge cannot assault";
	private const string MsgNoPlotted = "Plotted artillery cannot assault";
	private const string MsgNoMines = "Units clearing or laying mines cannot assault";
	private const string MsgNoDeploying = "Units deploying from Travel Mode cannot assault";
	private const string MsgCapturePre = "Defenders have ";
	private const string MsgCapturePost = " captured\n";
	private const string MsgNoRetreat = "Defender cannot retreat ";
	private const string MsgMaxFatigue = "Units at Maximum Fatigue cannot assault";
	private const string MsgNoRailMode = "Units in Rail Mode cannot assault";
	private const string MsgNoBroken = "Cannot assault with Broken units";
	private const string MsgCombinedArms = "Combined Arms Penalty for ";
	private const string MsgCombinedOrg = "Combined Organization Penalty applies";
	private const string MsgNoMoveFire = "Units cannot move, fire, and assault in one turn";
	private const string MsgNoHQ = "HQ units cannot assault";
	private const string MsgNoSupply = "Supply units cannot assault";
	private const string MsgNoFlying = "Flying helicopters cannot assault";
	private const string MsgHasDemolition = "Has Demolition Units";
	private const string MsgNoFerry = "Assaults across a ferry can only be conducted by a single unit";

	/// <summary>
	/// Per-counter scratch bits: ScratchAssault marks a committed attacker, and ScratchUnsetGun
	/// marks a counter that RetreatState gave XRubbleHex for the retreat only, so RetreatRestore
	/// knows what to undo.
	/// </summary>
	private const uint ScratchAssault = 1u;
	private const uint ScratchUnsetGun = 32u;
	private const uint ScratchFixed = 64u;
	private const uint XFlagDense = 1u;
	private const uint FlagDisrupted = 2u;
	private const uint FlagAttacked = 4u;
	private const uint FlagFired = 8u;
	private const uint FlagFixed = 64u;
	private const uint FlagPersistentFire = 128u;
	private const uint FlagBridgingMask = 196608u;
	private const uint FlagTravelMask = 524544u;
	private const uint FlagDisruptedMask = 2097154u;
	private const uint FlagMinesMask = 41943040u;
	private const uint FlagDemolitionsMask = 42139648u;
	private const uint FlagAttackDefend = 134217728u;
	private const uint FlagCaptured = 1073741824u;
	private const uint FlagAssaultMarks = 16417u;
	private const uint UnitTransportedArt = 1u;
	private const uint HexEntrenchedMask = 12u;
	private const uint HexNoRetreatMask = 112u;
	private const uint HexPenetrationsMask = 240u;
	/// <summary>
	/// With OptActivation set, an assault may only start in the assault phase and HasAssaultCost
	/// always passes. Movement is then not paid at resolution. OptDoubleResolution averages two
	/// result-table draws.
	/// </summary>
	private const int OptActivation = 1;
	private const int OptDoubleResolution = 16;
	/// <summary>
	/// CanAttack rejects a counter only when its Fatigue equals this value exactly.
	/// </summary>
	private const int MaxFatigue = 300;

	/// <summary>
	/// Holds the message from the most recent failed check; the public string wrappers return it.
	/// </summary>
	private string _desc;

	/// <summary>
	/// Defender totals built by DefendStrength. _def_quality starts at -100 and keeps the highest
	/// UnitModify value found, and _def_defend is forced to at least 1 because it is used as a
	/// divisor.
	/// </summary>
	private int _def_count;
	private int _def_assault;
	private int _def_defend;
	private int _def_hard;
	private int _def_strength;
	private int _def_quality;

	/// <summary>
	/// Attacker totals. _att_quality starts at 100 and keeps the lowest UnitModify value, and
	/// _att_mounted stays true only while every committed attacker is mounted. _att_count and
	/// _att_stack are also bumped by CanAttack between recalculations.
	/// </summary>
	private int _att_count;
	private int _att_stack;
	private int _att_assault;
	private int _att_defend;
	private int _att_hard;
	private int _att_strength;
	private int _att_ground;
	private int _att_hexside;
	private int _att_quality;
	private bool _att_mounted;

	/// <summary>
	/// _combined_arms sums the per-hex CombinedArms penalties. _combined_org costs the attacker 20
	/// points of advantage in AssaultResults. _has_demolition is set by AttackHard and makes
	/// DefendStrength mark the defending hex while it evaluates defenders.
	/// </summary>
	private int _combined_arms;
	private bool _combined_org;
	private bool _has_demolition;

    /// <summary>
    /// The division org of the first attacker counted, which later attackers are compared against.
    /// </summary>
    private Item _attacking_org;

	// Constructor
    public Assault(FileOpener file_open) : base(file_open) {
		// Field initializers run before this body, so _def is still (-1,-1) here and the neighbour
		// scratch clearing in AssaultReset is skipped.
		AssaultReset();
	}

	// Properties
    HexCoor _def = new HexCoor(-1, -1);
    Clash.Selection _pick = new Clash.Selection();
    /// <summary>
    /// The two loss arrays have one extra slot because DefendLoss and AttackLoss clear indices 0
    /// through NumberStrengths inclusive. _actual is only written up to NumberStrengths-1 by
    /// DefendReduce. _position holds counter indices for MoveTo, up to 128 per move.
    /// </summary>
    int[] _def_actual = new int[UnitItem.NumberStrengths + 1];
    int[] _att_actual = new int[UnitItem.NumberStrengths + 1];
    int[] _actual = new int[UnitItem.NumberStrengths];
    int[] _position = new int[128];
    /// <summary>
    /// Reusable coordinates for neighbour loops. AttackingInf walks the neighbours with _tinf, so
    /// the call from inside AttackStrength's loop over _thex leaves _thex alone.
    /// </summary>
    HexCoor _thex = new HexCoor(-1, -1);
    HexCoor _tinf = new HexCoor(-1, -1);

    /// <summary>
    /// Setting this directly skips the side, phase and reset handling that CanDefend performs.
    /// </summary>
    public HexCoor Defend { get { return _def; } set { _def = value; } }

    /*! SetDefend
     */
    public string SetDefend(HexCoor hex) {
        // Returns an empty string on success; CanDefend has then already cleared any earlier
        // assault and stored the hex.
        if (CanDefend(hex) == false) {
            return _desc;
        }
        return "";
    }

    /*! AddAttack
     *     Adds the specified attack to the cummulative attack
     *  force on the attack.  Recalculates the combat strength.
     */
    public string AddAttack(HexCoor hex, int[] position, int number) {
        // position holds indices into Counters(hex) and number says how many are used. Checking
        // stops at the first counter that fails, and counters marked earlier in the same call stay
        // committed.
        if (AddAttackI(hex, position, number) == false) {
            return _desc;
        }
        return "";
    }

    /*! GoodAssaultX
     */
    public string GoodAssaultX() {
        // Returns an empty string when a defender is set and at least one marked attacker exists.
        if (GoodAssaultI() == false) {
            return _desc;
        }
        return "";
    }

    /*! AssaultValidate
     *     Validates that a legal assault currently exists in
     *  the assault stack.  If this is not true, the data in
     *  the assault is cleared.
     */
    public void AssaultValidate() {
        // Does nothing when no defender is set; otherwise an assault that has lost all its
        // attackers is cleared completely.
        if (_def.IsValid() == false) {
            return;
        }
        if (GoodAssaultI() == false) {
            AssaultReset();
        }
    }

    /*! AssaultResolve
     *     Resolves the actual outcome of an assault.  This includes
     *  any losses, advances, retreats, etc..
     */
    public string AssaultResolve() {
        // Validation runs AssaultCalc, so the totals used below reflect the board before any
        // losses.
        string msg = GoodAssaultX();
        if (msg != "") {
            return msg;
        }
        //	Clear fixed
        ResetFlag(_def, FlagFixed);
        // Under the activation option these movement costs are not paid here.
        if (HasOption(OptActivation) == false) {
            PayAssaultCosts();
        }

        int def_loss, att_loss;
        // Only the loss totals come out of this call; DefendLoss and AttackLoss then spread them
        // over counters and may delete counters that reach zero strength.
        AssaultResults(out def_loss, out att_loss);
        DefendLoss(def_loss, _def_actual);
        AttackLoss(att_loss, _att_actual);
        // The retreat must run before the reduction, so only counters that could not leave take
        // the half-strength hit. Attackers advance only when AllSupply(_def) holds afterwards.
        if (ShouldRetreat()) {
            DefendRetreat(_def_actual);
            DefendReduce(_def_actual);
            if (AllSupply(_def)) {
                AttackAdvance();
            }
        }
        // This must come before AssaultReset because it reads the ScratchAssault marks.
        // AttackAdvance has already cleared the marks on attackers that moved in, so here only
        // attackers that stayed behind can be disrupted.
        AttackDisrupt();
        AssaultReset();

        // Result text has the form "attacker losses/defender losses".
        return OnMapLossString(_att_actual) + "/" +
            OnMapLossString(_def_actual);
    }

    /*! CanAttack
     *     Returns true if the unit rules will allow said unit to
     *  assault.
     */
    public bool CanAttack(Counter counter) {
        // Tests run in a fixed order and the first failure decides the message left in _desc, so
        // reordering them changes what the player is told.
        UnitItem unit = counter.Unit;
        if (unit.IsHQ()) {
            _desc = MsgNoHQ;
            return false;
        }
        if (unit.Type == TypeValue.XSupplyType) {
            _desc = MsgNoSupply;
            return false;
        }
        if (IsFlying(counter)) {
            _desc = MsgNoFlying;
            return false;
        }
        if (unit.Assault == 0) {
            _desc = MsgNoAssault;
            return false;
        }
        if (counter.HasFlag(XDemolitionHex)) {
            _desc = MsgNoRailMode;
            return false;
        }
        if (unit.MustTravel()) {
            _desc = MsgNoAssault;
            return false;
        }
        if (counter.HasFlag(FlagFixed)) {
            _desc = MsgNoFixed;
            return false;
        }
        if (counter.HasFlag(FlagDisrupted)) {
            _desc = MsgNoDisrupted;
            return false;
        }
        if (counter.HasFlag(XFortHex)) {
            _desc = MsgNoBroken;
            return false;
        }
        if (counter.HasFlag(XBridgeDamageHex)) {
            _desc = MsgNoDigging;
            return false;
        }
        if (counter.HasPlotted()) {
            _desc = MsgNoPlotted;
            return false;
        }
        if (counter.HasFlag(FlagBridgingMask)) {
            _desc = MsgNoBuilding;
            return false;
        }
        if (counter.HasFlag(FlagMinesMask)) {
            _desc = MsgNoMines;
            return false;
        }
        if (counter.HasFlag(XWiredBridgeHex)) {
            _desc = MsgNoDeploying;
            return false;
        }
        // Equality test: a counter whose Fatigue is above MaxFatigue is not rejected here.
        if (counter.Fatigue == MaxFatigue) {
            _desc = MsgMaxFatigue;
            return false;
        }
        return true;
    }

    // Helpers
    private static void ScaleValue(ref int value, int numer, int denom) {
        if (value != 0) {
            value = numer * value / denom;
            if (value == 0) {
                value = 1;
            }
        }
    }

    // Reset
    /*! AssaultReset
     *     Clears the on-going assault stack data.
     */
    public void AssaultReset() {
        // The scratch marks must be cleared from all six neighbours while _def is still valid,
        // because the coordinate is invalidated just below.
        if (_def.IsValid()) {
            for (DirectionValue dir = DirectionValue.UpDir;
                dir != DirectionValue.NoDir; dir = Direction.Next(dir)) {
                if (IsHex(dir, _def, ref _thex)) {
                    AssaultReset(_thex);
                }
            }
        }
        _def.Set(-1, -1);
        _def_count = 0;
        _def_assault = 0;
        _def_defend = 0;
        _def_strength = 0;
        // These starting values are the sentinels that the max and min quality comparisons rely
        // on.
        _def_quality = -100;
        _def_hard = 0;

        _att_count = 0;
        _att_stack = 0;
        _att_assault = 0;
        _att_defend = 0;
        _att_strength = 0;
        _att_ground = _att_hexside = 0;
        _att_quality = 100;
        _att_hard = 0;
        _att_mounted = true;
        _has_demolition = false;

        _combined_arms = 0;
        _combined_org = false;
        _attacking_org = null;
    }

    /// <summary>
    /// Clears both assault-related scratch bits from every counter in the hex, whether or not it
    /// was committed.
    /// </summary>
    private void AssaultReset(HexCoor hex) {
        foreach (Counter counter in Counters(hex)) {
            counter.DelScratch(ScratchFixed);
            counter.DelScratch(ScratchAssault);
        }
    }

    // Calc
    private void DefendStrength() {
        // Totals are rebuilt from scratch on every AssaultCalc. The XDemolitionHex hex flag is
        // present only while the defenders are evaluated, and the flag is removed afterwards in
        // every case.
        _def_count = 0;
        _def_assault = 0;
        _def_defend = 0;
        _def_quality = -100;
        _def_hard = 0;
        _def_strength = 0;
        if (_has_demolition) {
            AddHexFlag(_def, XDemolitionHex);
        }
        foreach (Counter counter in Counters(_def)) {
            DefendStrength(counter);
        }
        DelHexFlag(_def, XDemolitionHex);
        // Keeps the divisor used in AssaultResults and AssaultOddsI nonzero when no counter
        // contributes defense.
        if (_def_defend == 0) {
            _def_defend = 1;
        }
    }

    /// <summary>
    /// Supply and flying counters are left out of defender strength, the loss split and the
    /// disruption test.
    /// </summary>
    private bool DefendingUnit(Counter counter) {
        UnitItem unit = counter.Unit;
        if (unit.Type == TypeValue.XSupplyType) {
            return false;
        }
        if (IsFlying(counter)) {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Depends on AttackHard having run. With XOptAsltResolution, the attack value blends
    /// HardAttack and Assault by the attackers' hard share: _att_hard 30, _att_defend 100,
    /// HardAttack 8 and Assault 4 give (240+280)/100 = 5. Otherwise HardAttack is simply added when
    /// any hard attacker is present and HardRange is 0.
    /// </summary>
    private void DefendStrength(Counter counter) {
        UnitItem unit = counter.Unit;
        SideValue side = unit.Side();
        if (DefendingUnit(counter) == false) {
            return;
        }
        int assault = unit.Assault;
        if (HasOption(XOptAsltResolution)) {
            assault = (_att_hard * unit.HardAttack + (_att_defend - _att_hard) *
                unit.Assault) / _att_defend;
        } else {
            if (_att_hard != 0 && unit.HardRange == 0) {
                assault += unit.HardAttack;
            }
        }
        int strength = CombatStrength(counter);
        _def_strength += strength;
        // Both values are scaled by combat strength before the modifiers. For example, strength 4
        // and assault 5 give 20; a dense counter drops to 15 and a disrupted one to 7.
        assault *= strength;
        int defend = ModDefense(counter, _def);
        defend *= strength;
        if (counter.HasXFlag(XFlagDense)) {
            ScaleValue(ref assault, 3, 4);
        }
        if (counter.HasFlag(FlagDisrupted)) {
            ScaleValue(ref assault, 1, 2);
        }
        if (counter.HasFlag(XFortHex)) {
            ScaleValue(ref assault, 1, 4);
        }
        if (counter.HasFlag(FlagPersistentFire)) {
            ScaleValue(ref assault, 1, 2);
        }
        if (counter.HasFlag(XBridgeDamageHex)) {
            ScaleValue(ref assault, 1, 2);
        }
        if (IsDeployed(counter, _def) == false) {
            ScaleValue(ref assault, 1, 4);
        }
        if (counter.HasFlag(FlagDemolitionsMask)) {
            ScaleValue(ref assault, 1, 2);
        }
        // Either of these cases zeroes the attack value after all the scaling, but the counter
        // still adds its defense below.
        if (counter.HasFlag(FlagTravelMask) &&
            unit.MustTravel()) {
            assault = 0;
        }
        if (counter.HasFlag(FlagAttackDefend) &&
            HasFacingAtt(counter.Facing) == false) {
            assault = 0;
        }
        // The frozen factor is a double, and the cast truncates the product toward zero.
        assault = (int)(assault * FrozenFactor(side));
        _def_assault += assault;
        _def_defend += defend;
        // Hard-target defense is tracked separately so AttackStrength can weight attackers'
        // HardAttack by the defenders' hard share.
        if (IsHardTarget(counter, _def)) {
            _def_hard += defend;
        }
        _def_count++;
        int q = UnitModify(counter);
        if (_def_quality < q) {
            _def_quality = q;
        }
    }

    /// <summary>
    /// Compares the running _att_stack plus this counter against the scenario's MaxStack.
    /// </summary>
    private bool CanAddAttack(Counter counter, HexCoor hex) {
        if (_att_stack + StackValue(counter) > _pdata.MaxStack()) {
            _desc = MsgTotalForce;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Rebuilds the counts and the stack total from the marked counters, overwriting the increments
    /// CanAttack made. _att_hard, _att_defend and _att_strength are owned by AttackHard and are not
    /// touched here.
    /// </summary>
    private void AttackStrength() {
        _att_count = 0;
        _att_stack = 0;
        _att_assault = 0;
        _att_ground = _att_hexside = 0;
        _att_quality = 100;
        _att_mounted = true;
        _combined_arms = 0;
        _combined_org = false;
        _attacking_org = null;
        for (DirectionValue dir=DirectionValue.UpDir;
            dir != DirectionValue.NoDir; dir = Direction.Next(dir)) {
            if (IsHex(dir, _def, ref _thex)) {
                AttackStrength(_thex);
            }
        }
    }

    /// <summary>
    /// Applies only when Misc.IsOlder is true and it is not daytime.
    /// </summary>
    private void AttackDisrupt() {
        if (Misc.IsOlder() == false) {
            return;
        }
        if (IsDaytime()) {
            return;
        }
        for (DirectionValue dir=DirectionValue.UpDir;
            dir != DirectionValue.NoDir; dir = Direction.Next(dir)) {
            if (IsHex(dir, _def, ref _thex)) {
                AttackDisrupt(_thex);
            }
        }
    }

    /// <summary>
    /// Disrupts every counter in the hex that still carries the assault mark.
    /// </summary>
    private void AttackDisrupt(HexCoor hex) {
        foreach (Counter counter in Counters(hex)) {
            if (counter.HasScratch(ScratchAssault)) {
                counter.AddFlag(FlagDisrupted);
            }
        }
    }

    /*! AttackStrength
     *     Calculates the incremental effect on the loss to
     *     the defender of the new attacking stack.
     */
    private void AttackStrength(HexCoor hex) {
        // The combined arms penalty applies only when Ground(_def) is nonzero. loss_ratio is
        // penalty over vehicle strength: a penalty of 2 against 40 vehicle strength gives 0.05.
        // Hexes without vehicles get 1, and no vehicle there ever reads it.
        int combined_arms = (Ground(_def) != 0) ?
            CombinedArms(hex) : 0;
        _combined_arms += combined_arms;
        double attacking_veh = AttackingVeh(hex);
        double loss_ratio = (attacking_veh != 0) ?
            (combined_arms / attacking_veh) : 1;
        foreach (Counter counter in Counters(hex)) {
            if (counter.HasScratch(ScratchAssault)) {
                AttackStrength(counter, hex, loss_ratio);
            }
        }
    }

    /*! AttackStrength
     *     Calculates the incremental effect that this unit has
     *     on the offensive combat strength.
     */
    private void AttackStrength(Counter counter, HexCoor hex,
        double loss_ratio) {
        // Needs DefendStrength to have filled _def_hard and _def_defend, because the
        // XOptAsltResolution blend weights by the defenders' hard share.
        UnitItem unit = counter.Unit;
        SideValue side = unit.Side();
        int assault = unit.Assault;
        if (HasOption(XOptAsltResolution)) {
            assault = (_def_hard * unit.HardAttack + (_def_defend - _def_hard) *
                unit.Assault) / _def_defend;
        }
        int strength = CombatStrength(counter);
        // Vehicles lose half of loss_ratio of their strength, truncated: strength 10 at ratio 0.05
        // loses (int)0.25 = 0, and at ratio 1 it loses 5.
        if (IsVehicle(counter)) {
            strength -= (int)(.5 * loss_ratio * strength);
        }
        assault *= strength;
        // Under Misc.IsOlder, mounted units quadruple; the XRubbleHex quartering applies only when
        // that branch is not taken.
        if (Misc.IsOlder() && IsMounted(counter)) {
            assault *= 4;
        } else if (counter.HasFlag(XRubbleHex)) {
            ScaleValue(ref assault, 1, 4);
        }
        if (counter.HasXFlag(XFlagDense)) {
            ScaleValue(ref assault, 3, 4);
        }
        if (counter.HasFlag(FlagPersistentFire)) {
            ScaleValue(ref assault, 1, 4);
        }
        if (IsStorm) {
            ScaleValue(ref assault, 1, 2);
        }
        assault = (int)(assault * FrozenFactor(side));
        AttackModifier(counter, hex);
        _att_stack += StackValue(counter);
        _att_assault += assault;
        _att_count++;
        // Attackers whose division orgs differ, with neither IsAbove the other, trigger the
        // organization penalty. A null org never triggers it.
        Item org = Item.DivisionOrg(unit);
        if (_attacking_org == null) {
            _attacking_org = org;
        } else {
            if (org != null && object.ReferenceEquals(org, _attacking_org) == false &&
                org.IsAbove(_attacking_org) == false &&
                _attacking_org.IsAbove(org) == false) {
                _combined_org = true;
            }
        }


        if (IsMounted(counter) == false) {
            _att_mounted = false;
        }
    }

    /*! AttackModifier
     */
    private void AttackModifier(Counter counter, HexCoor hex) {
        // _att_ground is overwritten rather than summed, so any vehicle attacker sets it to the
        // terrain modifier of the defended hex.
        UnitItem unit = counter.Unit;
        if (IsVehicle(counter)) {
            _att_ground = _pdata.TerrainMod(Ground(_def));
        }
        int i;
        DirectionValue dir = Direction.FromTo(hex, _def);
        // Checks each hexside feature on the side facing the defender. Because _att_hexside starts
        // at 0 and only smaller values replace it, only negative modifiers count, and the worst
        // one wins.
        for (i = 0; i < Hex.NumberSides; i++) {
            HexSide hex_side = (HexSide)i;
            if (Sides(hex, hex_side).Has(dir)) {
                int mod = _pdata.HexSideMod(hex_side);
                if (mod < _att_hexside) {
                    _att_hexside = mod;
                }
            }
        }

        int quality = UnitModify(counter);
        if (quality < _att_quality) {
            _att_quality = quality;
        }
    }

    /// <summary>
    /// Order matters: defender values need the attackers' hard totals, and attacker values need the
    /// defenders' hard totals.
    /// </summary>
    private void AssaultCalc() {
        AttackHard();
        DefendStrength();
        AttackStrength();
    }

    /// <summary>
    /// Resets and rebuilds the hard totals, raw strength and demolition presence from the marked
    /// counters. _att_defend is then floored at 1 as a divisor.
    /// </summary>
    private void AttackHard() {
        _att_hard = 0;
        _att_defend = 0;
        _att_strength = 0;
        _has_demolition = false;
        for (DirectionValue dir=DirectionValue.UpDir;
            dir != DirectionValue.NoDir; dir = Direction.Next(dir)) {
            if (IsHex(dir, _def, ref _thex)) {
                AttackHard(_thex);
            }
        }
        if (_att_defend == 0) {
            _att_defend = 1;
        }
    }

    /// <summary>
    /// Each marked counter adds Defense times strength, halved for vehicles attacking into bocage,
    /// and hard targets add the same amount to _att_hard.
    /// </summary>
    private void AttackHard(HexCoor hex) {
        foreach (Counter counter in Counters(hex)) {
            UnitItem unit = counter.Unit;
            if (counter.HasScratch(ScratchAssault)) {
                int strength = CombatStrength(counter);
                _att_strength += strength;
                int combat_defend = Defense(counter);
                combat_defend *= strength;
                if (IsVehicle(counter) &&
                    (Ground(_def) == Terrain.XBocageHex)) {
                    combat_defend /= 2;
                }
                _att_defend += combat_defend;
                if (IsHardTarget(counter)) {
                    _att_hard += combat_defend;
                }
                if (unit.HasFlag(XPenetratedHex)) {
                    _has_demolition = true;
                }
            }
        }
    }

    /// <summary>
    /// An empty hex or an older-rules mounted cavalry defence against attackers that are not all
    /// mounted always gives way. Otherwise every defending unit must be disrupted while at least
    /// one committed attacker is not.
    /// </summary>
    private bool ShouldRetreat() {
        if (Counters(_def).Count == 0) {
            return true;
        }
        if (Misc.IsOlder() && AllMountedCavalry(_def) &&
            (_att_mounted == false)) {
            return true;
        }
        if (DefendDisrupt() == false) {
            return false;
        }
        if (IsAttackDisrupt()) {
            return false;
        }
        return true;
    }

    private void PayAssaultCosts() {
        for (DirectionValue dir=DirectionValue.UpDir;
            dir != DirectionValue.NoDir; dir = Direction.Next(dir)) {
            if (IsHex(dir, _def, ref _thex)) {
                PayAssaultCosts(_thex);
            }
        }
    }

    /// <summary>
    /// Charges the larger of the assault cost and the move cost, and drops the dense marker. The
    /// XRailDamageHex flag is cleared when the remaining allowance is below ActionCost, and a ferry
    /// crossing toward the defender is recorded as used.
    /// </summary>
    private void PayAssaultCosts(HexCoor hex) {
        foreach (Counter counter in Counters(hex)) {
            if (counter.HasScratch(ScratchAssault)) {
                counter.PayMovement(AssaultMoveCost(counter, hex, _def));
                counter.DelXFlag(XFlagDense);
                if ((counter.HasFlag(XRailDamageHex)) &&
                    ((Allowance(counter) - counter.Movement) < ActionCost(counter))) {
                    counter.DelFlag(XRailDamageHex);
                }
                DirectionValue dir = Direction.FromTo(hex, _def);
                if (FerryHas(hex).Has(dir)) {
                    DirectionSet dirs = FerryUse(hex);
                    dirs.Add(dir);
                    SetFerryUse(hex, dirs);
                }
            }
        }
    }

    /*! DefendReduce
     */
    private void DefendReduce(int[] def_actual) {
        // Walks backward because Delete removes by index. Each counter loses half its strength, or
        // all of it for the listed cases. Supply, flying and fanatical counters are skipped. A
        // fortified hex that ends up empty is marked vacated.
        if (Counters(_def).Count == 0) {
            if (HasHexFlag(_def, XFortifications)) {
                AddHexFlag(_def, XVacatedHex);
            }
            return;
        }
        //	Tally losses
        for (int i = 0; i < UnitItem.NumberStrengths; ++i) {
            _actual[i] = 0;
        }
        for (int idx = Counters(_def).Count - 1; idx >= 0; idx--) {
            Counter counter = Counters(_def)[idx];
            UnitItem unit = counter.Unit;
            SideValue side = unit.Side();
            if (unit.Type == TypeValue.XSupplyType) {
                continue;
            }
            if (IsFlying(counter)) {
                continue;
            }
            if (Misc.IsFanatical(unit.Nation)) {
                continue;
            }
            // Integer halving: a strength of 1 gives a loss of 0, and that counter is left
            // untouched.
            int loss = counter.Strength / 2;
            if ((unit.MustTravel() && (counter.HasFlag(XRubbleHex) == false)) ||
                (unit.Speed == 0) ||
                counter.HasFlag(XDemolitionHex) ||
                (HasOption(XOptSurrender) &&
                counter.HasFlag(XFortHex))) {
                loss = counter.Strength;
            }
            if (loss != 0) {
                StrengthValue type = unit.StrengthOf();
                _actual[(int)type] += loss;
                def_actual[(int)type] += loss;
                if (CountLosses(counter, loss)) {
                    CheckPontoonLoss(counter, _def);
                    Delete(_def, idx);

                }
            }
        }
        if ((Counters(_def).Count == 0) &&
            HasHexFlag(_def, XFortifications)) {
            AddHexFlag(_def, XVacatedHex);
        }
    }

    /// <summary>
    /// True when every defending unit passes the FlagDisruptedMask test, including when there are
    /// none.
    /// </summary>
    private bool DefendDisrupt() {
        foreach (Counter counter in Counters(_def)) {
            if (DefendingUnit(counter)) {
                if (counter.HasFlag(FlagDisruptedMask) == false) {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// True only when every marked attacker in every neighbour passes the FlagDisruptedMask test;
    /// it is also true when none are marked.
    /// </summary>
    private bool IsAttackDisrupt() {
        for (DirectionValue dir = DirectionValue.UpDir;
            dir != DirectionValue.NoDir; dir = Direction.Next(dir)) {
            if (IsHex(dir, _def, ref _thex)) {
                if (IsAttackDisrupt(_thex) == false) {
                    return false;
                }
            }
        }
        return true;
    }

    private bool IsAttackDisrupt(HexCoor hex) {
        foreach (Counter counter in Counters(hex)) {
            if (counter.HasScratch(ScratchAssault)) {
                if (counter.HasFlag(FlagDisruptedMask) == false) {
                    return false;
                }
            }
        }
        return true;
    }


    /*! DefendRetreat
     */
    private void DefendRetreat(int[] def_actual) {
        // First tries a retreat in which gun-type counters can leave, and tries without them if
        // nothing moved. Then temporary flags are undone on counters still in the hex.
        if (DefendRetreat(def_actual, true) == false) {
            DefendRetreat(def_actual, false);
        }
        RetreatRestore();
    }

    /// <summary>
    /// Collects the indices of counters that must leave. A hex that holds only supply never
    /// retreats. Overrun destinations are considered only after no ordinary destination is found,
    /// and any other-side units there are eliminated before the move.
    /// </summary>
    private bool DefendRetreat(int[] def_actual, bool take_guns) {
        //	Determine which units must retreat.
        int stack = 0;
        bool supply = true;
        for (int i = 0; i < Counters(_def).Count; i++) {
            Counter counter = Counters(_def)[i];
            UnitItem unit = counter.Unit;
            if (unit.Type != TypeValue.XSupplyType) {
                supply = false;
            }
            RetreatState(counter, def_actual);
            if (ShouldRetreat(counter, take_guns)) {
                _position[stack++] = i;
            }
        }
        //	If any units must retreat, pick the best retreat
        if ((stack != 0) && (supply == false)) {
            HexCoor to = PickRetreat(_def, _position, stack, false);
            if (to.IsValid() == false) {
                to = PickRetreat(_def, _position, stack, true);
            }
            if (to.IsValid()) {
                if (TopSide(to) == Misc.OtherSide(TopSide(_def))) {
                    EliminateAll(to);
                }
                MoveTo(_def, to, _position, stack);
                return true;
            }
        }
        return false;
    }

    /*! PickRetreat
     */
    private HexCoor PickRetreat(HexCoor from, int[] position, int number, bool overrun) {
        // Offers each valid neighbour of the defending hex to _pick and returns the last one it
        // accepted, or (-1,-1) when none was.
        _pick.Reset(1);
        HexCoor best = new HexCoor(-1, -1);
        for (DirectionValue dir=DirectionValue.UpDir;
            dir != DirectionValue.NoDir; dir = Direction.Next(dir)) {
            if (IsHex(dir, _def, ref _thex) &&
                ValidRetreat(from, _thex, position, number, overrun) &&
                _pick.Select()) {
                best.Set(_thex);
            }
        }
        return best;
    }

    /*! ShouldRetreat
     */
    private bool ShouldRetreat(Counter counter, bool take_guns) {
        // Fanatical units in an entrenched hex and immobile units stay put. Other units retreat
        // unless they must travel, in which case they go only when they carry XRubbleHex and guns
        // are being taken.
        UnitItem unit = counter.Unit;
        if (Misc.IsFanatical(unit.Nation) &&
            (HasHexFlag(_def, HexEntrenchedMask))) {
            return false;
        }
        if (unit.Speed == 0) {
            return false;
        }
        if (unit.MustTravel() == false) {
            return true;
        }
        if (counter.HasFlag(XRubbleHex) == false) {
            return false;
        }
        return take_guns;
    }

    /*! RetreatState
     */
    private void RetreatState(Counter counter, int[] def_actual) {
        // Clears the listed activity flags on every counter in the defending hex. Gun counters
        // that can move get XRubbleHex plus ScratchUnsetGun so ShouldRetreat lets them go. The
        // towed anti-tank case and the older artillery case also cost half strength.
        UnitItem unit = counter.Unit;
        counter.DelFlag(XDemolitionHex);
        counter.DelFlag(XBridgeDamageHex);
        counter.DelFlag(FlagMinesMask);
        counter.DelFlag(XClearedHex);

        //	If towed and should retreat regardless of TRP, Set the GunType
        // flag and take a loss.
        if (unit.IsTowedAT() && (unit.Speed != 0) &&
            (counter.HasFlag(XRubbleHex) == false)) {
            counter.AddFlag(XRubbleHex);
            counter.AddScratch(ScratchUnsetGun);
            int loss = (int)(counter.Strength / 2);
            StrengthValue type = unit.StrengthOf();
            def_actual[(int)type] += loss;
            CountLosses(counter, loss);
        }

        //	Mahine Gun units cannot move with TRP directly, but retreat as if towed
        if (Misc.IsOlder() && (unit.Type == TypeValue.XMachineGunType) &&
            (unit.Speed != 0) &&
            (counter.HasFlag(XRubbleHex) == false)) {
            counter.AddFlag(XRubbleHex);
            counter.AddScratch(ScratchUnsetGun);
        }

        //	Artillery counters (except Sp Art) take a loss if retreating without transport
        if (Misc.IsOlder() && (unit.Type == TypeValue.XArtilleryType) &&
            (unit.Speed != 0) && (unit.HasFlag(UnitTransportedArt) == false) &&
            (counter.HasFlag(XRubbleHex) == false)) {
            counter.AddFlag(XRubbleHex);
            counter.AddScratch(ScratchUnsetGun);
            int loss = counter.Strength / 2;
            StrengthValue type = unit.StrengthOf();
            def_actual[(int)type] += loss;
            CountLosses(counter, loss);
        }
    }

    /// <summary>
    /// Only counters still in the defending hex are visited.
    /// </summary>
    private void RetreatRestore() {
        foreach (Counter counter in Counters(_def)) {
            if (counter.HasScratch(ScratchUnsetGun)) {
                counter.DelFlag(XRubbleHex);
                counter.DelScratch(ScratchUnsetGun);
            }
        }
    }

    /*! ValidRetreat
     */
    private bool ValidRetreat(HexCoor from, HexCoor to, int[] position,
        int number, bool overrun) {
        // A destination is refused for ZOC, for enemy occupation outside the helicopter overrun
        // case, or for the HexNoRetreatMask hex flags. It is also refused if any retreating
        // counter has a move cost of 0 into it.
        SideValue side = TopSide(from);
        bool all_flying_helos = AllFlyingHelicopters(from, position, number);

        // Can't retreat into zoc of our side unless flying helicopters
        if (InZOC(to, side) && (TopSide(to) != side) && all_flying_helos == false) {
            return false;
        }

        // Can't retreat into a hex with enemy units unless it is an
        // overrun into a hex of helicopters
        if (TopSide(to) == Misc.OtherSide(side)) {
            if ((overrun == false) || all_flying_helos ||
                (AllFlyingOrVehHelicopters(to) == false) ||
                (HasOption(XOptHelicopterElim) == false)) {
                return false;
            }
        }

        if (HasHexFlag(to, HexNoRetreatMask) &&
            (all_flying_helos == false)) {
            return false;
        }

        int stack = TotalSelected(from, position, number);

        for (int i = 0; i < number; ++i) {
            Counter counter = Counters(from)[position[i]];
            if (MoveCost(counter, from, to, number, stack, 0) == 0) {
                return false;
            }
        }
        return true;
    }

    /*! AttackAdvance
     */
    private void AttackAdvance() {
        // Counters left in the captured hex go through CaptureAll first, and the deserted flag is
        // cleared before the attackers move in.
        CaptureAll();
        DelHexFlag(_def, XDesertedHex);
        for (DirectionValue dir=DirectionValue.UpDir;
            dir != DirectionValue.NoDir; dir = Direction.Next(dir)) {
            if (IsHex(dir, _def, ref _thex)) {
                AttackAdvance(_thex);
            }
        }
        if (HasHexFlag(_def, HexPenetrationsMask)) {
            AddHexFlag(_def, XPenetratedHex);
        }
    }

    /*! CaptureAll
     *     Halve the strength on all units captured (these are the infantry
     * that surrender).  Toggle the captured flag
     */
    private void CaptureAll() {
        // Toggles the captured flag and halves strength with integer division: 5 becomes 2, while
        // 1 stays 1 because a zero result is not applied.
        int loss;
        foreach (Counter counter in Counters(_def)) {
            if (counter.HasFlag(FlagCaptured)) {
                counter.DelFlag(FlagCaptured);
            } else {
                counter.AddFlag(FlagCaptured);
            }
            loss = counter.Strength / 2;
            if (loss != 0) {
                counter.Strength = loss;
            }
        }
    }

    /*! AttackAdvance
     */
    private void AttackAdvance(HexCoor hex) {
        // Collects the marked counters and clears their marks before moving them. Under XWMDFlags,
        // or at night under the older rules, they arrive disrupted, and the hex is then made
        // unknown to both sides.
        int stack = 0;
        for (int i = 0; i < Counters(hex).Count; i++) {
            Counter counter = Counters(hex)[i];
            if (counter.HasScratch(ScratchAssault)) {
				_position[stack++] = i;
                counter.DelScratch(ScratchAssault);
                counter.DelScratch(ScratchFixed);
                if (HasHexFlag(_def, XWMDFlags)) {
                    counter.AddFlag(FlagDisrupted);
                }
                if (Misc.IsOlder()) {
                    if (IsDaytime() == false) {
                        counter.AddFlag(FlagDisrupted);
                    }
                }
            }
        }
        if (stack != 0) {
            MoveTo(hex, _def, _position, stack);
            MakeAllUnknown(_def, SideValue.XNoSide);
        }
    }

    /*! AssaultResults
     */
    private void AssaultResults(out int def_loss, out int att_loss) {
        // Each side's loss input is its own raw strength times the enemy's assault over its own
        // defense. Defender strength 10, attacker assault 60 and _def_defend 30 give 20. The
        // attacker's advantage sums ground, hexside and quality, less 20 for mixed organizations.
        AssaultCalc();
        SideValue side = Now.CurrentSide();
        SideValue other_side = Misc.OtherSide(side);
        int defend = (_def_strength * _att_assault) / _def_defend;
        int att = (_att_strength * _def_assault) / _att_defend;
        int att_adv = _att_ground + _att_hexside + _att_quality;
        int def_adv = _def_quality;
        if (_combined_org) {
            att_adv -= 20;
        }
        att_loss = _pdata.AttackerResults(att, def_adv, side, Advantage);
        def_loss = _pdata.DefenderResults(defend, att_adv, other_side, Advantage);
        // Two independent draws are averaged with integer division, so draws of 3 and 4 give 3.
        if (HasOption(OptDoubleResolution)) {
            int att2 = _pdata.AttackerResults(att, def_adv, side, Advantage);
            int def2 = _pdata.DefenderResults(defend, att_adv, other_side, Advantage);
            att_loss = (att_loss + att2) / 2;
            def_loss = (def_loss + def2) / 2;
        }
    }

    /*! DefendLoss
     */
    private void DefendLoss(int loss, int[] actual) {
        // Spreads the total loss over defending units in counter order. Each unit draws
        // (int)(Misc.random() * (2*loss/_def_count + 1)); with loss 9 and 3 units that factor is
        // 7. A draw that would overrun the running total is cut to what remains, and once num_left
        // reaches _def_count the unit takes the rest.
        int i;
        for (i = 0; i <= UnitItem.NumberStrengths; ++i) {
            actual[i] = 0;
        }
        int left = 0;
        int num_left = 0;
        i = 0;
        while (i < Counters(_def).Count) {
            Counter counter = Counters(_def)[i];
            UnitItem unit = counter.Unit;
            if (DefendingUnit(counter) == false) {
                ++i;
                continue;
            }
            int ind_loss = (int)(Misc.random() * ((2 * loss) / _def_count + 1));
            if (((ind_loss + left) > loss) || (num_left == _def_count)) {
                ind_loss = (loss - left);
            }
            if (ind_loss < 0) {
                ind_loss = 0;
            }
            // Under the older rules, mounted units take only a twelfth of their drawn loss.
            if (Misc.IsOlder() && IsMounted(counter)) {
                ind_loss /= 12;
            }
            int fatigue_loss = FatigueLoss(counter, ind_loss);
            AssaultFatigue(counter, fatigue_loss, false);
            if (MoraleCheck(counter, ind_loss)) {
                if (MoralePass(counter, _def) == false) {
                    ToDisrupted(counter);
                }
            }
            // Non-men strength types convert the loss to counter steps with fraction_loss(…, 10).
            // The loss is then capped at current strength, raised to all of it when finished_off
            // says so, and converted back times 10 for the running total.
            int unit_loss = ind_loss;
            StrengthValue type = unit.StrengthOf();
            if (type != StrengthValue.XMenStrength) {
                unit_loss = Count.fraction_loss(ind_loss, 10);
            }
            if (unit_loss > counter.Strength) {
                unit_loss = counter.Strength;
            }
            if (finished_off(counter, unit_loss)) {
                unit_loss = counter.Strength;
            }
            ind_loss = unit_loss;
            if (type != StrengthValue.XMenStrength) {
                ind_loss *= 10;
            }
            CountLosses(counter, unit_loss);
            // A counter that reaches zero is deleted and the index stays put, because the next
            // counter shifts into its place.
            if (counter.Strength == 0) {
                CheckPontoonLoss(counter, _def);
                Delete(_def, i);
            } else {
                ++i;
            }
            actual[(int)type] += unit_loss;
            left += ind_loss;
            num_left++;
        }
    }

    /*! AttackLoss
     */
    private void AttackLoss(int loss, int[] actual) {
        // left and num_left are passed by reference to every neighbour hex, so one loss budget is
        // shared across all attacking hexes. Demolition costs are charged on each hex before its
        // losses are drawn.
        int i;
        for (i = 0; i <= UnitItem.NumberStrengths; ++i) {
            actual[i] = 0;
        }
        int left = 0;
        int num_left = 0;
        for (DirectionValue dir=DirectionValue.UpDir;
            dir != DirectionValue.NoDir; dir = Direction.Next(dir)) {
            if (IsHex(dir, _def, ref _thex)) {
                CostDemolitionAttack(_thex);
                AttackLoss(loss, _thex, ref left, ref num_left, actual);
            }
        }
    }

    /*! AttackLoss
     */
    private void AttackLoss(int loss, HexCoor hex, ref int total, ref int count,
        int[] actual) {
        // Same split rule as DefendLoss. Each committed attacker also gets FlagAssaultMarks, and
        // the loss used for its morale check is scaled by DisruptionEffect.
        double effect = DisruptionEffect();
        for (int i = 0; i < Counters(hex).Count; ) {
            Counter counter = Counters(hex)[i];
            UnitItem unit = counter.Unit;
            if (counter.HasScratch(ScratchAssault)) {
                counter.AddFlag(FlagAssaultMarks);
                int ind_loss = (int)(Misc.random() * ((2 * loss) / _att_count + 1));
                if (((ind_loss + total) > loss) || (count == _att_count)) {
                    ind_loss = loss - total;
                }
                if (ind_loss < 0) {
                    ind_loss = 0;
                }
                int fatigue_loss = FatigueLoss(counter, ind_loss);
                AssaultFatigue(counter, fatigue_loss, true);
                int moral_loss = (int)(effect * ind_loss);
                if (MoraleCheck(counter, moral_loss)) {
                    if (MoralePass(counter, hex) == false) {
                        counter.AddFlag(FlagDisrupted);
                    }
                }
                int unit_loss = ind_loss;
                StrengthValue type = unit.StrengthOf();
                if (type != StrengthValue.XMenStrength) {
                    unit_loss = Count.fraction_loss(ind_loss, 10);
                }
                if (unit_loss > counter.Strength) {
                    unit_loss = counter.Strength;
                }
                if (finished_off(counter, unit_loss)) {
                    unit_loss = counter.Strength;
                }
                ind_loss = unit_loss;
                if (type != StrengthValue.XMenStrength) {
                    ind_loss *= 10;
                }
                actual[(int)type] += unit_loss;
                CountLosses(counter, unit_loss);
                if (counter.Strength == 0) {
                    Counters(hex).RemoveAt(i);
                } else {
                    ++i;
                }
                total += ind_loss;
                count++;
            } else {
                ++i;
            }
        }
    }

    /*! DisruptionEffect
     */
    private double DisruptionEffect() {
        // Returns 200/(100+mod): mod 0 gives 2.0 and mod 100 gives 1.0, and night doubles the
        // result. The clamp at -99 keeps the denominator positive.
        int mod = _pdata.TerrainMod(Ground(_def));
        if (mod <= -100) {
            mod = -99;
        }
        double def_adv = 200.0 / (100.0 + mod);
        if (IsDaytime() == false) {
            def_adv *= 2;
        }
        return def_adv;
    }

    /*! AttackingInf
     */
    private int AttackingInf() {
        // Sums committed infantry over all neighbours, but each hex counts no more infantry than
        // it has vehicle strength.
        int infantry = 0;
        for (DirectionValue dir=DirectionValue.UpDir;
            dir != DirectionValue.NoDir; dir = Direction.Next(dir)) {
            if (IsHex(dir, _def, ref _tinf)) {
                int att_inf = AttackingInf(_tinf);
                int att_veh = AttackingVeh(_tinf);
                if (att_inf > att_veh) {
                    att_inf = att_veh;
                }
                infantry += att_inf;
            }
        }
        return infantry;
    }

    /*! AttackingInf
     */
    private int AttackingInf(HexCoor hex) {
        int total = 0;
        foreach (Counter counter in Counters(hex)) {
            if (counter.HasScratch(ScratchAssault)) {
                if (IsVehicle(counter) == false) {
                    total += counter.Strength;
                }
            }
        }
        return total;
    }

    /*! AttackingVeh
     */
    private int AttackingVeh(HexCoor hex) {
        // Non-men strength is multiplied by 10 so vehicle totals compare with men counts.
        int total = 0;
        foreach (Counter counter in Counters(hex)) {
            UnitItem unit = counter.Unit;
            if (counter.HasScratch(ScratchAssault)) {
                if (IsVehicle(counter)) {
                    int strength = counter.Strength;
                    if (unit.StrengthOf() != StrengthValue.XMenStrength) {
                        strength *= 10;
                    }
                    total += strength;
                }
            }
        }
        return total;
    }

    /*! DefendingInf
     */
    private int DefendingInf() {
        // Counts every counter in the defending hex that is neither a vehicle nor a must-travel
        // unit.
        int total = 0;
        foreach (Counter counter in Counters(_def)) {
            UnitItem unit = counter.Unit;
            if (!IsVehicle(counter) && !unit.MustTravel()) {
                total += counter.Strength;
            }
        }
        return total;
    }

    /*! CombinedArms
     *     Note: This must be called before any counters in the defender
     *  hex are reduced by the defender reduction loss.  It depends on
     *  the assault calc having been updated.
     */
    private int CombinedArms(HexCoor hex) {
        // The penalty is the smaller of the defender's infantry surplus and this hex's vehicle
        // surplus, in tens rounded up. Defender infantry 50 against attacking infantry 20 leaves
        // 30; vehicles 40 against infantry 15 leaves 25; the smaller is 25, giving a penalty of 3.
        int def_inf = DefendingInf();
        int att_inf = AttackingInf();
        int diff_inf = def_inf - att_inf;

        if (diff_inf <= 0) {
            return 0;
        }

        int att_veh = AttackingVeh(hex);
        int att_veh_inf = AttackingInf(hex);

        int diff_veh = att_veh - att_veh_inf;
        if (diff_veh <= 0) {
            return 0;
        }

        int diff = (diff_inf > diff_veh) ? diff_veh : diff_inf;

        int penalty = diff / 10;
        if (diff % 10 != 0) {
            penalty++;
        }
        return penalty;
    }

    /// <summary>
    /// True when the hex the counter faces, or either hex beside that facing, holds attackers.
    /// </summary>
    private bool HasFacingAtt(DirectionValue dir) {
        if (IsHex(dir, _def, ref _thex) && HasAttackers(_thex)) {
            return true;
        }
        DirectionValue cl_dir = Direction.Counterclock(dir);
        if (IsHex(cl_dir, _def, ref _thex) && HasAttackers(_thex)) {
            return true;
        }
        DirectionValue cw_dir = Direction.Clockwise(dir);
        if (IsHex(cw_dir, _def, ref _thex) && HasAttackers(_thex)) {
            return true;
        }
        return false;
    }

    /*! AssaultMoveCost
     */
    private int AssaultMoveCost(Counter counter, HexCoor from, HexCoor to) {
        // The charge is the larger of the unit's assault cost and its one-counter move cost into
        // the defending hex.
        int assault_cost = AssaultCost(counter);
        int stack = StackValue(counter);
        int cost = MoveCost(counter, from, to, 1, stack, 0);
        if (cost > assault_cost) {
            assault_cost = cost;
        }
        return assault_cost;
    }

    /*! HasAssaultCost
     */
    private bool HasAssaultCost(Counter counter, HexCoor from, HexCoor to) {
        // Movement is the points already spent. A unit that has not moved can always assault.
        // Otherwise, with allowance 10, movement 7 and an assault cost of 4, the sum of 11 exceeds
        // 10 and the unit is refused.
        if (HasOption(OptActivation)) {
            return true;
        }
        if (counter.Movement == 0) {
            return true;
        }
        if (counter.Movement + AssaultCost(counter) > Allowance(counter)) {
            return false;
        }
        return true;
    }

    /// <summary>
    /// On success any earlier assault is discarded before the new hex is stored. A hex flagged as
    /// deserted can be targeted even with nothing in it.
    /// </summary>
    protected bool CanDefend(HexCoor hex) {
        if ((HasOption(OptActivation)) &&
            (Now.CurrentPhase() != PhaseValue.XAssaultPhase)) {
            _desc = MsgAssaultPhase;
            return false;
        }
        if ((SomethingInHex(hex) == false) &&
            (HasHexFlag(hex, XDesertedHex) == false)) {
            _desc = MsgNoUnits;
            return false;
        }
        if (TopSide(hex) == Now.CurrentSide()) {
            _desc = MsgOwnUnits;
            return false;
        }
        AssaultReset();
        _def.Set(hex);
        return true;
    }

    private bool AddAttackI(HexCoor hex, int[] position, int number) {
        if (_def.IsValid() == false) {
            _desc = MsgNoDefending;
            return false;
        }
        if (TopSide(hex) != Now.CurrentSide()) {
            _desc = MsgAttOther;
            return false;
        }
        if (number == 0) {
            _desc = MsgNoAttacking;
            return false;
        }
        // Recalculating first makes _att_count reflect already-committed units, which the ferry
        // rule in CanAttack reads.
        AssaultCalc();
        for (int i = 0; i < number; i++) {
            Counter counter = Counters(hex)[position[i]];
            if (CanAttack(hex, counter) == false) {
                return false;
            }
        }
        return true;
    }

    /*! CanAttack
     */
    protected bool CanAttack(HexCoor hex, Counter counter) {
        // Checks adjacency, an existing commitment, the unit rules, passability, the ferry limit,
        // activation restrictions, movement points and stacking, in that order.
        DirectionValue dir = Direction.FromTo(hex, _def);
        if (dir == DirectionValue.NoDir) {
            _desc = MsgNonAdjacent;
            return false;
        }
        if (counter.HasScratch(ScratchAssault)) {
            _desc = MsgUnitCommited;
            return false;
        }
        if (CanAttack(counter) == false) {
            return false;
        }
        int stack = StackValue(counter);
        if (MoveCost(counter, hex, _def, 1, stack, 0) == 0) {
            _desc = MsgCannotMove;
            return false;
        }
        // A ferry crossing allows a single attacking unit. _att_count counts units already
        // committed.
        if ((FerryHas(hex).Has(dir)) && (_att_count != 0)) {
            _desc = MsgNoFerry;
            return false;
        }
        if ((HasOption(OptActivation)) &&
            (counter.Movement != 0) && (counter.HasFlag(FlagFired))) {
            _desc = MsgNoMoveFire;
            return false;
        }
        if ((HasOption(OptActivation)) &&
            counter.HasFlag(FlagAttacked)) {
            _desc = MsgAllAttacked;
            return false;
        }
        if (HasAssaultCost(counter, hex, _def) == false) {
            _desc = MsgNoMP;
            return false;
        }
        if (CanAddAttack(counter, hex) == false) {
            return false;
        }
        // Marks the counter and updates the running totals so later counters in the same AddAttack
        // call see them.
        counter.AddScratch(ScratchAssault);
        _att_stack += stack;
        _att_count++;
        return true;
    }

    /*! AssaultOddsI
     */
    protected double AssaultOddsI() {
        // Returns the defender-loss input over the attacker-loss input, each weighted by 100 plus
        // the opposing advantage. -1 marks a one-sided case and 0 an empty one. The first
        // divisions are integer divisions, because their operands are int.
        if (_def.IsValid() == false) {
            return 0;
        }
        AssaultCalc();
        if (_def_strength == 0) {
            return (_att_strength != 0) ? -1 : 0;
        }
        double defend = (_def_strength * _att_assault) / _def_defend;
        double att = (_att_strength * _def_assault) / _att_defend;
        double att_adv = _att_ground + _att_hexside + _att_quality;
        double def_adv = _def_quality;
        defend *= (100 + att_adv);
        att *= (100 + def_adv);
        if (att != 0) {
            return defend / att;
        }
        return (defend == 0) ? 0 : -1;
    }

    /*! CostDemolitionAttack
     */
    protected void CostDemolitionAttack(HexCoor hex) {
        // The index advances only when the unit survives its demolition cost, because a deleted
        // counter shifts the list.
        int i = 0;
        while (i < Counters(hex).Count) {
            Counter counter = Counters(hex)[i];
            UnitItem unit = counter.Unit;
            if (counter.HasScratch(ScratchAssault) &&
                unit.HasFlag(XPenetratedHex)) {
                if (CostDemolitionUnit(i, hex)) {
                    ++i;
                }
            } else {
                ++i;
            }
        }
    }

    /*! CostDemolitionUnit
     */
    protected bool CostDemolitionUnit(int idx, HexCoor hex) {
        // The strength penalty is 32 divided by Assault with integer division, so Assault 4 costs
        // 8. Committed counters passed CanAttack, which rejects Assault 0. A unit left at zero or
        // below is deleted and false is returned.
        Counter counter = Counters(hex)[idx];
        UnitItem unit = counter.Unit;

        int strength = counter.Strength;
        int assault = unit.Assault;

        int penalty = 32 / assault;
        strength -= penalty;
        if (strength <= 0) {
            Delete(hex, idx);
            return false;
        }
        counter.Strength = strength;
        return true;
    }

    /*! GoodAssaultI
     */
    protected bool GoodAssaultI() {
        // Recalculating first makes _att_count count the marked counters actually on the board.
        if (_def.IsValid() == false) {
            _desc = MsgNoDefending;
            return false;
        }
        AssaultCalc();
        if (_att_count == 0) {
            _desc = MsgNoAttacking;
            return false;
        }
        return true;
    }
}
