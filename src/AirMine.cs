/*
 * Resolves air and mine effects on map hexes: it checks and carries out air strikes, anti-aircraft
 * fire, reconnaissance, interdiction, interception, deception and minefield or chemical attacks,
 * and returns loss text for display. Rule checks such as CanAirStrike and CanAirMissionI record
 * the reason for refusal in Desc, and the string wrappers return it, or an empty string when the
 * action is allowed. Each resolving method clears the shared _total_loss array first. For each hit
 * counter it then calls CalcOnMap and ResolveFire and formats the totals with OnMapLossString. The
 * Is* methods roll random chances and store the outcome in flags that the matching Resolve or
 * Interdiction call reads and clears.
 */
using System;
using Clash;

public class AirMine: Target {
  private const string MsgNoFly = "Air unit cannot fly under given day/night conditions";
  private const string MsgMinefield = "Attack against units in minefield\n";
  private const string MsgChemical = "Chemical attack against units\n";
  private const string MsgNoEffect = "      No effect";
  private const string MsgAirStrikePhase = "Can only call air strike in Offensive Fire Phase";
  private const string MsgNoAvailableAir = "No air units are currently available";
  private const string MsgAirSame = "Cannot call air strike on own units";
  private const string MsgAirSpotted = "Cannot call air strike on unspotted unit";
  private const string MsgAirVisibility = "Weather prevents air support";
  private const string MsgEmpty = "Air strike target hex is empty or unknown";
  private const string MsgFire = "!      Fire = ";
  private const string MsgModifier = "      Modifier = ";
  private const string MsgTarget = "Target unit: ";
  private const string MsgDeception = "*** Movement disrupted by Deception Unit ***";
  private const string MsgPartisan = "*** Movement disrupted by Partisan Unit ***";
  private const string MsgAirStrikeLimit = "Air strike limit has been exceeded in given hex";

  private bool _interdicted;
  private bool _air_intercepted;
  private bool _sam_intercepted;
  private bool _deceived;
  private bool _partisan;

  public AirMine(FileOpener file_open): base(file_open) {
    _interdicted = _air_intercepted = _sam_intercepted = false;
    _deceived = _partisan = false;
  }

  public bool Interdicted {
    get { return _interdicted; }
  }

  public bool Deceived {
    get { return _deceived || _partisan; }
  }

  public bool AirIntercepted {
    get { return _air_intercepted; }
  }

  public bool SAMIntercepted {
    get { return _sam_intercepted; }
  }

  /// <summary>
  /// Holds the message from the most recent failed rule check; it is overwritten only on failure,
  /// so it is meaningful only right after a false result.
  /// </summary>
  private string Desc = "";

  /// <summary>
  /// Loss totals for the current action; every public resolver zeroes all seven slots before use,
  /// so totals never carry over between actions.
  /// </summary>
  private int[] _total_loss = new int[7];

  /// <summary>
  /// Shared random selector; each method that uses it calls Reset(1) before its selection loop.
  /// </summary>
  private Selection _pick = new Selection();

  /// <summary>
  /// Scratch hex that IsHex fills during ScatterCarpet.
  /// </summary>
  private HexCoor _thex = new HexCoor(-1, -1);
  
  /// <summary>
  /// Extra movement cost of entering a mined hex, as a share of the counter's allowance scaled by
  /// mine density. Example: allowance 12 in an XMine2Hex hex gives 4 * 12 / 6 = 8. A counter with
  /// XDemolitionHex pays its full allowance, and a counter that is not vulnerable or is outside
  /// land mines pays 0.
  /// </summary>
  public int MineMoveCost(Counter counter, HexCoor hex) {
    int factor = 1;
    if (HasHexFlag(hex, XMine1Hex))
      factor = 2;
    else if (HasHexFlag(hex, XMine2Hex))
      factor = 4;
    else if (HasHexFlag(hex, XMine3Hex))
      factor = 6;
    
    // If XLandMineFlags is set but no density flag is, factor stays 1, so the cost is a sixth of
    // the allowance.
    if (HasHexFlag(hex, XLandMineFlags) &&
        MineVulnerable(counter, hex)) 	{
      if (counter.HasFlag(XDemolitionHex))
        return Allowance(counter);
      else
        return factor * Allowance(counter) / 6;
    }
	return 0;
  }

  public void ResolveMine(ref int idx, HexCoor hex, 
                                          int factor, int[] total_loss) { 
    Counter mine_counter = Counters(hex)[idx];
	UnitItem mine_unit = mine_counter.Unit;
    SideValue mine_side = mine_counter.Side();
    if (MineVulnerable(mine_counter, hex))	{
      if (mine_counter.HasFlag(XDemolitionHex))
        mine_counter.PayMovement(Allowance(mine_counter));
      else
        mine_counter.PayMovement(factor * Allowance(mine_counter) / 6);
      // Attack strength grows with both the counter's own strength and the mine density. Example:
      // strength 5 and factor 4 give 40, which becomes 4 when StrengthOf() is 0.
      int strength = mine_counter.Strength;
      int it = 2 * strength * factor;
      if (mine_unit.StrengthOf() == 0)
		it = it / 10;
      // Raise the value to a minimum of 1 so that a weak counter can still take a roll.
      if (it == 0) 
        it = 1;
      int result = FireResults(it, 0, mine_side);
      int fatigue = FatigueLoss(mine_counter, result);
      int loss = result;
      // Units with nonzero StrengthOf take losses through fraction_loss over 10; others take the
      // raw result. The loss is then capped at the counter's current strength.
      if (mine_unit.StrengthOf() != 0)
        loss = Count.fraction_loss(result, 10);
      if (loss > mine_counter.Strength)
	    loss = mine_counter.Strength;
	  bool disrupt = false;
	  if (MoraleCheck(mine_counter, result) 
               && !MoralePass(mine_counter, hex)) {
        disrupt = true;
      }
      CalcOnMap(mine_counter, ref loss, disrupt, 
                                      fatigue, total_loss);
      // Setting idx to -1 must happen after ResolveFire, which needs the counter's real index.
      bool removed = loss == mine_counter.Strength;
      ResolveFire(loss, disrupt, fatigue, idx, hex);
      if (removed)
        idx = -1;
	}
  }

  /// <summary>
  /// A hex with XWMDFlags always counts as an attack even with no counters. Otherwise the hex needs
  /// land mines and at least one of the first number listed counters must be vulnerable.
  /// </summary>
  public bool IsMineAttack(int[] position, int number, HexCoor hex) {
    if (HasHexFlag(hex, XWMDFlags))
      return true;
    if (!HasHexFlag(hex, XLandMineFlags))
      return false;
    for (int index = 0; index < number; index++) {
      Counter counter = Counters(hex)[position[index]];
      if (MineVulnerable(counter, hex))
        return true;
    }
    return false;
  }

  /// <summary>
  /// Returns an empty string when the strike may proceed, otherwise the refusal message. The hex
  /// may be moved by carpet scatter.
  /// </summary>
  public string CheckAirStrike(Counter counter, ref HexCoor hex) {
    if (!CheckAirStrikeI(counter, ref hex))
      return Desc;
    return "";
  }

  /// <summary>
  /// The checks run in a fixed order and Desc gets the first failure. Heavy bombers skip the
  /// observer check and the per-hex limit. An AirStrikeHex value of 0 means no limit.
  /// </summary>
  public bool CanAirStrike(Counter counter, HexCoor hex) {
    UnitItem unit = counter.Unit;
    bool heavy = unit.Type == TypeValue.XHvyBomberType;
    if (!CanFly(unit)) {
      Desc = MsgNoFly;
      return false;
    }
    if (!HasObserver(counter, hex) && 
          !HasOption(4) && !heavy) {
      Desc = MsgAirSpotted;	
      return false;
    }
    if (!SomethingInHex(hex)) {
      Desc = MsgEmpty;
      return false;
    }
    if (TopSide(hex) == Now.CurrentSide()) {
      Desc = MsgAirSame;
      return false;
    }
    // Example: a limit of 6 with 7 strength points already recorded by Bomb in this hex refuses
    // the strike.
    if (!heavy && _pdata.AirStrikeHex(unit.Side()) != 0 &&
           AirStrikes(hex) >= _pdata.AirStrikeHex(unit.Side())) {
      Desc = MsgAirStrikeLimit;
      return false;
    }

    return true;
  }

  public string CanAirMission() {
    if (!CanAirMissionI(false))
      return Desc;
    return "";
  }

  public bool CanAirMission(Counter counter) {
    UnitItem unit = counter.Unit;
    // Flag mask 2240u must be clear, and the counter must have strength and be able to fly under
    // current conditions.
    return !counter.HasFlag(2240u) && 
           counter.Strength != 0 && CanFly(unit);
  }

  /// <summary>
  /// Under XOptAirResolution or with a heavy bomber, every counter in the hex is attacked. The loop
  /// runs from the last index down, the same order the mine and chemical loops use. Otherwise only
  /// the chosen target index is hit.
  /// </summary>
  public string Bomb(Counter f_counter, HexCoor hex, int target) {
    for (int k = 0; k <= 6; k++)
      _total_loss[k] = 0;
    UnitItem f_unit = f_counter.Unit;
    bool heavy = f_unit.Type == TypeValue.XHvyBomberType;
    if (HasOption(XOptAirResolution) || f_unit.Type == TypeValue.XHvyBomberType) {
      int count = Counters(hex).Count;
      for (int index = count - 1; index >= 0; index--)
        BombI(f_counter, hex, index, _total_loss);
    } else
      BombI(f_counter, hex, target, _total_loss);
    // Non-heavy strikes add the bomber's strength to the hex tally that CanAirStrike checks
    // against the limit.
    if (!heavy) {
      int counted = AirStrikes(hex);
      SetAirStrikes(hex, counted + f_counter.Strength);
    }
    return OnMapLossString(_total_loss);
  }

  public string AAFire(HexCoor from, HexCoor to, int f_position, Counter air_counter) {
    for (int k = 0; k <= 6; k++)
      _total_loss[k] = 0;
    Counter counter = Counters(from)[f_position];
    UnitItem air_unit = air_counter.Unit;
    SideValue side = air_counter.Side();
    // The defence modifier comes from the firing ground counter, not from the aircraft.
    int defence = UnitModify(counter);
    int a_in_d = AAFireValue(counter, from, air_counter, to);
    int result = FireResults(a_in_d, defence, side);
    int fatigue = FatigueLoss(air_counter, result);
    int loss = Count.fraction_loss(result, 10);
    bool disrupt = false;
	// No hex is given for the morale test because the aircraft is not on a map hex.
	if (MoraleCheck(air_counter, result) && 
               !MoralePass(air_counter, new HexCoor(-1, -1))) {
      disrupt = true;
	}
    CalcOnMap(air_counter, ref loss, disrupt, 
                                    fatigue, _total_loss);
	ResolveFire(loss, disrupt, fatigue, air_counter);
    // Mark the firing counter with scratch bit 8u after it has fired.
    counter.AddScratch(8u);
    return OnMapLossString(_total_loss);
  }

  /// <summary>
  /// Scans the square box that MakeBox builds from the visibility range around hex. Hexes whose top
  /// side is the enemy may become spotted for the air unit's side.
  /// </summary>
  public void AirRecon(Counter air_counter, HexCoor hex) {
    // roll for spotting air spotted hexes
    UnitItem air_unit = air_counter.Unit;
    SideValue my_side = air_counter.Side();
    SideValue other_side = Misc.OtherSide(my_side);
    int x_min, x_max, y_min, y_max;
    MakeBox(hex, Visibility(), out x_min, out x_max, 
                             out y_min, out y_max);
    HexCoor next = new HexCoor(-1, -1);
    for (int ix = x_min; ix <= x_max; ix++)
      for (int iy = y_min; iy <= y_max; iy++) {
        next.Set(ix, iy);
        SpottedValue hex_spotted = IsSpotted(next, my_side);
        if (TopSide(next) == other_side)  {
          SpottedValue air_spotted = AirSpotted(air_counter,
                                               hex, next);
		  // A clear sighting always updates spotting. An uncertain one updates it only when the
		  // hex is not yet spotted, so an uncertain result never overwrites an existing value.
		  if (air_spotted == SpottedValue.SpottedYes ||
                      (hex_spotted == 0 &&
                        air_spotted == SpottedValue.SpottedUnknown)) {
            SpotSet(next, my_side, air_spotted, true);
			if (!HasOption(XOptAirRecon))
              AddHexFlag(next, XSpottedHex);
		  }
		}
      }
  }

  /// <summary>
  /// Rolls whether enemy air interdicts movement through hex. It needs daylight, visibility other
  /// than 1, no storm, a nonzero enemy interdiction rating and at least one eligible enemy
  /// aircraft.
  /// </summary>
  public bool IsInterdiction(HexCoor hex) {
    if (!IsDaytime() || VisibilityI() == 1 || IsStorm)
      return false;
	SideValue other = Misc.OtherSide(Now.CurrentSide());
    int ai = _pdata.AirInterdiction(other);
	if (ai == 0)
      return false;
    if (PickInterdiction() == null)
      return false;
    int rail = TotalTravelRail(hex);
    int count = _pdata.MaxStack();
    // Example: interdiction 50, rail travel 4 and max stack 10 give 200 / 1000 = 0.2. A terrain
    // modifier of -20 makes it 0.16, and dusk halves it to 0.08.
    double roll = (double)ai * rail / ((double)count * 100);
	Terrain g = Ground(hex);
    double tm = (100.0 + _pdata.TerrainMod(g)) / 100.0;
    roll *= tm;
    if (IsDawn() || IsDusk())
      roll /= 2.0;
    if (HasOption(XOptAirVisibility)) {
      int visib = VisibilityI();
      roll *= (double)_pdata.AirLimitation(visib) / 100.0;
    }
    _interdicted = Misc.random() < roll;
    return _interdicted;
  }

  /// <summary>
  /// Clears _interdicted, picks one counter in hex carrying flag mask 524544u that is not flying,
  /// and bombs it with an aircraft from PickInterdiction. It returns an empty string when no
  /// counter qualifies.
  /// </summary>
  public string Interdiction(HexCoor hex) {
    for (int k = 0; k <= 6; k++)
      _total_loss[k] = 0;
    _interdicted = false;
    _pick.Reset(1);
    int selected = -1;
    Counter titem;	
    for (int i = 0; i < Counters(hex).Count; i++) {
      titem = Counters(hex)[i];
      if (titem.HasFlag(524544u) &&
                  !IsFlying(titem) && _pick.Select())
        selected = i;
    }
	if (selected == -1)
      return "";
    Counter t_counter = Counters(hex)[selected];
    bool disrupt;
    int loss, fatigue;
    Counter f_counter = PickInterdiction();
    CalcBomb(out loss, out disrupt, out fatigue, hex, f_counter, 
                                                t_counter, true);
    CalcOnMap(t_counter, ref loss, disrupt, fatigue, _total_loss);
    ResolveFire(loss, disrupt, fatigue, selected, hex);
    return OnMapLossString(_total_loss);
  }

  /// <summary>
  /// Tries fighter interception first and SAM interception second. is_air tells the caller which
  /// kind produced the result. Both flags are cleared at entry, so at most one is set afterward.
  /// </summary>
  public bool IsAirIntercepted(out bool is_air, HexCoor hex, bool is_jet) {
    _air_intercepted = _sam_intercepted = false;
    SideValue my_side = Now.CurrentSide();
    SideValue other_side = Misc.OtherSide(my_side);
    is_air = true;
	// Example: a rating of 40 gives 0.4, which falls to 0.2 for a jet before the modern era.
	double roll = _pdata.AirInterception(other_side) / 100.0;
    if (!Misc.IsModern()) {
      if (is_jet)
        roll /= 2.0;
    }
    // Fighter interception is possible only by day, except in the modern era.
    if (IsDaytime() || Misc.IsModern()) {
      if (Misc.random() < roll) {
        _air_intercepted = true;
        return true;
      }
    }
    is_air = false;
    // check if in SAM range
    if (!InSAMRange(hex, other_side))
      return false;
    if (Misc.random() < _pdata.SAMInterception(other_side) / 100.0) {
      _sam_intercepted = true;
      return true;
    }
    return false;
  }

  /// <summary>
  /// Only moves that include travel mode can be disrupted. Deception units and partisans of the
  /// side opposite the hex's top side each make a separate roll, and both use DeceptionEffect.
  /// </summary>
  public bool IsDeception(int[] position, int number, HexCoor hex) {
    _deceived = _partisan = false;
    if (!HasTravelMode(position, number, hex))
      return false;
    SideValue top = TopSide(hex);
    SideValue other = Misc.OtherSide(top);
    double roll;
	// check for Deception Unit
    if (HasDeceptionInRange(hex, other)) {
      roll = _pdata.DeceptionEffect(other) / 100.0;
      _deceived = Misc.random() < roll;
    }
    if (HasPartisanInRange(hex, other)) {
      roll = _pdata.DeceptionEffect(other) / 100.0;
      _partisan = Misc.random() < roll;
    }
    return _deceived || _partisan;
  }

  /// <summary>
  /// The message reports a deception unit first when both were rolled. The flags are then cleared
  /// so that a result is reported once.
  /// </summary>
  public string ResolveDeception(int[] position, int number, HexCoor hex) {
    string result = "";
    if (_deceived)
      result = MsgDeception;
    else if (_partisan)
      result = MsgPartisan;
    _deceived = _partisan = false;
    Counter counter;
    for (int index = 0; index < number; index++) {
      counter = Counters(hex)[position[index]];
      // Listed counters with XRubbleHex that are not flying have Movement set to their full
      // allowance. Those also lacking XFortHex get flag 2u.
      if (counter.HasFlag(XRubbleHex) && !IsFlying(counter)) {
		if (!counter.HasFlag(XFortHex))
          counter.AddFlag(2u);
        counter.Movement = Allowance(counter);
      }
    }
    return result;
  }

  /// <summary>
  /// Only the first matching mine density flag applies, with factor 2, 4 or 6. A chemical attack
  /// then follows on the counters that remain, and its text is appended.
  /// </summary>
  public string ResolveMine(int[] position, ref int number, HexCoor hex) {
    string mine = "";

    if (HasHexFlag(hex, XMine1Hex))
      mine = ResolveMine(position, ref number, hex, 2);
    else if (HasHexFlag(hex, XMine2Hex))
      mine = ResolveMine(position, ref number, hex, 4);
    else if (HasHexFlag(hex, XMine3Hex))
      mine = ResolveMine(position, ref number, hex, 6);

    if (HasHexFlag(hex, XWMDFlags)) 
      mine += ResolveChemical(position, ref number, hex);
    return mine;
  }

  private string ResolveChemical(
      int[] position, ref int number, HexCoor hex) {

    for (int k = 0; k <= 6; k++)
      _total_loss[k] = 0;
    // A counter that is removed marks its slot -1. Later entries, already processed because the
    // loop runs backward, move down one slot and are reduced by one, and number drops by one.
    for (int index = number - 1; index >= 0; index--) {
      AltFireValue fire = AltFireValue.XNonPersistFire;
      if (HasHexFlag(hex, XRadiationHex))
        fire = AltFireValue.XNukeFire;
      // Checked after radiation, so a hex with both flags uses persistent fire.
      if (HasHexFlag(hex, XPersistentHex))
	    fire = AltFireValue.XPersistentFire;
      ChemicalI(ref position[index], hex, _total_loss, 
                                      fire, false);
      if (position[index] == -1) {
        number--;
        for (int j = index; j < number; j++)
	      position[j] = position[j + 1] - 1;
      }
    }
    return OnMapLossString(_total_loss);
  }

  /// <summary>
  /// Walks the listed counters backward through the single-counter ResolveMine and compacts
  /// position the same way as ResolveChemical.
  /// </summary>
  private string ResolveMine(
      int[] position, ref int number, HexCoor hex, int factor) {

    for (int k = 0; k <= 6; k++)
      _total_loss[k] = 0;
    for (int index = number - 1; index >= 0; index--) {
      ResolveMine(ref position[index], hex, factor, _total_loss);
      if (position[index] == -1) {
        number--;
        for (int j = index; j < number; j++)
          position[j] = position[j + 1] - 1;
      }
    }
    return OnMapLossString(_total_loss);
  }

  /// <summary>
  /// Computes loss, disruption and fatigue for one bomber against one counter without applying
  /// them. A nonzero result is applied later through CalcOnMap and ResolveFire.
  /// </summary>
  private void CalcBomb(out int loss, out bool disrupt, out int fatigue,
                    HexCoor hex, Counter f_counter, 
                                   Counter t_counter, bool is_interdict = false) {
    UnitItem t_unit = t_counter.Unit;
    SideValue t_side = t_counter.Side();
    int defence = TargetModify(hex, t_counter);
    loss = 0;
    disrupt = false;
    fatigue = 0;
    UnitItem i_unit = f_counter.Unit;
    int it = FireValue(f_counter, hex, t_counter, hex, 0, true);
    int dj = UnitModify(f_counter);
    // Interdiction scales fire by the InterdictionEffect percentage and skips RubbleCheck.
    if (is_interdict)
      it = it * _pdata.InterdictionEffect() / 100;
	else
      RubbleCheck(it, dj, hex);
    int result = FireResults(it, defence + dj, t_side);
    fatigue += FatigueLoss(t_counter, result);
    if (t_unit.StrengthOf() != 0)
      loss += Count.fraction_loss(result, 10);
    else
      loss += result;
    // Doubling happens after the loss is computed, so it affects only the morale tests.
    if (i_unit.Type == TypeValue.XHvyBomberType || is_interdict)
	  result *= 2;
    if (MoraleCheck(t_counter, result) 
           && !MoralePass(t_counter, hex)) {
      disrupt = true;
      // A disrupted counter returns early and skips the interdiction movement penalty.
      return;
	}
    if (is_interdict && MoraleCheck(t_counter, result)) {
      // Example: allowance 10 and a random value of 0.7 give 3 movement points lost.
      int move = (int)(Misc.random() * Allowance(t_counter) / 2);
      t_counter.PayMovement(move);
	}
  }

  /// <summary>
  /// Returns Yes, Unknown or No for spotting hex to from an aircraft at hex. The chance falls with
  /// range and rises with attack strength, terrain modifier and unit quality.
  /// </summary>
  private SpottedValue AirSpotted(Counter air_counter,
                   HexCoor hex, HexCoor to) {
    UnitItem air_unit = air_counter.Unit;
    int attack = air_counter.Strength;
    int range = HexCoor.Range(hex, to);
    if (range > Visibility())
      return SpottedValue.SpottedNo;
    // Example: attack 3 gives 0.5, and range 2 divides it by 2 to give 0.25. Terrain +20 makes it
    // 0.3, and quality 6 makes it 0.45. A random value below 0.225 gives Yes, below 0.45 gives
    // Unknown, and anything else gives No.
    double roll = (double)attack/(attack + 3);
    if (air_counter.HasFlag(2u))
      roll /= 2;
    if (air_counter.HasFlag(XFortHex))
      roll = 0;
    roll = roll / ((double)0.5 * range + 1);
    int tm = _pdata.TerrainMod(Ground(to));
    roll *= (100.0 + tm) / 100.0;
    // Quality 4 and any unlisted value leave the chance unchanged.
    switch (air_unit.Quality) {
      case 6:
        roll *= 1.5;
        break;
      case 5:
        roll *= 1.25;
        break;
      case 3:
        roll *= 0.8;
        break;
      case 2:
        roll *= 0.6;
        break;
      case 1:
        roll *= 0.4;
        break;
    }
    double it = Misc.random();
    if (it < roll/2) {
      return SpottedValue.SpottedYes;
    } else if (it < roll) {
      return SpottedValue.SpottedUnknown;
	} else 
	  return SpottedValue.SpottedNo;
  }

  /// <summary>
  /// Units with any bit of 2050u are never vulnerable. Counters with XRubbleHex escape when the hex
  /// has mine clearing, and helicopters with that flag always escape.
  /// </summary>
  private bool MineVulnerable(Counter counter, HexCoor hex) {
    UnitItem unit = counter.Unit;
    if (unit.HasFlag(2050u))
      return false;
    if (HasMineClearing(hex) && counter.HasFlag(XRubbleHex))
	  return false;
    if (unit.Class == ClassValue.XHelicopterClass && counter.HasFlag(XRubbleHex))
      return false;
    return true;
  }

  /// <summary>
  /// Picks one enemy air support counter through _pick. Recon and heavy bombers are excluded, as
  /// are units with flag 32u and counters with flag 64u. Returns null when none qualify.
  /// </summary>
  private Counter PickInterdiction() {
    _pick.Reset(1);
    int selected = -1;
    SideValue other = Misc.OtherSide(Now.CurrentSide());
    for (int index = 0; index < AirSupport.Count; index++) {
      Counter titem = AirSupport[index];
      UnitItem unit = titem.Unit;
      if (titem.Side() == other && 
          unit.Type != TypeValue.XReconAirType &&
          unit.Type != TypeValue.XHvyBomberType &&
          !unit.HasFlag(32u) && 
          !titem.HasFlag(64u) && _pick.Select()) 
        selected = index;
    }
	if (selected == -1)
      return null;
    return AirSupport[selected];
  }

  private void BombI(Counter f_counter, HexCoor hex, int target, int[] total_loss) {
    Counter t_counter = Counters(hex)[target];
    bool disrupt;
    int loss, fatigue;
    CalcBomb(out loss, out disrupt, out fatigue, hex, f_counter, t_counter);
    CalcOnMap(t_counter, ref loss, disrupt, fatigue, total_loss);
    ResolveFire(loss, disrupt, fatigue, target, hex);
  }


  /// <summary>
  /// Scans every hex for an enemy SAM site within range of hex whose hex is not held by the moving
  /// side. If the map has no enemy site at all, the result is true.
  /// </summary>
  private bool InSAMRange(HexCoor hex, SideValue other) {
    bool no_site = false;
    HexCoor next = new HexCoor(-1, -1);
    for (int x = 0; x < Width; x++)
      for (int y = 0; y < Height; y++) {
        next.Set(x, y);
        SAMSite tsite = Site(next);
        if (tsite.Side == other) {
          no_site = true;
	      if (TopSide(next) != Misc.OtherSide(other) && 
                               HexCoor.Range(next, hex) <= tsite.Range)
            return true;
        }
      }

    return !no_site;
  }

  /// <summary>
  /// Recursively moves hex to a random adjacent hex with a 0.5 chance per step, for at most
  /// distance steps. A failed roll stops all further movement.
  /// </summary>
  protected void ScatterCarpet(ref HexCoor hex, int distance) {
	double odds = 0.5;
    if (distance <= 0 || Misc.random() >= odds)
      return;
    _pick.Reset(1);
	HexCoor near = new HexCoor(-1, -1);
    for (DirectionValue i = DirectionValue.UpDir; 
                        i != DirectionValue.NoDir; 
                        i = Direction.Next(i))
      if (IsHex(i, hex, ref _thex)) 
        if (_pick.Select())
          near.Set(_thex);
	if (near.IsValid())
      hex.Set(near);
	ScatterCarpet(ref hex, distance - 1);
  }

  /// <summary>
  /// Storms ground all aircraft. By day, units without XRubbleHex may fly, and every unit may in
  /// the modern era. At night only units with XRubbleHex fly.
  /// </summary>
  private bool CanFly(UnitItem unit) {
    if (IsStorm)
      return false;
    if (IsDaytime()) {
        return !unit.HasFlag(XRubbleHex) || Misc.IsModern();
	} else 
      return unit.HasFlag(XRubbleHex);
  }

  /// <summary>
  /// With single set, only an available aircraft carrying flag 32u counts.
  /// </summary>
  protected bool CanAirMissionI(bool single = false) {
    if ((VisibilityI() == 1 && !Misc.IsModern()) || IsStorm) {
      Desc = MsgAirVisibility;
      return false;
    }
    if (HasOption(1) && Now.CurrentPhase() != PhaseValue.XOffFirePhase) {
      Desc = MsgAirStrikePhase;
      return false;
    }
    SideValue my_side = Now.CurrentSide();
	foreach (Counter titem in AirSupport) {
      UnitItem tunit = titem.Unit;
      if (titem.Side() == my_side && CanAirMission(titem))
        if (!single || tunit.HasFlag(32u))
          return true;
	}
    Desc = MsgNoAvailableAir;
    return false;	
  }

  /// <summary>
  /// Number of scatter steps: 2 before the modern era, 1 after.
  /// </summary>
  protected int CarpetScatter() {
    if (!Misc.IsModern())
      return 2;
	return 1;	
  }

  /// <summary>
  /// Recon aircraft pass without checks. An allowed heavy-bomber strike, or any allowed strike in
  /// older periods, may move the target hex through ScatterCarpet, so callers must use the updated
  /// hex.
  /// </summary>
  protected bool CheckAirStrikeI(Counter counter, ref HexCoor hex) {
    UnitItem unit = counter.Unit;
    if (unit.Type == TypeValue.XReconAirType)
      return true;
    bool heavy = unit.Type == TypeValue.XHvyBomberType;
    bool ok = CanAirStrike(counter, hex);
    if (ok) {
      if (heavy || Misc.IsOlder())
        ScatterCarpet(ref hex, CarpetScatter());
    }
    return ok;
  }

}
