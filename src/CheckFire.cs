/*
 * Decides whether selected units may fire from one hex at another. Each check returns a bool and,
 * when explain is true, stores the reason for failure in Desc. The public CanFire overloads run
 * their checks in this order: unit-level checks in CanFire(Counter), then the per-hex fire limit
 * in ExcessHexFire, then line of sight from GoodLOSI, then CanHit. CanHit calls CanHitLOS and then
 * checks each target by kind (air, hard or soft) against that kind's range window. CanFireX wraps
 * the multi-unit check into a message string and turns the units toward the target; NeedToTarget
 * and CanAltFire answer follow-up questions about targeting and special fire. Desc and _builder
 * are shared state that every call overwrites.
 */
using System.Text;
using Clash;

public class CheckFire : Move {

// Functions for checking moves
// CanFire   - Check firing unit
// NeedToTarget - True if units need to designate targets

    private const string MsgNoHQ = "HQ units are not capable of firing";
    private const string MsgNoDeception = "Deception units are not capable of firing";
    private const string MsgNoUnits = "No valid units have been selected to fire";
    private const string MsgNoOther = "Cannot fire using units from other side";
    private const string MsgFirePhase = "Can only fire during fire phases";
    private const string MsgHasFired = "Unit has already fired this phase";
    private const string MsgNoMP = "Unit does not have enough Movement Points to fire";
    private const string MsgNoAttack = "Unit has no attack factors";
    private const string MsgNoTravel = "Unit cannot fire while in Travel Mode";
    private const string MsgNoSpotted = "Target cannot be spotted by subordinate unit";
    private const string MsgMaxExceeded = "Maximum range exceed by";
    private const string MsgMinExceeded = "Range exceeds minimum range by";
    private const string MsgHex = "hex";
    private const string MsgHexes = "hexes";
    private const string MsgNoSame = "Cannot fire on units from same side";
    private const string MsgNoBuilding = "Units building or maintaining bridge cannot fire";
    private const string MsgNoDeploying = "Units deploying from Travel Mode cannot fire";
    private const string MsgNoSelected = "No units have been selected to fire";
    private const string MsgNoTargets = "There are no valid targets in hex";
    private const string MsgOutOfRange = "Target hex is out of range";
    private const string MsgNavalPhase = "Naval units cannot fire during Defensive Fire Phase";
    private const string MsgSiegeGunPhase = "Siege Guns cannot fire during Defensive Fire Phase";
    private const string MsgNoLowAmmo = "Unit with insufficient ammunition cannot fire";
    private const string MsgNoRailMode = "Units in Rail Mode cannot fire";
    private const string MsgNoBroken = "Broken units cannot fire";
    private const string MsgNoFacing = "Unit must be facing target to fire";
    private const string MsgNoSettingUpDir = "Unit Setting Up cannot fire";
    private const string MsgNoSettingUpInd = "Artillery unit Setting Up cannot fire indirect";
    private const string MsgNoMine = "Units clearing or laying minefields cannot fire";
    private const string MsgNoFlying = "Helicopters cannot fire while on ground";
    private const string MsgExcessHex = "Fire from current hex exceeds Hex Fire Limitation";
    private const string MsgNoHardValue = "Firing unit has no Hard attack value";
    private const string MsgNoSoftValue = "Firing unit has no Soft attack value";
    private const string MsgNoAAValue = "Firing unit has no AA value";
    private const string MsgNoMineFort = "Artillery Mines have no effect against Fortifications";
    private const string MsgNoAltWater = "Cannot use alternate fire at Water hexes";
    private const string MsgNoAltFire = "Unit cannot fire specified alternate fire";

// Unit flags allowing fire on units of the same side
    private const uint ForceSameSideFire = 129u;
// Counter flags for building or maintaining a bridge
    private const uint ExtraBridgeWork = 196608u;
// Counter flags for clearing or laying minefields
    private const uint ExtraMineWork = 41943040u;

// The buffer with descriptive characters
    private StringBuilder _builder = new StringBuilder();

// Result Description
    private string Desc;

// Constructor
    public CheckFire(Clash.FileOpener file_open)
      : base(file_open) {
    }

    /// <summary>
    /// Runs CanHitLOS, then the alternate-fire limits, then the per-target checks for normal fire.
    /// Normal fire succeeds as soon as any counter in the target hex can be hit. The three
    /// alternate-fire failures below set Desc even when explain is false.
    /// </summary>
    private bool CanHit(Counter firing, HexCoor from, HexCoor to, bool good_los, AltFireValue alt_fire, bool explain) {
      if (!CanHitLOS(firing, from, to, good_los, alt_fire, explain)) {
        return false;
      }

      // Determine if Artillery Mines can affect target
      if ((alt_fire == AltFireValue.XMineFire) && HasHexFlag(to, XFortifications) && (IsSpotted(to) == SpottedValue.SpottedYes)) {
        Desc = MsgNoMineFort;
        return false;
      }

      if ((alt_fire != AltFireValue.XNormalFire) && (Ground(to) == Terrain.XWaterHex)) {
        Desc = MsgNoAltWater;
        return false;
      }

      // Alternate fire ends here and skips the per-counter checks, because CanHitLOS already
      // checked it against the combined range window.
      if (alt_fire != AltFireValue.XNormalFire) {
        if (!CanAltFire(firing, alt_fire)) {
          Desc = MsgNoAltFire;
          return false;
        }
        return true;
      }

      // If every counter fails and explain is true, Desc keeps the reason given for the last
      // counter checked.
      foreach (Counter target in Counters(to)) {
        if (CanHit(firing, from, target, to, explain)) {
          return true;
        }
      }

      // Reached only if no counter could be hit. With no forces in the hex, CanHitLOS has already
      // required indirect fire and a range inside the window, so the shot is allowed; with forces
      // present it is refused.
      return !ForcesInHex(to);
    }

    /// <summary>
    /// For the three weapons kinds, the unit needs XCanWMD and a positive remaining limit for its
    /// side. Mine fire needs the indirect-fire flag and a positive mine limit. Normal fire always
    /// passes, and any other value breaks out to false.
    /// </summary>
    private bool CanAltFire(Counter counter, AltFireValue altfire) {
      UnitItem unit = counter.Unit;
      switch (altfire) {
        case AltFireValue.XNormalFire:
          return true;
        case AltFireValue.XPersistentFire:
          if (unit.HasFlag(UnitItem.XCanWMD) && (PersistentLimit(counter.Side()) > 0)) {
            return true;
          }
          break;
        case AltFireValue.XNonPersistFire:
          if (unit.HasFlag(UnitItem.XCanWMD) && (NonPersistLimit(counter.Side()) > 0)) {
            return true;
          }
          break;
        case AltFireValue.XNukeFire:
          if (unit.HasFlag(UnitItem.XCanWMD) && (NuclearLimit(counter.Side()) > 0)) {
            return true;
          }
          break;
        case AltFireValue.XMineFire:
          if (unit.HasFlag(UnitItem.XIndirectFire) && (MineLimit(counter.Side()) > 0)) {
            return true;
          }
          break;
      }
      return false;
    }

    /// <summary>
    /// Runs the hex-level checks as normal fire first, then the checks against one target.
    /// </summary>
    private bool CanHit(Counter firing, HexCoor from, Counter target, HexCoor to, bool good_los, bool explain) {

      if (!CanHitLOS(firing, from, to, good_los, AltFireValue.XNormalFire, explain)) {
        return false;
      }
      return CanHit(firing, from, target, to, explain);
    }

    /// <summary>
    /// Checks that depend on the hexes and the firing unit but not on any target. The order sets
    /// which message is reported when several checks would fail.
    /// </summary>
    private bool CanHitLOS(Counter firing, HexCoor from, HexCoor to, bool good_los, AltFireValue alt_fire, bool explain) {
      UnitItem firing_unit = firing.Unit;
      bool indirect = firing_unit.HasFlag(UnitItem.XIndirectFire);

      // Check line of sight
      if (!good_los && !indirect) {
        if (explain) {
          Desc = LOSDescription();
        }
        return false;
      }

      ClearBlock();

      // Check Directional Fire
      if (firing.HasFlag(Counter.XIsFacing) && !Direction.IsFacing(from, firing.Facing, to)) {
        if (explain) {
          Desc = MsgNoFacing;
        }
        return false;
      }

      // Artillery Units setting up can only fire if direct/line of sight
      if (Misc.IsOlder() && (firing_unit.Type != TypeValue.XEngineerType) && firing.HasFlag(Counter.XSettingUp)) {
        if (explain) {
          Desc = MsgNoSettingUpDir;
        }
        return false;
      }

      // Otherwise setting up blocks a non-engineer only when line of sight is bad, which means
      // indirect fire.
      if (!good_los && (firing_unit.Type != TypeValue.XEngineerType) && firing.HasFlag(Counter.XSettingUp)) {
        if (explain) {
          Desc = MsgNoSettingUpInd;
        }
        return false;
      }

      // If firing attack, check line of spotting
      if (indirect && !HasObserver(firing, to) && (alt_fire == AltFireValue.XNormalFire)) {
        // By operator precedence this reads as (neither XOptFireMap nor older mode) or (firing
        // side is not the current side). A side other than the current one therefore always needs
        // an observer, whatever the options.
        if (!HasOption(XOptFireMap) && !Misc.IsOlder() || firing.Side() != Now.CurrentSide()) {
          if (explain) {
            Desc = MsgNoSpotted;
          }
          return false;
        }
      }

      int range = HexCoor.Range(from, to);
      // An empty hex or any alternate fire allows only indirect units. Range is refused only if it
      // is above both maxima or below both minima. Example: HardRange 10, SoftRange 6, HardMin 2,
      // SoftMin 3. A range of 8 passes, and a range of 1 fails.
      if (!ForcesInHex(to) || (alt_fire != AltFireValue.XNormalFire)) {
        if (!indirect) {
          if (explain) {
            Desc = MsgNoTargets;
          }

          return false;
        }
        if ((range > firing_unit.HardRange) && (range > firing_unit.SoftRange) ||
          (range < firing_unit.HardMin) && (range < firing_unit.SoftMin)) {
          if (explain) {
            Desc = MsgOutOfRange;
          }
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Checks one target counter. Same-side fire is allowed only in older mode for units with the
    /// ForceSameSideFire bits. The attack kind is chosen by the target: flying targets use AA, then
    /// hard targets use hard values, and all others use soft values. The chosen attack must be
    /// nonzero, and the range must lie between its min and max, both ends included.
    /// </summary>
    private bool CanHit(Counter firing, HexCoor from, Counter target, HexCoor to, bool explain) {
      UnitItem firing_unit = firing.Unit;

      int range = HexCoor.Range(from, to);
      SideValue target_side = target.Side();

      if (target_side == firing.Side()) {
        if (!Misc.IsOlder() || !firing_unit.HasFlag(ForceSameSideFire)) {
          if (explain) {
            Desc = MsgNoSame;
          }
          return false;
        }
      }

      // Check for target height (AA / Hard / Soft)
      if (IsFlying(target)) {
        if (firing_unit.AAAttack == 0) {
          if (explain) {
            Desc = MsgNoAAValue;
          }
          return false;
        }
        else {
          int max = firing_unit.AARange;
          if (range > max) {
            if (explain) {
              // The maximum limit is passed, so the message reports how far beyond the maximum the
              // range goes.
              Desc = OutOfRange(range, max);
            }
            return false;
          }
          int min = firing_unit.AAMin;
          if (range < min) {
            if (explain) {
              // The minimum limit is passed, so OutOfRange takes its below-minimum branch.
              Desc = OutOfRange(range, min);
            }
            return false;
          }

        }
      }
      else if (IsHardTarget(target, to)) {
        if (firing_unit.HardAttack == 0) {
          if (explain) {
            Desc = MsgNoHardValue;
          }
          return false;
        }
        else {
          int max = firing_unit.HardRange;
          if (range > max) {
            if (explain) {
              Desc = OutOfRange(range, max);
            }
            return false;
          }

          int min = firing_unit.HardMin;
          if (range < min) {
            if (explain) {
              Desc = OutOfRange(range, min);
            }
            return false;
          }

        }
      }
      else {
        if (firing_unit.SoftAttack == 0) {
          if (explain) {
            Desc = MsgNoSoftValue;
          }
          return false;
        }
        else {

          int max = firing_unit.SoftRange;
          if (range > max) {
            if (explain) {
              Desc = OutOfRange(range, max);
            }
            return false;
          }
          int min = firing_unit.SoftMin;
          if (range < min) {
            if (explain) {
              Desc = OutOfRange(range, min);
            }
            return false;
          }

        }
      }

      return true;
    }

    /// <summary>
    /// The second argument may be either limit, and the comparison picks the wording. Example:
    /// range 7 with limit 5 gives the maximum message with 2 and "hexes". Range 1 with limit 2
    /// gives the minimum message with 1 and "hex". Equal values give an empty string. The builder
    /// is cleared on every call.
    /// </summary>
    private string OutOfRange(int range, int max_range) {
      _builder.Clear();
      if (range > max_range) {
        int i = range - max_range;
        _builder.Append(MsgMaxExceeded);
        _builder.Append(' ');
        _builder.Append(i);
        _builder.Append(' ');
        _builder.Append((i == 1) ? MsgHex : MsgHexes);

      }
      else if (range < max_range) {
        int i = max_range - range;
        _builder.Append(MsgMinExceeded);
        _builder.Append(' ');
        _builder.Append(i);
        _builder.Append(' ');
        _builder.Append((i == 1) ? MsgHex : MsgHexes);
      }

      return _builder.ToString();
    }

    private bool ExcessHexFire(int stack, HexCoor from) {
      // The fire already made from the hex plus the new stack may equal three times MaxStack but
      // not exceed it. Example: MaxStack 10, HexFireValue 25, stack 6 gives 31, which is above 30,
      // so the fire is excessive.
      return (HexFireValue(from) + stack) > (3 * _pdata.MaxStack());
    }


/// General Fire Checks
    public bool CanFire(Counter firing, bool explain = false) {
      UnitItem firing_unit = firing.Unit;

      if (firing_unit.IsHQ()) {
        if (explain) {
          Desc = MsgNoHQ;
        }
        return false;
      }

      if ((firing_unit.Class == ClassValue.XHelicopterClass) &&
        !firing.HasFlag(XRubbleHex) && !CanHeloFire(firing)) {
        if (explain) {
          Desc = MsgNoFlying;
        }
        return false;
      }

      // Without XOptManualDF this check and the ones at the phase and has-fired checks are
      // skipped, so units of either side pass them.
      if ((firing.Side() != Now.CurrentSide()) && HasOption(XOptManualDF)) {
        if (explain) {
          Desc = MsgNoOther;
        }
        return false;
      }

      if (firing.HasFlag(XDemolitionHex)) {
        if (explain) {
          Desc = MsgNoRailMode;
        }
        return false;
      }

      if (!firing_unit.IsAttack()) {
        if (explain) {
          Desc = MsgNoAttack;
        }
        return false;
      }

      PhaseValue phase = Now.CurrentPhase();

      if (HasOption(XOptManualDF) && (phase != PhaseValue.XDefFirePhase) && (phase != PhaseValue.XOffFirePhase)) {
        if (explain) {
          Desc = MsgFirePhase;
        }
        return false;
      }

      // Naval units and siege guns are barred from defensive fire whatever the options.
      if ((firing_unit.Class == ClassValue.XNavalClass) && phase == PhaseValue.XDefFirePhase) {
        if (explain) {
          Desc = MsgNavalPhase;
        }
        return false;
      }

      if ((firing_unit.Type == TypeValue.XSiegeGunType) && phase == PhaseValue.XDefFirePhase) {
        if (explain) {
          Desc = MsgSiegeGunPhase;
        }
        return false;
      }

      if (HasOption(XOptManualDF) && (firing.HasFlag(Counter.XHasFired))) {
        if (explain) {
          Desc = MsgHasFired;
        }
        return false;
      }

      if (!HasFiringCost(firing)) {
        if (explain) {
          Desc = MsgNoMP;
        }
        return false;
      }

      if ((firing_unit.MustTravel()) && firing.HasFlag(XRubbleHex)) {
        if (explain) {
          Desc = MsgNoTravel;
        }
        return false;
      }

      if ((firing_unit.Type == TypeValue.XEngineerType) && firing.HasFlag(ExtraBridgeWork)) {
        if (explain) {
          Desc = MsgNoBuilding;
        }
        return false;
      }

      if (firing.HasFlag(XWiredBridgeHex)) {
        if (explain) {
          Desc = MsgNoDeploying;
        }
        return false;
      }

      // Low ammunition blocks fire only for counters where BigGun is true.
      if ((firing.HasFlag(Counter.XLowAmmo)) && BigGun(firing)) {
        if (explain) {
          Desc = MsgNoLowAmmo;
        }
        return false;
      }

      if (firing.HasFlag(XFortHex)) {
        if (explain) {
          Desc = MsgNoBroken;
        }
        return false;
      }

      if (firing.HasFlag(ExtraMineWork)) {
        if (explain) {
          Desc = MsgNoMine;
        }
        return false;
      }
      return true;
    }

    /// <summary>
    /// Single-unit check against a hex. The unit's own StackValue is counted against the hex fire
    /// limit, and a bad line of sight is passed on rather than refused, since indirect fire may
    /// still be allowed.
    /// </summary>
    public bool CanFire(Counter firing, HexCoor from, HexCoor to, AltFireValue alt_fire = AltFireValue.XNormalFire, bool explain = false) {

      if (!CanFire(firing, explain)) {
        return false;
      }

      if (ExcessHexFire(StackValue(firing), from)) {
        if (explain) {
          Desc = MsgExcessHex;
        }
        return false;
      }

      bool good_target = GoodLOSI(from, to, explain);

      return CanHit(firing, from, to, good_target, alt_fire, explain);
    }

    /// <summary>
    /// Same sequence as the hex overload, but the final check runs against one chosen target
    /// counter, always as normal fire.
    /// </summary>
    public bool CanFire(Counter firing, HexCoor from, Counter target, HexCoor to, bool explain = false) {

      if (!CanFire(firing, explain)) {
        return false;
      }

      if (ExcessHexFire(StackValue(firing), from)) {
        if (explain) {
          Desc = MsgExcessHex;
        }
        return false;
      }

      bool good_target = GoodLOSI(from, to, explain);

      return CanHit(firing, from, target, to, good_target, explain);
    }

    /// <summary>
    /// Multi-unit check. position holds indexes into Counters(from), and only the first count
    /// entries are read. The stack of the whole selection is checked once against the hex limit
    /// before any per-unit check.
    /// </summary>
    public bool CanFire(int[] position, int count, HexCoor from, HexCoor to, AltFireValue alt_fire = AltFireValue.XNormalFire, bool explain = false) {

      // Check if too much fire in hex
      int stack = TotalSelected(from, position, count);
      if (ExcessHexFire(stack, from)) {
        if (explain) {
          Desc = MsgExcessHex;
        }
        return false;
      }

      int front_units = 0;
      bool good_target = GoodLOSI(from, to, explain);

      // HQ units are skipped without counting. Every other unit must pass both the unit and hit
      // checks, and the first failure ends the whole check.
      for (int i = 0; i < count; i++) {
        Counter firing = Counters(from)[position[i]];
        UnitItem firing_unit = firing.Unit;

        if (!firing_unit.IsHQ()) {
          if (!CanFire(firing, explain)) {
            ClearBlock();
            return false;
          }
          if (!CanHit(firing, from, to, good_target, alt_fire, explain)) {
            return false;
          }
          front_units++;
        }
      }

      // next check if part of units selected ...
      if (front_units == 0) {
        ClearBlock();
        if (explain) {
          Desc = MsgNoUnits;
        }
        return false;
      }
      return true;

    }

    /// <summary>
    /// Returns an empty string on success, or otherwise the reason, always with explain on. An
    /// empty selection and a hex whose top side is not the current side are refused before the
    /// detailed checks. On success it turns the units to face the target.
    /// </summary>
    public string CanFireX(int[] position, int count, HexCoor from, HexCoor to, AltFireValue alt_fire = AltFireValue.XNormalFire) {

      if (count == 0) {
        return MsgNoSelected;
      }

      if (TopSide(from) != Now.CurrentSide()) {
        return MsgNoOther;
      }

      if (!CanFire(position, count, from, to, alt_fire, true)) {
        return Desc;
      }

      FaceTowards(position, count, from, to);
      return "";

    }

    /// <summary>
    /// Units with XIsFacing and fire into the same hex are left as they are. FromTo returns two
    /// candidate directions, and ClosestDir keeps the one nearer the current facing, so the turn
    /// stays as small as possible.
    /// </summary>
    public void FaceTowards(Counter counter, HexCoor from, HexCoor to) {
      if ((to != from) && !counter.HasFlag(Counter.XIsFacing)) {
        DirectionValue faceL, faceR;
        Direction.FromTo(from, to, out faceL, out faceR);
        counter.Facing = Direction.ClosestDir(faceL, faceR, counter.Facing);
      }
    }

    /// <summary>
    /// Works out the two candidate directions once and applies them to every selected counter that
    /// has no fixed facing.
    /// </summary>
    public void FaceTowards(int[] position, int number, HexCoor from, HexCoor to) {
      if (to != from) {
        DirectionValue faceL, faceR;
        Direction.FromTo(from, to, out faceL, out faceR);
        for (int i = 0; i < number; i++) {
          Counter firing = Counters(from)[position[i]];
          if (!firing.HasFlag(Counter.XIsFacing)) {
            firing.Facing = Direction.ClosestDir(faceL, faceR, firing.Facing);
          }
        }
      }
    }

    /// <summary>
    /// Alternate fire, older mode, and a target hex with at most one unit never need targeting.
    /// Otherwise any selected unit that is neither HQ nor BigGun requires it. A selection of only
    /// HQ and BigGun units requires it unless XOptIFResolution is set.
    /// </summary>
    public bool NeedToTarget(int[] position, int count, HexCoor from, HexCoor to, AltFireValue alt_fire = AltFireValue.XNormalFire) {
      switch (alt_fire) {
        case AltFireValue.XPersistentFire:
        case AltFireValue.XNonPersistFire:
        case AltFireValue.XNukeFire:
        case AltFireValue.XMineFire:
          return false;
      }

      if (Misc.IsOlder()) {
        return false;
      }

      if (TotalUnits(to) <= 1) {
        return false;
      }

      for (int i = 0; i < count; i++) {
        Counter firing = Counters(from)[position[i]];
        UnitItem firing_unit = firing.Unit;
        if (!firing_unit.IsHQ() && !BigGun(firing)) {
          return true;
        }
      }
      if (HasOption(XOptIFResolution)) {
        return false;
      }
      return true;

    }

    /// <summary>
    /// Air targeting is needed only when the hex holds more than one unit, XOptAirResolution is
    /// off, and the unit is not a heavy bomber.
    /// </summary>
    public bool NeedToTarget(Counter air_counter, HexCoor to) {
      UnitItem air_unit = air_counter.Unit;

      if (TotalUnits(to) <= 1) {
        return false;
      }

      if (HasOption(XOptAirResolution)) {
        return false;
      }

      if (air_unit.Type == TypeValue.XHvyBomberType) {
        return false;
      }

      return true;
    }

    public bool CanAltFire(HexCoor from, int[] position, int count) {
      // Tries each enum value after XNormalFire up to XMineFire, so it depends on the alternate
      // kinds being numbered in one block that ends with XMineFire. It is true if the whole
      // selection can use at least one kind.
      for (int i = (int)AltFireValue.XNormalFire + 1; i <= (int)AltFireValue.XMineFire; i++) {
        AltFireValue alt_fire = (AltFireValue)i;
        if (CanAltFire(from, position, count, alt_fire)) {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// True if the counter could use any of the four alternate kinds, with the same conditions as
    /// the per-kind switch.
    /// </summary>
    public bool CanAltFire(Counter counter) {
      UnitItem unit = counter.Unit;

      if (unit.HasFlag(UnitItem.XCanWMD) && (PersistentLimit(counter.Side()) > 0)) {
        return true;
      }
      if (unit.HasFlag(UnitItem.XCanWMD) && (NonPersistLimit(counter.Side()) > 0)) {
        return true;
      }
      if (unit.HasFlag(UnitItem.XCanWMD) && (NuclearLimit(counter.Side()) > 0)) {
        return true;
      }
      if (unit.HasFlag(UnitItem.XIndirectFire) && (MineLimit(counter.Side()) > 0)) {
        return true;
      }
      return false;
    }

    /// <summary>
    /// Every selected counter must support the kind. An empty selection returns true.
    /// </summary>
    public bool CanAltFire(HexCoor from, int[] position, int count, AltFireValue altfire) {
      for (int i = 0; i < count; i++) {
        Counter counter = Counters(from)[position[i]];
        if (!CanAltFire(counter, altfire)) {
          return false;
        }
      }
      return true;
    }

}
