/*
 * Resolves fire combat from one hex into another and builds the short result text. Fire clears a
 * seven-slot loss tally and then either runs a special munition through AltFireI or runs normal
 * fire through FireI for each target, then charges firing costs and formats the tally with
 * OnMapLossString. FireI runs CalcFire, which sums loss, fatigue and disruption over the firing
 * units using FireValue, the modifiers and FireResults. It then runs CalcOnMap, which records into
 * the tally, and ResolveFire, which applies the result and deletes the counter at zero strength.
 * Scratch fields such as _thex, _position, _pick, _total_loss, _builder and _desc are reused on
 * every call, so each call overwrites what the last one left.
 */
using System;
using System.Text;
using Clash;

/// <summary>
/// Besides fire resolution, it keeps the flash markers for the last firing and target hexes and
/// handles engineer bridge damage through DamageX and DamageI.
/// </summary>
public class Target: CheckFire
{
    /// <summary>
    /// The indented strings that end in a newline are report lines. The short ones, MsgEffect and
    /// MsgFatigue, are what OnMapLossString writes when the tally holds no losses.
    /// </summary>
    private const string MsgNoEffect = "      Fire had no effect\n";
    private const string MsgEffect = "No Effect";
    private const string MsgLossOf = "      Loss of ";
    private const string MsgToTarget = " to target unit\n";
    private const string MsgIsEliminated = "      *** Target unit eliminated ***\n";
    private const string MsgEliminated = "Eliminated";
    private const string MsgIsDisrupted = "      *** Target unit disrupted ***\n";
    private const string MsgDisrupted = "Disrupted";
    private const string MsgIsBroken = "      *** Target unit broken ***\n";
    private const string MsgBroken = "Broken";
    private const string MsgIncFatigue = "      Fire increased fatigue of target unit\n";
    private const string MsgFatigue = "Fatigue";
    private const string MsgUnitLow = " firing unit with low ammunition\n";
    private const string MsgUnitsLow = " firing units with low ammunition\n";
    private const string MsgEmpty = "      Fire on empty or unspotted hex";
    private const string MsgRetreat = "      *** Target unit retreated ***\n";
    /// <summary>
    /// DamageX and DamageI return these texts when a bridge damage attempt is refused or fails.
    /// </summary>
    private const string MsgDamage = "Cannot attempt damage with units from other side";
    private const string MsgNoDamage = "No engineers have been selected for damage";
    private const string MsgValidDamage = "No valid engineer units have been selected for damage";
    private const string MsgDamagePhase = "Bridge damage only possible in Movement Phase";
    private const string MsgTarget = "Target unit: ";
    private const string MsgDeceptionFail = "*** Bridge damage fails because of Deception Unit ***";
    private const string MsgPartisanFail = "*** Bridge damage fails because of Partisan Unit ***";
    private const string MsgMineAttack = "*** Mines fired into target hex ***\n";
    private const string MsgChemicalAttack = "*** Chemicals fired into target hex ***\n";
    private const string MsgNuclearAttack = "*** Nuclear weapons fired into target hex ***\n";
    private const string MsgBridgeLosses = "*** Units are lost on bridge ***\n";
    private const string MsgNoLoss = "No Loss";
    private const string MsgWiredDamage = "Bridge damage is controlled by Wired-Bridge feature";
    /// <summary>
    /// DamageI and HasDeceptionDamage write the failure text here, and DamageX returns it. Read it
    /// only right after DamageI returns false.
    /// </summary>
    private string _desc;
    /// <summary>
    /// A value of (-1, -1) means unset, and ClearFlash resets both markers to it. _shoot stays
    /// unset when fog of war hides the firing hex.
    /// </summary>
    private HexCoor _shoot = new HexCoor (-1, -1);
    private HexCoor _flash = new HexCoor (-1, -1);
    /// <summary>
    /// _firing_pos is assigned only when _shoot is set, so read it together with Shoot.
    /// </summary>
    private DirectionValue _firing_pos;
    private DirectionValue _target_pos;
    /// <summary>
    /// OnMapLossString reuses this builder and clears it at the start of each call.
    /// </summary>
    private StringBuilder _builder = new StringBuilder ();

    /// <summary>
    /// For each selected counter that is not an HQ, this charges one firing cost and sets the
    /// firing flags. position holds indexes into Counters(from), and only its first number entries
    /// are read.
    /// </summary>
    private void PayFireCosts (HexCoor from, int[] position, int number)
    {
        for (int i=0; i<number; i++) {
            Counter f_counter = Counters(from) [position[i]];
            UnitItem f_unit = f_counter.Unit;
            if (!f_unit.IsHQ()) {
                if (!HasOption (1))
                    f_counter.PayMovement (FiringCost(f_counter));
                f_counter.AddFlag (8u);
                f_counter.AddFlag (32u);
                f_counter.DelScratch (1u);
                f_counter.AddFlag (XDesertedHex);
                if (HasOption (64) && BigGun(f_counter))
                    f_counter.AddFlag (XCongestionHex);
                // The rail flag is dropped when Allowance minus Movement is below one firing cost.
                // For example, allowance 10, movement 8 and cost 3 give 2 < 3, so the flag is
                // cleared.
                if (f_counter.HasFlag (XRailDamageHex) && Allowance(f_counter) - f_counter.Movement < FiringCost(f_counter)) {
                    f_counter.DelFlag (XRailDamageHex);
                }
            }
        }
        // Hex fire value is credited only when the firing hex belongs to the side whose turn it
        // is, so defensive fire adds nothing here.
        if (TopSide(from) == Now.CurrentSide()) {
            int firepower = TotalSelected (from, position, number);
            AddHexFireValue (firepower, from);
        }
    }

    /// <summary>
    /// The three outputs start at zero and add up across the firing units. A target whose firers
    /// all fail ShouldFire therefore takes no loss, no fatigue and no disruption.
    /// </summary>
    private void CalcFire (out int loss, out bool disrupt, out int fatigue,
                          HexCoor from, HexCoor to, int[] position, int number,
                          Counter t_counter, bool intended)
    {
        UnitItem t_unit = t_counter.Unit;
        SideValue t_side = t_counter.Side();
        // The target modifier depends only on the target, so it is computed once. Each firer adds
        // its own FiringModify on top.
        int tmodifier = TargetModify(to, t_counter);

        loss = 0;
        disrupt = false;
        fatigue = 0;

        int range = HexCoor.Range(from, to);
        for (int i = 0; i < number; i++) {
            Counter f_counter = Counters(from) [position[i]];
            UnitItem f_unit = f_counter.Unit;
            if (!ShouldFire(f_counter, intended))
                continue;

            int fire = FireValue(f_counter, from, t_counter, to, range, intended);
            int fmodifier = FiringModify(f_counter, from, t_counter, to);

            // Units with unit flag 1 may rubble the target hex. The check uses the raw fire value
            // and this unit's firing modifier.
            if (f_unit.HasFlag (1u))
                RubbleCheck(fire, fmodifier, to);

            int total = FireResults(fire, tmodifier+fmodifier, t_side);

            // Men-strength targets take the table result directly as loss. Other strength types
            // convert it with fraction_loss(total, 10).
            fatigue += FatigueLoss (t_counter, total);
            if (t_unit.StrengthOf() != StrengthValue.XMenStrength)
                loss += Count.fraction_loss(total, 10);
            else
                loss += total;

            // The doubling below happens after loss and fatigue were added, so it feeds only the
            // morale check. For example, a flagged unit that scores 3 against a hard target adds a
            // loss from 3 but makes the morale check with 6.
            bool aaa = f_unit.HasFlag (1u);
            if (aaa) {
                if (IsHardTarget(t_counter, to) || t_unit.IsHQ())
                    total *= 2;
            }
            if (f_unit.IsTowedAT () || f_unit.IsHeavyAA ()) {
                if (t_unit.IsHardTarget())
                    total *= 2;
            }
            // disrupt only ever turns on. Once any firer causes disruption, later firers in the
            // loop cannot clear it.
            if (MoraleCheck(t_counter, total) && !MoralePass(t_counter, to))
                disrupt = true;

            // Each guided unit that fires at a hard target spends one GMExp point of the target's
            // side while the count is positive. FireValue triples guided fire only while that
            // count is nonzero.
            if (f_unit.Type == TypeValue.XGuidedType && t_unit.IsHardTarget () && GMExp(t_side) > 0)
                SetGMExp (t_side, GMExp(t_side) - 1);
        }
    }

    /// <summary>
    /// Applies only when the target is deployed in the target hex. Each of the 17 hexside kinds
    /// adds its HexSideMod at most once, if it lies across the fire line in either of the two
    /// directions from Direction.FromTo.
    /// </summary>
    private int HexSideModify (HexCoor from, HexCoor to, Counter target)
    {
        int total = 0;
        if (IsDeployed(target, to)) {
            DirectionValue dir, other;
            Direction.FromTo (from, to, out dir, out other);
            Direction.Other (other);
            for (int i=0; i<17; i++) {
                HexSide side = (HexSide)i;
                if (DoesModify(side, to, dir) || DoesModify(side, to, other)) {
                    total += _pdata.HexSideMod(side);
                }
            }
        }
        return total;
    }

    /// <summary>
    /// Embankments and symmetric side kinds are read from the target hex's own sides, facing the
    /// opposite direction. Any other kind is read from the neighbour across the opposite direction.
    /// That overwrites _thex, and the method returns false when the neighbour does not exist.
    /// </summary>
    private bool DoesModify (HexSide side, HexCoor to, DirectionValue dir)
    {
        DirectionValue other = Direction.Other (dir);
        if (side == HexSide.XEmbankSide || Hex.SideSymmetry(side))
            return Sides(to, side).Has (other);
        return IsHex(other, to, ref _thex) && Sides (_thex, side).Has (dir);
    }

    /// <summary>
    /// Units with unit flag 1 get only their unit modifier. All other units also get the elevation
    /// and hexside modifiers.
    /// </summary>
    private int FiringModify (Counter firing, HexCoor from, Counter target, HexCoor to)
    {
        UnitItem f_unit = firing.Unit;
        int total = UnitModify (firing);
        if (!f_unit.HasFlag (1u)) {
            total += ElevationModify (from, to);
            total += HexSideModify (from, to, target);
        }
        return total;
    }

    /// <summary>
    /// Only firing uphill counts, and the difference is capped at 5. For example, elevation 7
    /// against 1 gives 6, capped to 5, so the result is 5 × ElevationMod. Level or downhill fire
    /// returns 0.
    /// </summary>
    private int ElevationModify (HexCoor from, HexCoor to)
    {
        int diff = Elevation(to) - Elevation(from);
        if (diff > 0) {
            if (diff > 5)
                diff = 5;
            return diff * _pdata.ElevationMod();
        }
        return 0;
    }

    /// <summary>
    /// All four conditions must hold, and later ones run only if earlier ones pass, so HasRetreat
    /// is searched only after morale has failed. Returns MsgRetreat after moving the single counter
    /// at idx, or an empty string.
    /// </summary>
    private string Retreat (int idx, HexCoor from)
    {
        Counter counter = Counters(from) [idx];
        SideValue side = counter.Side();
        HexCoor to = new HexCoor (-1,-1);
        if (counter.HasFlag (XFortHex) && !MoralePass(counter, from) && InZOC(from, side) && HasRetreat(counter, from, ref to)) {
            // MoveTo takes an index array, so the one-element _position buffer carries the single
            // index.
            _position [0] = idx;
            MoveTo (from, to, _position, 1);
            UpdateSpottedHex (to);
            // During the offensive fire phase, a hex emptied by the retreat is flagged deserted,
            // as ResolveFire does for eliminations.
            if (Now.CurrentPhase() == PhaseValue.XOffFirePhase && Counters (from).Count == 0)
                AddHexFlag (from, XDesertedHex);
            return MsgRetreat;
        }
        return "";
    }

    /// <summary>
    /// A unit with speed 0 never retreats. The search first looks for strictly better terrain, and
    /// only if that finds nothing does it accept terrain of equal modifier.
    /// </summary>
    private bool HasRetreat (Counter counter, HexCoor from, ref HexCoor to)
    {
        UnitItem f_unit = counter.Unit;
        if (f_unit.Speed == 0)
            return false;
        if (CanConceal(counter) && HasHexFlag(from, 2097164u))
            return false;
        return HasRetreat (counter, from, ref to, true) || HasRetreat (counter, from, ref to, false);
    }

    /// <summary>
    /// Reset before each scan. Each qualifying neighbour is offered to Select, and the neighbour is
    /// taken whenever Select returns true.
    /// </summary>
    private Clash.Selection _pick = new Clash.Selection ();

    /// <summary>
    /// Scans every direction from UpDir through Direction.Next until NoDir. A neighbour qualifies
    /// if it exists, is not in ZOC for the unit's side, is not topped by the enemy, has no
    /// land-mine flags and has a nonzero move cost. Success is read from to.IsValid(), so the
    /// caller must pass an invalid coordinate.
    /// </summary>
    private bool HasRetreat (Counter counter, HexCoor from, ref HexCoor to, bool better)
    {
        SideValue side = counter.Side();
        SideValue other = Misc.OtherSide (side);
        int total = StackValue (counter);
        int terrainmod = _pdata.TerrainMod(Ground(from));
        _pick.Reset (1);
        DirectionValue dir = DirectionValue.UpDir;
        while (dir != DirectionValue.NoDir) {
            if (IsHex(dir, from, ref _thex) && !InZOC(_thex, side) && TopSide(_thex) != other && !HasHexFlag(_thex, XLandMineFlags) && MoveCost(counter, from, _thex, 1, total, 0) != 0) {
                int newterrainmod = _pdata.TerrainMod(Ground(_thex));
                // For example, if the current terrain modifier is 2, a neighbour with 1 qualifies
                // in both passes, and a neighbour with 2 qualifies only when better is false.
                if (newterrainmod < terrainmod || (!better && newterrainmod == terrainmod)) {
                    if (_pick.Select())
                        to.Set(_thex);
                }
            }
            dir = Direction.Next (dir);
        }
        return to.IsValid();
    }

    /// <summary>
    /// Returns the divisor that DamageI applies to an engineer attack. A big bridge in the
    /// neighbour counts as heavy. Otherwise the bridge type across dir decides, and with no bridge
    /// the divisor is 1, so the attack is unchanged.
    /// </summary>
    private int DefenseHexSide (HexCoor hex, DirectionValue dir)
    {
        if (IsHex(dir, hex, ref _thex)) {
            if (HasBigBridge(_thex))
                return _pdata.HeavyBridge();
            if (HasRealBridge(hex, _thex)) {
                if (Sides(hex, HexSide.XHvyBridgeSide).Has(dir))
                    return _pdata.HeavyBridge();
                if (Sides (hex, HexSide.XMedBridgeSide).Has (dir))
                    return _pdata.MediumBridge();
                if (Sides (hex, HexSide.XLtBridgeSide).Has (dir))
                    return _pdata.LightBridge();
            }
        }
        return 1;
    }

    /// <summary>
    /// Slots 0 to 5 hold losses indexed by StrengthValue, and slot 6 holds one LossValue status for
    /// the whole fire. Fire zeroes all seven slots before each resolution.
    /// </summary>
    private int[] _total_loss = new int[7];
    private int[] _position = new int[1];
    /// <summary>
    /// Many methods overwrite this scratch neighbour through IsHex, so its value is only valid
    /// right after the call that set it.
    /// </summary>
    private HexCoor _thex = new HexCoor (-1, -1);

    /// <summary>
    /// target == -1 means there is no target counter. ResolveFire may delete the counter at target,
    /// so callers that loop over indexes go from high to low.
    /// </summary>
    private void FireI (HexCoor from, HexCoor to, int[] position, int number, int target, bool intended,
                        int[] total_loss)
    {
        if (target == -1)
            return;
        Counter t_counter = Counters (to) [target];
        UnitItem t_unit = t_counter.Unit;

        bool disrupt;
        int loss, fatigue;

        CalcFire (out loss, out disrupt, out fatigue, from, to, position, number, t_counter, intended);
        CalcOnMap (t_counter, ref loss, disrupt, fatigue, total_loss);
        ResolveFire (loss, disrupt, fatigue, target, to);
    }

    /// <summary>
    /// Each weapon-of-mass-destruction branch takes the first selected counter with unit flag 128
    /// or the matching counter XFlag (4, 8 or 16). It spends that XFlag if present, and otherwise
    /// lowers the side's limit by one. With no such counter nothing happens. The mine branch needs
    /// a counter with unit flag 1 and lowers the mine limit.
    /// </summary>
    private void AltFireI (HexCoor from, HexCoor to, int[] position, int number, AltFireValue altfire,
                          int[] total_loss)
    {
        if (altfire == AltFireValue.XPersistentFire) {
            int i;
            Counter shooter = null;
            for (i=0; i<number; i++) {
                shooter = Counters(from) [position[i]];
                UnitItem f_unit = shooter.Unit;
                if (f_unit.HasFlag (128u) || shooter.HasXFlag (4u))
                    break;
            }
            // i < number means the loop stopped on a qualifying counter, and shooter still refers
            // to it.
            if (i < number) {
                if (!HasHexFlag(to, XRadiationHex))
                    AddHexFlag (to, XPersistentHex);
                DelHexFlag (to, XNonPersistHex);
                SideValue side = TopSide(from);
                if (shooter.HasXFlag (4u)) {
                    shooter.DelXFlag (4u);
                } else {
                    SetPersistentLimit (side, PersistentLimit(side) - 1);
                }
                FreeWMD (side);
                UpdateSpottedHex (to);
                // Counters are attacked from the highest index down, so a deletion by ResolveFire
                // does not shift counters that are still waiting. k is a copy because ChemicalI
                // sets it to -1 on elimination.
                int j = Counters (to).Count - 1;
                while (j >= 0) {
                    int k = j;
                    ChemicalI (ref k, to, total_loss, altfire);
                    j--;
                }
            }
        } else if (altfire == AltFireValue.XNonPersistFire) {
            int i;
            Counter shooter = null;
            for (i=0; i<number; i++) {
                shooter = Counters(from) [position[i]];
                UnitItem f_unit = shooter.Unit;
                if (f_unit.HasFlag (128u) || shooter.HasXFlag (8u))
                    break;
            }
            if (i < number) {
                if (!HasHexFlag(to, 33685504u))
                    AddHexFlag (to, XNonPersistHex);
                SideValue side = TopSide (from);
                if (shooter.HasXFlag (8u)) {
                    shooter.DelXFlag (8u);
                } else {
                    SetNonPersistLimit (side, NonPersistLimit(side) - 1);
                }
                FreeWMD (side);
                UpdateSpottedHex (to);
                int j = Counters (to).Count - 1;
                while (j >= 0) {
                    int k = j;
                    ChemicalI (ref k, to, total_loss, altfire);
                    j--;
                }
            }
        } else if (altfire == AltFireValue.XNukeFire) {
            int i;
            Counter shooter = null;
            for (i=0; i<number; i++) {
                shooter = Counters(from) [position[i]];
                UnitItem f_unit = shooter.Unit;
                if (f_unit.HasFlag (128u) || shooter.HasXFlag (16u))
                    break;
            }
            if (i < number) {
                // Radiation is always added, and rubble only where CanRubble allows. Unlike the
                // chemical branches, there is no guard against existing flags.
                AddHexFlag (to, XRadiationHex);
                if (CanRubble(to))
                    AddHexFlag (to, XRubbleHex);
                DelHexFlag (to, 16908288u);
                SideValue side = TopSide(from);
                if (shooter.HasXFlag (16u)) {
                    shooter.DelXFlag (16u);
                } else {
                    SetNuclearLimit (side, NuclearLimit(side) - 1);
                }
                FreeWMD (side);
                UpdateSpottedHex (to);
                int j = Counters (to).Count - 1;
                while (j >= 0) {
                    int k = j;
                    ChemicalI (ref k, to, total_loss, altfire);
                    j--;
                }
            }
        } else if (altfire == AltFireValue.XMineFire) {
            int i;
            for (i=0; i<number; i++) {
                Counter f_counter = Counters(from) [position[i]];
                UnitItem f_unit = f_counter.Unit;
                if (f_unit.HasFlag (1u))
                    break;
            }
            if (i < number) {
                // Fortifications block laying the mines and marking penetration, but the mine
                // limit below is lowered either way.
                if (!HasHexFlag(to, XFortifications)) {
                    if (!HasHexFlag(to, 96u))
                        AddHexFlag (to, XMine1Hex);
                    DelHexFlag (to, 2176u);
                    // The penetration flag is set only when the hex holds counters and they are
                    // not all flying helicopters.
                    if (Counters(to).Count != 0 && !AllFlyingHelicopters(to)) {
                        AddHexFlag (to, XPenetratedHex);
                    }
                }
                SideValue side = TopSide (from);
                SetMineLimit (side, MineLimit(side) - 1);
                UpdateSpottedHex (to);
            }
        }
    }

    /// <summary>
    /// Writes "&lt;a|b&gt;", where a is the range as seen by the target's opponent and b as seen by
    /// the target's side. For example, at range 4 with fog only on the target's side and an
    /// unspotted firing hex, the text is "&lt;4|?&gt;".
    /// </summary>
    private void ReportRange (StringBuilder builder, UnitItem t_unit, HexCoor from, int range)
    {
        builder.Append ("<");
        FOWRange (builder, t_unit, from, range, true);
        builder.Append ("|");
        FOWRange (builder, t_unit, from, range, false);
        builder.Append (">");
    }

    private void FOWRange (StringBuilder builder, UnitItem t_unit, HexCoor from, int range, bool first)
    {
        SideValue side = t_unit.Side();
        if (first)
            side = Misc.OtherSide (side);
        // Spotting is read for the firing hex alone, so the only thing that differs between the
        // two sides is their fog-of-war setting.
        if (!IsFOW(side) || IsSpotted(from) == SpottedValue.SpottedYes)
            builder.Append (range);
        else
            builder.Append ("?");
    }

    /// <summary>
    /// HQs never fire. The intended target is always fired on, and bystanders in the hex are fired
    /// on only by big guns under the indirect resolution option or by other units under the direct
    /// resolution option.
    /// </summary>
    private bool ShouldFire (Counter f_counter, bool intended)
    {
        UnitItem f_unit = f_counter.Unit;
        if (f_unit.IsHQ())
            return false;

        if (intended)
            return true;
        if (HasOption (XOptIFResolution) && BigGun (f_counter))
            return true;
        if (HasOption (XOptDFResolution) && !BigGun (f_counter))
            return true;

        return false;
    }

    /// <summary>
    /// Scales direct-resolution fire by the target's category and size. The default is 2.0 and a
    /// platoon gets 4.0. A company gets 4.0 with no subunits, 2.5 with one and 2.0 with two or
    /// more.
    /// </summary>
    private double FireFactor (Counter counter)
    {
        UnitItem unit = counter.Unit;
        double factor = 2.0;
        int nsub = counter.SubUnits.Count;
        switch (unit.Category) {
		case CategoryValue.XCompanyValue: factor = 4.0;
            if (nsub == 1) factor = 2.5; else if (nsub >= 2) factor = 2.0; break;
		case CategoryValue.XPlatoonValue: factor = 4.0; break;
        }
        return factor;
    }

    /// <summary>
    /// Returns true when the fire must spread to every counter in the target hex rather than only
    /// the chosen one. Hard targets exempt direct fire from this, but not indirect fire.
    /// </summary>
    private bool ShouldTargetAll (HexCoor from, HexCoor to, int[] position, int number, int target)
    {
        Counter t_counter = Counters (to) [target];
        if (HasOption (XOptDFResolution) && HasDirect (position, number, from) && !IsHardTarget (t_counter, to))
            return true;
        if (HasOption (XOptIFResolution) && HasIndirect (position, number, from))
            return true;
        if (Misc.IsOlder() && HasIndirect (position, number, from))
            return true;

        return false;
    }

    /// <summary>
    /// Each check turns a percentage from _pdata into a threshold. For example, 30 gives 0.3, so a
    /// roll below 0.3 fails the damage and stores the matching message in _desc. The deception roll
    /// runs before the partisan roll.
    /// </summary>
    private bool HasDeceptionDamage (HexCoor hex, SideValue other)
    {
        if (HasDeceptionInRange (hex, other)) {
            double DecDamFactor = _pdata.DeceptionDamage(other)/100.0;
            if (Misc.random() < DecDamFactor) {
                _desc = MsgDeceptionFail;
                return true;
            }
        }
        if (HasPartisanInRange (hex, other)) {
            double ParDamFactor = _pdata.DeceptionDamage(other)/100.0;
            if (Misc.random() < ParDamFactor) {
                _desc = MsgPartisanFail;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// After a side fires a weapon of mass destruction, any negative limit of the other side is
    /// made positive. For example, -2 becomes 2, and zero or positive limits stay unchanged.
    /// </summary>
    private void FreeWMD (SideValue side)
    {
        SideValue other = Misc.OtherSide (side);
        if (PersistentLimit(other) < 0)
            SetPersistentLimit (other, -PersistentLimit(other));
        if (NonPersistLimit(other) < 0)
            SetNonPersistLimit (other, -NonPersistLimit(other));
        if (NuclearLimit(other) < 0)
            SetNuclearLimit (other, -NuclearLimit(other));
    }

    public Target (Clash.FileOpener file_open) : base (file_open)
    {}

    /// <summary>
    /// ClearFlash runs first, so a firing hex hidden by fog of war leaves Shoot invalid while Flash
    /// and TargetPos are still set.
    /// </summary>
    public void SetFlash (DirectionValue firing_pos, HexCoor from, DirectionValue target_pos, HexCoor to)
    {
        ClearFlash();
        _flash.Set (to);
        _target_pos = target_pos;
        SideValue side = TopSide(from);
        if (!IsFOW(side) || IsSpotted(from) == SpottedValue.SpottedYes) {
            _shoot.Set (from);
            _firing_pos = firing_pos;
        }
    }

    /// <summary>
    /// The target position comes from the target counter, or NoDir when target is -1. The firing
    /// position comes from the first selected counter that is not an HQ.
    /// </summary>
    public void SetFlash (int[] position, int number, HexCoor from, HexCoor to, int target)
    {
        ClearFlash();
        _flash.Set (to);
        _target_pos = DirectionValue.NoDir;
        if (target != -1) {
            Counter counter = Counters (to) [target];
            _target_pos = counter.Position;
        }
        SideValue side = TopSide(from);
        if (!IsFOW(side) || IsSpotted(from) == SpottedValue.SpottedYes) {
            _shoot.Set (from);
            _firing_pos = DirectionValue.NoDir;
            for (int i=0; i<number; i++) {
                Counter f_counter = Counters (from) [position[i]];
                UnitItem f_unit = f_counter.Unit;
                if (!f_unit.IsHQ() && _firing_pos == DirectionValue.NoDir)
                    _firing_pos = f_counter.Position;
            }
        }
    }

    public HexCoor Shoot
    {
        get { return _shoot; }
    }

    public HexCoor Flash
    {
        get { return _flash; }
    }

    public void ClearFlash ()
    {
        _shoot.Set (-1, -1);
        _flash.Set (-1, -1);
    }

    public DirectionValue TargetPos
    {
        get { return _target_pos; }
    }

    /// <summary>
    /// Alt fire ignores target. With no target, costs are paid and MsgEmpty is returned without a
    /// tally. When fire spreads to the hex, counters are hit from the top index down. For example,
    /// with 3 counters and target 1, indexes 2 and 0 are hit as bystanders and 1 as the intended
    /// target.
    /// </summary>
    public string Fire (HexCoor from, HexCoor to, int[] position, int number, int target,
                        AltFireValue alt_fire = AltFireValue.XNormalFire)
    {
        // _total_loss is shared across calls, so all seven slots must be zeroed before new fire
        // adds to them.
        for (int i=0; i<=6; i++)
            _total_loss [i] = 0;
        if (alt_fire != AltFireValue.XNormalFire) {
            AltFireI (from, to, position, number, alt_fire, _total_loss);
        } else {
            if (target == -1)
            {
                PayFireCosts (from, position, number);
                return MsgEmpty;
            }
            if (ShouldTargetAll (from, to, position, number, target)) {
                for (int i=Counters(to).Count-1; i>=0; i--)
                    FireI (from, to, position, number, i, (target == i), _total_loss);
            } else {
                FireI (from, to, position, number, target, true, _total_loss);
            }
        }
        // Costs are charged after the fire has been resolved, so charging movement does not change
        // fire values computed above.
        PayFireCosts (from, position, number);
        return OnMapLossString (_total_loss);
    }

    /// <summary>
    /// At zero strength, the pontoon check runs before Delete, because it still needs the counter.
    /// In the offensive fire phase, a hex left empty is also flagged deserted.
    /// </summary>
    public void ResolveFire (int loss, bool disrupt, int fatigue, int target, HexCoor to)
    {
        Counter t_counter = Counters (to) [target];
        ResolveFire (loss, disrupt, fatigue, t_counter);
        if (t_counter.Strength == 0) {
            CheckPontoonLoss (t_counter, to);
            Delete (to, target);
            if (Now.CurrentPhase() == PhaseValue.XOffFirePhase && Counters (to).Count == 0)
                AddHexFlag (to, XDesertedHex);
        }
    }

    /// <summary>
    /// EliminateNF runs on the water hex that the counter faces, but only when the counter carries
    /// XPersistentHex.
    /// </summary>
    public void CheckPontoonLoss (Counter counter, HexCoor hex)
    {
        if (counter.HasFlag (XPersistentHex) && IsHex (counter.Facing, hex, ref _thex) && Ground(_thex) == Terrain.XWaterHex)
            EliminateNF (_thex);
    }

    /// <summary>
    /// Loss is capped at the counter's strength. With no loss and no fatigue, only disruption can
    /// apply. With a loss, fatigue is applied first and disruption follows only when CountLosses
    /// returns false. With fatigue alone, fatigue is applied and then disruption.
    /// </summary>
    public void ResolveFire (int loss, bool disrupt, int fatigue, Counter t_counter)
    {
        UnitItem t_unit = t_counter.Unit;

        if (loss > t_counter.Strength)
            loss = t_counter.Strength;
        if (loss == 0 && fatigue == 0) {
            if (disrupt)
                ToDisrupted (t_counter);
        } else if (loss != 0) {
            FiredFatigue (t_counter, fatigue);
            if (!CountLosses (t_counter, loss))
                if (disrupt)
                    ToDisrupted (t_counter);
        } else {
            FiredFatigue(t_counter, fatigue);
            if (disrupt)
                ToDisrupted(t_counter);
        }
    }

    /// <summary>
    /// Flying and naval targets get 0. In a water hex the terrain modifier applies even when the
    /// target is not deployed. A deployed land target adds at most one of improved or trench, and
    /// if it can conceal, at most one of fort, pillbox or bunker, in that order.
    /// </summary>
    public int TargetModify (HexCoor to, Counter target)
    {
        UnitItem t_unit = target.Unit;
        int total = 0;
        if (!IsFlying(target) && t_unit.Class != ClassValue.XNavalClass) {
            if (Ground (to) == Terrain.XWaterHex) {
                total += _pdata.TerrainMod(Ground(to));
            } else if (IsDeployed(target, to)) {
                total += _pdata.TerrainMod(Ground(to));
                if (HasHexFlag (to, XImprovedHex))
                    total += ImprovedMod (to);
                else if (HasHexFlag (to, XTrenchHex))
                    total += TrenchMod (to);
                if (CanConceal(target)) {
                    if (HasHexFlag (to, XFortHex))
                        total += FortMod (to);
                    else if (HasHexFlag (to, XPillboxHex))
                        total += PillboxMod (to);
                    else if (HasHexFlag (to, XBunkerHex))
                        total += BunkerMod (to);
                }
            }
        }
        return total;
    }

    /// <summary>
    /// Option 8 averages two table rolls with integer division. For example, results 3 and 4 give
    /// 3.
    /// </summary>
    public int FireResults (int fire, int modifier, SideValue side)
    {
        int result = _pdata.FireResults (fire, modifier, side, Advantage);
        if (HasOption (8)) {
            int result2 = _pdata.FireResults (fire, modifier, side, Advantage);
            return (result+result2)/2;
        }
        return result;
    }

    /// <summary>
    /// Builds one unit's fire in stages: base attack by target type, strength scaling, status
    /// halvings, range and spotting effects, the resolution-option scaling, then division by
    /// defense. Several steps truncate to an integer along the way.
    /// </summary>
    public int FireValue (Counter f_counter, HexCoor from, Counter t_counter, HexCoor to, int range, bool intended)
    {
        UnitItem f_unit = f_counter.Unit;
        SideValue f_side = f_counter.Side();
        UnitItem t_unit = t_counter.Unit;
        bool t_ishard = IsHardTarget (t_counter, to);
        bool f_isbigGun = BigGun (f_counter);
        bool f_isair = f_unit.Class == ClassValue.XAircraftClass;
        bool f_istopdog = f_unit.HasFlag (1u) && !f_isair;
        bool f_isship = f_unit.Class == ClassValue.XNavalClass;
        bool t_istopdog = IsFlying (t_counter);

        // Against a flying target the AA attack replaces the base attack. An aircraft firing at a
        // flying target returns 0.
        double firefactor = t_ishard ? f_unit.HardAttack : f_unit.SoftAttack;
        if (t_istopdog) {
            if (f_isair) {
                return 0;
            }
            firefactor = f_unit.AAAttack;
            if (t_counter.HasScratch (16u))
                firefactor *= 3.0;
        }
        int divisor = CombatStrength(f_counter);
        firefactor *= divisor;
        // && binds tighter than ||, so the last clause is a big gun under the indirect resolution
        // option.
        if (f_isair || f_isship || (f_counter.Movement == 0 && HasOption(1)) || f_isbigGun && HasOption(XOptIFResolution))
            firefactor *= 2.0;
        if (f_counter.HasFlag (67108864u))
            firefactor = firefactor * _pdata.StockpiledFire(f_side) / 100.0;
        if (f_counter.HasFlag (2u))
            firefactor /= 2.0;
        if (f_counter.HasFlag (XFortHex))
            firefactor = 0.0;
        if (f_counter.HasFlag (XBridgeDamageHex))
            firefactor /= 2.0;
        if (f_counter.HasFlag (128u))
            firefactor /= 2.0;
        // The else means a counter already halved for rubble is not penalised again for not being
        // deployed. An undeployed counter is quartered when MoveCostX is 0 and it is not rail, and
        // halved otherwise.
        if (f_counter.HasFlag (XRubbleHex) && (f_unit.Class != ClassValue.XHelicopterClass || f_unit.StrengthOf() == StrengthValue.XMenStrength)) {
            firefactor /= 2.0;
        } else if (!f_isair && !IsDeployed(f_counter, from)) {
            if (MoveCostX(f_counter, from) == 0 && f_unit.Class != ClassValue.XRailClass)
                firefactor /= 4.0;
            else
                firefactor /= 2.0;
        }
        // Beyond visibility range, a spotting mismatch between firer and target doubles or halves
        // the fire. This does not apply to air or flying units.
        if (!(f_isair || f_istopdog || t_istopdog) && range >= Visibility()) {
            if (f_unit.HasFlag (XSpottedHex) && !t_unit.HasFlag (XSpottedHex))
                firefactor *= 2.0;
            if (!f_unit.HasFlag (XSpottedHex) && t_unit.HasFlag (XSpottedHex))
                firefactor /= 2.0;
        }
        double refactor = _pdata.RangeEffect();
        // The divisor grows linearly with range. For example, RangeEffect 1.5 at range 3 gives 1 +
        // 0.5 × 2 = 2, so 12 becomes 6. Guided units, flag-1 ground units and range 1 are exempt.
        if (!f_istopdog && f_unit.Type != TypeValue.XGuidedType && range > 1)
            firefactor /= (1.0 + (refactor-1.0) * (range-1));
        if (f_unit.Type == TypeValue.XGuidedType && t_unit.IsHardTarget() && GMExp(t_counter.Side()) != 0)
            firefactor *= 3.0;
        if (f_unit.Type == TypeValue.XSiegeGunType && HasHexFlag(to, 2097156u))
            firefactor *= 50.0;
        if (f_unit.Type == TypeValue.XArtilleryType || f_unit.Type == TypeValue.XHvyArtilleryType) {
            if (t_ishard && range == 1)
                firefactor = (int)(firefactor * _pdata.HardArtillery());
        }
        bool obscured;
        // A missing observer quarters fire that involves a flag-1 ground unit or a flying target.
        // An obscured observer halves it.
        if (f_istopdog || t_istopdog) {
            if (!HasObserver(f_counter, to, out obscured))
                firefactor /= 4.0;
            else if (obscured)
                firefactor /= 2.0;
        }
        if (t_counter.HasFlag(XFortHex) && t_unit.Class!=ClassValue.XHelicopterClass)
            firefactor /= 2.0;
        // Scales by the target stack against half of MaxStack. For example, MaxStack 20 gives 10,
        // and a stack of 5 makes a factor of 3 × 5 / 10 = 1.5.
        if (f_isbigGun && HasOption (XOptIFResolution) || f_isair && HasOption (XOptAirResolution)) {
            int maxstack = _pdata.MaxStack()/2;
            int udtotal = StackValue(t_counter);
            firefactor = 3.0 * firefactor * udtotal / maxstack;
        }
        if (!f_isbigGun && !f_isair && !f_isship && HasOption (XOptDFResolution)) {
            if (!t_ishard) {
                int maxstack = _pdata.MaxStack();
                int udtotal = StackValue(t_counter);
                double factor = intended ? FireFactor(t_counter) : 1.0;
                firefactor = (int)(3.0 * factor * firefactor * udtotal / maxstack);
            } else if (!intended)
                return 0;
        }
        if (f_istopdog) {
            if (Now.CurrentPhase() == PhaseValue.XDefFirePhase || f_side != Now.CurrentSide())
                firefactor = firefactor * _pdata.IndirectMod(f_side)/100.0;
        }
        if (IsStorm)
            firefactor /= 2.0;

        // ModDefense is at least 1. For a hard target fired on by a unit other than a flag-1
        // ground unit, the HardAttack/Defense ratio then applies. For example, 4 against 16
        // multiplies by 0.25, and 16 against 4 divides by √4 = 2.
        int deflt = ModDefense(t_counter, to);
        firefactor /= deflt;
        if (!f_istopdog) {
            if (t_ishard) {
                double hardFactor = (double)f_unit.HardAttack / Defense(t_counter, to);
                if (hardFactor < 1.0) {
                    firefactor = (int)(firefactor * hardFactor);
                } else if (hardFactor > 1.0) {
                    firefactor = (int)(firefactor / Math.Sqrt (hardFactor));
                }
            }
        }
        firefactor = (int)(firefactor * FrozenFactor(f_side));
        if (f_counter.HasXFlag(1u))
            firefactor = 3.0 * firefactor/4.0;
        // The floor of 1 applies before the range limits. Flying targets return before those
        // limits, while out-of-range fire still drops to 0.
        if (firefactor == 0.0)
            firefactor = 1.0;
        if (t_istopdog)
            return (int)firefactor;
        if (t_ishard && (range > f_unit.HardRange || range < f_unit.HardMin) ||
                !t_ishard && (range > f_unit.SoftRange || range < f_unit.SoftMin))
            firefactor = 0.0;
        return (int)firefactor;
    }

    /// <summary>
    /// Uses integer arithmetic throughout. For example, AAAttack 3 at strength 4 gives 12, range 1
    /// divides by 3 to give 4, and air defense 2 halves it to 2. Zero defense counts as 1, and the
    /// result is never below 1.
    /// </summary>
    public int AAFireValue (Counter f_counter, HexCoor from, Counter air_counter, HexCoor to)
    {
        UnitItem f_unit = f_counter.Unit;
        int firefactor = f_unit.AAAttack;

        int divisor = CombatStrength(f_counter);
        firefactor *= divisor;
        if (f_counter.HasFlag (2u))
            firefactor /= 2;
        if (f_counter.HasFlag (128u))
            firefactor /= 2;
        if (f_counter.HasFlag (XRubbleHex)) {
            if (f_unit.Class != ClassValue.XHelicopterClass || f_unit.StrengthOf() == StrengthValue.XMenStrength)
                firefactor /= 2;
        }
        int range = HexCoor.Range (from, to);
        // The divisor is 2 × range + 1, so range 0 keeps full fire and range 2 divides by 5.
        firefactor /= 2 * range + 1;
        UnitItem air_unit = air_counter.Unit;
        if (air_unit.HasFlag (64u))
            firefactor /= 2;
        int ndefense = air_unit.Defense;
        if (ndefense == 0)
            ndefense = 1;
        firefactor /= ndefense;
        if (firefactor == 0)
            firefactor = 1;
        return firefactor;
    }

    /// <summary>
    /// The disruption threshold is loss/(loss + TC_Factor). For example, loss 5 against a platoon
    /// (factor 5) gives 0.5, and against the default factor 15 gives 0.25. A loss of 0 gives a
    /// threshold of 0.
    /// </summary>
    public bool MoraleCheck (Counter counter, int loss)
    {
        UnitItem unit = counter.Unit;

        double TC_Factor = 15.0;
        int nsub = counter.SubUnits.Count;
        switch (unit.Category) {
		case CategoryValue.XCompanyValue: TC_Factor = 5.0;
            if (nsub == 1) TC_Factor = 10.0; else if (nsub >= 2) TC_Factor = 15.0; break;
		case CategoryValue.XPlatoonValue: TC_Factor = 5.0; break;
        }
        return (Misc.random() < (double)loss / (loss+TC_Factor));
    }

    /// <summary>
    /// Checks run in order: no units, a hex held by the other side, then the movement-phase rule
    /// under option 1. On failure DamageI's message is returned, and on success an empty string.
    /// </summary>
    public string DamageX (HexCoor hex, int[] position, int number, DirectionValue dir, ref bool deception)
    {
        if (number == 0)
            return MsgNoDamage;
        if (TopSide(hex) == Misc.OtherSide(Now.CurrentSide()))
            return MsgDamage;
        if (HasOption (1) && Now.CurrentPhase() != PhaseValue.XMovePhase)
            return MsgDamagePhase;

        if (!DamageI(hex, position, number, dir, ref deception))
            return _desc;
        return "";
    }

    /// <summary>
    /// Only the first selected counter that CanDamage makes the attempt. Its Movement is set to
    /// Allowance, it rolls for deception, and its attack is strength × Assault divided by the
    /// bridge divisor. The method returns true even when the roll gives no loss.
    /// </summary>
    public bool DamageI (HexCoor hex, int[] position, int number, DirectionValue dir, ref bool deception)
    {
        if (IsHex(dir, hex, ref _thex)) {
            if (HasRealBridge(hex, _thex) || HasBigBridge(_thex)) {
                // This parses as (IsOlder and a wired side exists) or (the hex belongs to the side
                // opposite the wired side).
                if (Misc.IsOlder() && _pdata.WiredSide() != SideValue.XNoSide || TopSide(hex)==Misc.OtherSide(_pdata.WiredSide())) {
                    _desc = MsgWiredDamage;
                    return false;
                }
            }
        }
        // deception is reset only after the wired check, so a wired refusal leaves the caller's
        // value unchanged.
        deception = false;
        for (int i=0; i<number; i++) {
            Counter counter = Counters (hex) [position[i]];
            if (CanDamage(counter)) {
                UnitItem unit = counter.Unit;
                SideValue other = Misc.OtherSide (counter.Side());
                counter.Movement = Allowance(counter);
                if (HasDeceptionDamage (hex, other)) {
                    deception = true;
                    return false;
                }
                int str = counter.Strength;
                int attack = str*unit.Assault;
                if (counter.HasFlag (2u))
                    attack /= 2;
                int dfactor = DefenseHexSide (hex, dir);
                int total = _pdata.DefenderResults (attack/dfactor, 0, other, Advantage);
                int loss = Count.fraction_loss(total, 10);
                // _thex holds the neighbour across dir as set by DefenseHexSide. A big bridge
                // loses its wired flag on any attempt, but is damaged and cleared only on a loss.
                if (_thex.IsValid() && HasBigBridge (_thex)) {
                    DelHexFlag (_thex, XWiredBridgeHex);
                    if (loss != 0) {
                        AddHexFlag (_thex, XBridgeDamageHex);
                        EliminateNF (_thex);
                    }
                } else if (loss != 0) {
                    DirectionSet aux = BridgeDamage(hex);
                    aux.Add(dir);
                    SetBridgeDamage(hex, aux);
                }
                return true;
            }
        }
        _desc = MsgValidDamage;
        return false;
    }

    /// <summary>
    /// Fills position with indexes in stack order, so the chosen unit need not be first. position
    /// must hold as many entries as Counters(from) has counters. Returns how many indexes were
    /// written.
    /// </summary>
    public int CollectFiring (HexCoor from, HexCoor to, int f_position, int[] position)
    {
        Counter f_counter = Counters(from) [f_position];
        UnitItem f_unit = f_counter.Unit;

        int number = 0;
        if (f_unit.CanCombine()) {
            for (int i=0; i<Counters(from).Count; i++) {
                Counter i_counter = Counters(from) [i];
                UnitItem i_unit = i_counter.Unit;
                if (i == f_position || (i_unit.Component==f_unit.Component && CanFire(i_counter, from, to, AltFireValue.XNormalFire, false)))
                    position [number++] = i;
            }
        } else
            position [number++] = f_position;
        return number;
    }

    public void RubbleCheck (int fire, int f_modifier, HexCoor hex)
    {
        if (CanRubble(hex) && _pdata.RubbleCheck(fire, f_modifier))
            AddHexFlag (hex, XRubbleHex);
    }

    /// <summary>
    /// Applies only to men-strength counters. The counter is finished off when random() × 10
    /// reaches the strength left. For example, strength 8 with loss 5 leaves 3, so a roll of 0.3 or
    /// more eliminates it.
    /// </summary>
    public bool finished_off (Counter counter, int loss)
    {
        UnitItem unit = counter.Unit;
        return (unit.StrengthOf() == StrengthValue.XMenStrength && (Misc.random()*10.0 >= counter.Strength - loss));
    }

    /// <summary>
    /// attack = round(2 × strength × multiplier). Quality 3 or 4 doubles and quality 1 or 2
    /// triples. Non-persistent fire multiplies by 4 more, and nuclear fire by the current side's
    /// NukeFactor. For example, strength 6, quality 2 and non-persistent fire give 144, and men
    /// strength then gives 14.
    /// </summary>
    public void ChemicalI (ref int idx, HexCoor hex, int[] total_loss, AltFireValue altfire, bool first = true)
    {
        Counter counter = Counters(hex) [idx];
        UnitItem unit = counter.Unit;
        SideValue other = counter.Side();
        SideValue side = Now.CurrentSide ();
        double NukeFactor = _pdata.NukeFactor(side);
        int str = counter.Strength;
        int factor = 2;
        double multipler = 1.0;
        switch (unit.Quality) {
        case 3: case 4: multipler = 2.0; break;
        case 1: case 2: multipler = 3.0; break;
        }
        switch (altfire) {
        case AltFireValue.XNonPersistFire: multipler *= 4.0; break;
        case AltFireValue.XNukeFire: multipler *= first ? NukeFactor : 4.0; break;
        }
        int attack = (int)(factor*str*multipler+0.5);
        if (unit.StrengthOf() == StrengthValue.XMenStrength)
            attack /= 10;
        if (attack == 0)
            attack = 1;
        int total = FireResults(attack, 0, other);
        int fatigue = FatigueLoss (counter, total);
        int loss = total;
        if (unit.StrengthOf () != StrengthValue.XMenStrength)
            loss = Count.fraction_loss (total, 10);
        bool disrupt = MoraleCheck(counter, total) && !MoralePass(counter, hex);
        CalcOnMap (counter, ref loss, disrupt, fatigue, total_loss);
        ResolveFire (loss, disrupt, fatigue, idx, hex);
        // idx is set to -1 when the counter was eliminated, so a caller can tell the counter at
        // idx is gone.
        if (counter.Strength == 0)
            idx = -1;
    }

    /// <summary>
    /// Halves defense for an XImpassibleHex counter that is not on foot. An undeployed counter is
    /// quartered if it must travel and halved otherwise. For example, 6 → 3 → 0 is raised to 1, so
    /// callers can divide safely.
    /// </summary>
    public int ModDefense (Counter counter, HexCoor hex)
    {
        UnitItem unit = counter.Unit;

        int deflt = Defense(counter, hex);

        if (counter.HasFlag (XImpassibleHex) && !IsOnFoot(counter))
            deflt /= 2;

        if (!IsDeployed (counter, hex)) {
            if (unit.MustTravel())
                deflt /= 4;
            else
                deflt /= 2;
        }
        if (deflt == 0)
            deflt = 1;
        return deflt;
    }

    /// <summary>
    /// Writes "n name" for each nonzero slot from 0 to 5, joined by ", ". first actually means that
    /// something has been written. An empty tally shows the no-effect or fatigue text, and slot 6
    /// adds /D, /B or /X. For example, 2 losses with an elimination give "2 &lt;name&gt;/X".
    /// </summary>
    public string OnMapLossString (int[] loss)
    {
        _builder.Clear ();
        bool first = false;
        for (int i=0; i<6; i++) {
            StrengthValue strength = (StrengthValue)i;
            if (loss[i] != 0) {
                if (first) _builder.Append (", ");
                _builder.Append (loss[i]); _builder.Append (' '); _builder.Append (UnitItem.StrengthString(strength, loss[i]));
                first = true;
            }
        }
        if (!first) {
            if (loss[6] == 0) {
                _builder.Append (MsgEffect);
            } else {
                _builder.Append(MsgFatigue);
            }
        }
        switch ((LossValue)loss[6]) {
        case LossValue.XDisruptLoss:  _builder.Append ("/D"); break;
        case LossValue.XBrokenLoss: _builder.Append ("/B"); break;
        case LossValue.XElimLoss:  _builder.Append ("/X"); break;
        }
        return _builder.ToString ();
    }

    // only called for on-map copies
    public void CalcOnMap (Counter counter, ref int loss, bool disrupt, int fatigue, int[] total_loss)
    {
        UnitItem unit = counter.Unit;
        SideValue other = unit.Side();
        // finished_off can raise any nonzero loss to the full strength. The cap that follows keeps
        // a larger loss from counting more than the counter holds.
        if (loss != 0 && finished_off(counter, loss))
            loss = counter.Strength;
        if (loss > counter.Strength)
            loss = counter.Strength;
        total_loss [(int)unit.StrengthOf()] += loss;
        // Slot 6 is shared by every target of one Fire, so a later target's status replaces an
        // earlier one. The exception is that disruption never replaces a broken status already
        // recorded.
        if (loss >= counter.Strength)
            total_loss [6] = (int)LossValue.XElimLoss;
        else if (disrupt) {
            // A counter with flag 2 breaks instead of disrupting when its fatigue plus the new
            // fatigue reaches 300, unless it is naval. Under delayed disruption with fog of war,
            // no disruption status is recorded.
            if (counter.HasFlag (2u) && counter.Fatigue + fatigue >= 300 && unit.Class != ClassValue.XNavalClass)
                total_loss [6] = (int)LossValue.XBrokenLoss;
            else if (!counter.HasFlag (2097154u) && total_loss [6] != (int)LossValue.XBrokenLoss) {
                if (!HasOption (XOptDelayedDisrupt) || !IsFOW(other))
                    total_loss [6] = (int)LossValue.XDisruptLoss;
            }
        }
        // Fatigue is recorded only when no other status is set and the counter's fatigue is not
        // exactly 300.
        if (fatigue != 0 && total_loss [6] == 0 && counter.Fatigue != 300)
            total_loss [6] = (int)LossValue.XFatigueLoss;
    }
}
