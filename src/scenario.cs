/*
 * Runs the per-phase maintenance of a hex-map scenario and steps through unit stacks in phase
 * order, on top of the Ammo base type. New, Read and NewPhase reset the stack cursor. New and
 * NewPhase then build one report string by joining the results of map-wide sweeps; each sweep
 * reads and changes hex flags, counter flags, strength and fatigue for the side given by
 * Now.CurrentSide(). NextStack walks the map column by column with _next_stack as the cursor and
 * _last_unit recording units already offered in the current stack. Several sweeps share _builder
 * as scratch: each clears it first and returns its text before another one starts.
 */
using System.Collections.Generic;

public class Scenario : Ammo
{
  //
  // Private
  //

  private const string MsgClearing = "Unit clearing mines, obstacles,\n" +
    "    or rubble";
  private const string MsgLaying = "Unit laying mine field";
  private const string MsgImproved = " improved position(s)\n";
  private const string MsgBridge = "Bridge operations completed";
  private const string MsgDawn = "Dawn";
  private const string MsgDusk = "Dusk";
  private const string MsgDay = "Day";
  private const string MsgNight = "Night";
  private const string MsgSTORM = "STORM Conditions\n";
  private const string MsgNightTurn = "*** Night Turn ***\n";
  private const string MsgDawnTurn = "*** Dawn Turn ***\n";
  private const string MsgDuskTurn = "*** Dusk Turn ***\n";
  private const string MsgUnitRested = " unit recovered fatigue\n";
  private const string MsgUnitsRested = " units recovered fatigue\n";
  private const string MsgUnitFatigued = " unit gained fatigue\n";
  private const string MsgUnitsFatigued = " units gained fatigue\n";
  private const string MsgUnitRecovered = " unit recovered losses\n";
  private const string MsgUnitsRecovered = " units recovered losses\n";
  private const string MsgSingleAir = "*** Single Use air units are available ***\n";
  private const string MsgAvailableAir = "*** Air units are available ***\n";
  private const string MsgRestored = "Restore ";
  private const string MsgAirUnitRecovered = " air unit recovered losses\n";
  private const string MsgAirUnitsRecovered = " air units recovered losses\n";
  private const string MsgCanOrgAssign = "*** Corps Attachments are possible ***\n";
  private const string MsgPersistLimit = "Persistent chem ammo available: ";
  private const string MsgNonPersistLimit = "Non-Persistent chem ammo available: ";
  private const string MsgNuclearLimit = "Nuclear ammunition available: ";
  private const string MsgMineLimit = "Artillery mine ammunition available: ";
  private const string MsgUnitTravel = " unit regained transportation\n";
  private const string MsgUnitsTravel = " units regained transportation\n";
  private const string MsgUnitDetected = "Deception Unit detected";
  private const string MsgUnitRecalled = "Deception Unit recalled";
  private const string MsgCanDeception = "*** Deception Units can be redeployed ***\n";
  private const string MsgDeceptionRange = "Distance exceeds valid range for deploying Deception Units";
  private const string MsgDeceptionMove = "Deception Units cannot move and deploy in same turn";
  private const string MsgDeceptionFixed = "Fixed Deception Units cannot deploy";
  private const string MsgDeceptionNow = "Deception Units can only be redeployed on midnight turn";
  private const string MsgDeceptionUnit = "Unit is not a Deception Unit";
  private const string MsgSigint = "SIGINT detects enemy HQ";
  private const string MsgJamming = "Enemy jamming affects HQ";
  private const string MsgUnreleaseList = "The following units are Fixed and not Released:";
  private const string MsgUncommandedList = "The following units have no HQ on map:";
  private const string MsgOthers = "\nand others...";
  /// <summary>
  /// Serves two purposes: a strength threshold below which engineer work chances are scaled down by
  /// strength/100, and a plain divisor of 100 in MaxAirAvail, ObjectivePoints and RepairAir.
  /// </summary>
  private const int MinEngineers = 100;

  /// <summary>
  /// Holds the message for the last CanDeploy rejection; DeceptionDeploy returns it when a deploy
  /// fails.
  /// </summary>
  private string _desc;

  /// <summary>
  /// Moves the cursor down one hex in the column, then wraps to the top of the next column. With
  /// Height 10, (3,9) becomes (4,0); leaving the last column gives (-1,-1), which ends the while
  /// loop in NextStack. Clearing _last_unit lets every unit in the new stack be offered again.
  /// </summary>
  private void AdvanceStack()
  {
    int x = _next_stack.X;
    int y = _next_stack.Y + 1;
    if (y >= Height)
    {
      y = 0;
      ++x;
      if (x >= Width)
        _next_stack.Set(-1, -1); // termination
      else
        _next_stack.Set(x, y);
    }
    else
      _next_stack.Set(x, y);
    _last_unit.Clear(); // no previous unit
  }

  /// <summary>
  /// Returns the first unit in the cursor stack that is not yet in _last_unit, has Movement 0 and
  /// passes CanMoveMode. Every unit it examines is recorded, rejected ones included, so a repeat
  /// call on the same stack picks up after the unit it last returned. p counts every counter, so
  /// position[0] is the absolute index in the stack; number becomes 1 only when the caller passes
  /// an array.
  /// </summary>
  private bool HasValidMover(int[] position, out int number)
  {
    number = 0;
    int p = 0;
    foreach (Counter counter in Counters(_next_stack))
    {
      var unit_no = counter.Unit;
      if (_last_unit.IndexOf(unit_no) == -1 && counter.Movement == 0 && CanMoveMode(counter))
      {
        _last_unit.Add(unit_no); // current unit in _last_unit
        if (position != null)
        { // caller wants more
          position[0] = p;
          number = 1;
        }
        return true;
      }
      _last_unit.Add(unit_no); // current unit in _last_unit
      ++p;
    }
    return false;
  }

  /// <summary>
  /// Uses the same scan-and-record pattern as HasValidMover, except that a unit qualifies when
  /// HasValidTarget finds something it can fire at.
  /// </summary>
  private bool HasValidFirer(int[] position, out int number)
  {
    number = 0;
    int p = 0;
    foreach (Counter counter in Counters(_next_stack))
    {
      var unit_no = counter.Unit;
      if (_last_unit.IndexOf(unit_no) == -1 && HasValidTarget(counter))
      {
        _last_unit.Add(unit_no); // current unit in _last_unit
        if (position != null)
        { // caller wants more
          position[0] = p;
          number = 1;
        }
        return true;
      }
      _last_unit.Add(unit_no); // current unit in _last_unit
      ++p;
    }
    return false;
  }

  /// <summary>
  /// Scans the square box that FireBox derives from the unit's maximum range around the cursor hex.
  /// Only hexes whose top side is the enemy are tested with CanFire in normal mode, and the first
  /// hit returns true.
  /// </summary>
  private bool HasValidTarget(Counter counter)
  {
    var other_side = Misc.OtherSide(Now.CurrentSide());
    int xlow, xhigh, ylow, yhigh;
    FireBox(counter, _next_stack, out xlow, out xhigh, out ylow, out yhigh);
    var hex = new HexCoor(-1, -1);
    for (int x = xlow; x <= xhigh; ++x)
    {
      for (int y = ylow; y <= yhigh; ++y)
      {
        hex.Set(x, y);
        if (TopSide(hex) != other_side)
          continue;
        if (CanFire(counter, _next_stack, hex, AltFireValue.XNormalFire, false))
          return true;
      }
    }
    return false;
  }

  /// <summary>
  /// Tries each direction from UpDir until Direction.Next yields NoDir. Units are scanned only when
  /// the neighbouring hex exists and CanDefend accepts it. _last_unit is not cleared between
  /// directions, so a unit examined under one direction is skipped under the later ones.
  /// AssaultReset runs after each direction's scan and also before a successful return.
  /// </summary>
  private bool HasValidAssaulter(int[] position, out int number)
  {
    number = 0;
    for (var dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; dir = Direction.Next(dir))
    {
      if (IsHex(dir, _next_stack, ref _thex) && CanDefend(_thex))
      {
        int p = 0;
        foreach (Counter counter in Counters(_next_stack))
        {
          var unit_no = counter.Unit;
          if (_last_unit.IndexOf(unit_no) == -1 && CanAttack(_next_stack, counter))
          {
            AssaultReset();
            _last_unit.Add(unit_no); // current unit in _last_unit
            if (position != null)
            { // caller wants more
              position[0] = p;
              number = 1;
            }
            return true;
          }
          _last_unit.Add(unit_no); // current unit in _last_unit
          ++p;
        }
      }
      AssaultReset();
    }
    return false;
  }

  /// <summary>
  /// The box is built by MakeBox around the given hex, with the unit's MaxRange as its radius.
  /// </summary>
  private void FireBox(Counter counter, HexCoor hex, out int xlow, out int xhigh,
    out int ylow, out int yhigh)
  {
    var unit_no = counter.Unit;
    MakeBox(hex, unit_no.MaxRange(), out xlow, out xhigh, out ylow, out yhigh);
  }

  /// <summary>
  /// Frozen ground stops all digging on every hex, for both sides, and produces no report.
  /// Otherwise each hex topped by the current side may gain one level of improvement. The text is a
  /// count line followed by one line per improved hex, for example "2 improved position(s)" plus
  /// two unit lines.
  /// </summary>
  private string CheckDigging()
  {
    if (Condition == ConditionValue.XFrozenCond)
    {
      StopDigging();
      return "";
    }
    int digging_count = 0;
    _builder.Clear();
    string message = "";
    var hex = new HexCoor(-1, -1);
    for (int x = 0; x < Width; ++x)
    {
      for (int y = 0; y < Height; ++y)
      {
        hex.Set(x, y);
        if (TopSide(hex) != Now.CurrentSide())
          continue;
        string msg = CheckDigging(hex);
        if (msg != "")
        {
          ++digging_count;
          message += msg;
        }
      }
    }
    // The count line is written only when some hex improved, so the result is empty on a quiet
    // turn.
    if (digging_count != 0)
    {
      _builder.Append(digging_count);
      _builder.Append(MsgImproved);
      _builder.Append(message);
    }
    return _builder.ToString();
  }

  /// <summary>
  /// The XBridgeDamageHex flag on a counter is what CheckDigging(counter, hex) tests before
  /// digging, so removing it from every counter halts digging map-wide.
  /// </summary>
  private void StopDigging()
  {
    var hex = new HexCoor(-1, -1);
    for (int x = 0; x < Width; ++x)
    {
      for (int y = 0; y < Height; ++y)
      {
        hex.Set(x, y);
        foreach (Counter counter in Counters(hex))
        {
          if (counter.HasFlag(XBridgeDamageHex)) // no need for IsBuilding()
            counter.DelFlag(XBridgeDamageHex); // stop digging
        }
      }
    }
  }

  /// <summary>
  /// The first counter whose roll succeeds raises the hex by one step, and the hex then stops there
  /// for this call. XVacatedHex is only removed, never promoted; the ladder after that runs none,
  /// XImprovedHex, XTrenchHex, XBunkerHex. Each rung needs a separate successful call.
  /// </summary>
  private string CheckDigging(HexCoor hex)
  {
    foreach (Counter counter in Counters(hex))
    {
      if (CheckDigging(counter, hex))
      {
        if (HasHexFlag(hex, XVacatedHex))
          DelHexFlag(hex, XVacatedHex); // start digging
        else if (HasHexFlag(hex, XTrenchHex))
        {
          DelHexFlag(hex, XTrenchHex);
          AddHexFlag(hex, XBunkerHex);
        }
        else if (HasHexFlag(hex, XImprovedHex))
        {
          DelHexFlag(hex, XImprovedHex);
          AddHexFlag(hex, XTrenchHex);
        }
        else
          AddHexFlag(hex, XImprovedHex);
        // Success also clears the digging flag of every counter in the hex, so a new dig has to be
        // ordered before the next step.
        StopDigging(hex); // stop digging
        return "    " + CounterName(counter) + WhereHex(hex) + "\n";
      }
    }
    return "";
  }

  /// <summary>
  /// Only digging counters roll. Where MakeBunkerHex holds, the bunker chance replaces this one.
  /// Worked example: DiggingOK 5 gives 0.05; a hex without XImprovedHex multiplies it by 4 to 0.2;
  /// an engineer that is not bridgelaying multiplies by 3 to 0.6; a battalion multiplies by 3 again
  /// to 1.8. A company of one sub-unit keeps the chance unchanged.
  /// </summary>
  private bool CheckDigging(Counter counter, HexCoor hex)
  {
    var unit_no = counter.Unit;
    if (counter.HasFlag(XBridgeDamageHex))
    { // no need for IsBuilding()
      if (MakeBunkerHex(hex))
        return CheckBunker(counter, hex);
      double dig_ok = _pdata.DiggingOK() / 100.0;
      if (!HasHexFlag(hex, XImprovedHex))
        dig_ok *= 4.0;
      if (unit_no.Type == TypeValue.XEngineerType && !unit_no.IsBridgelaying())
        dig_ok *= 3.0;
      int strength = counter.SubUnits.Count;
      switch (unit_no.Category)
      {
        case CategoryValue.XBattalionValue:
          dig_ok *= 3.0;
          break;
        case CategoryValue.XCompanyValue:
          if (strength >= 3)
            dig_ok *= 3.0;
          else if (strength == 2)
            dig_ok *= 2.0;
          break;
      }
      return Misc.random() < dig_ok;
    }
    return false;
  }

  /// <summary>
  /// Applies only the category multipliers to BunkerOK/100. With BunkerOK 10, a company with 2
  /// sub-units gets 0.2 and a battalion gets 0.3.
  /// </summary>
  private bool CheckBunker(Counter counter, HexCoor hex)
  {
    var unit_no = counter.Unit;
    double dig_ok = _pdata.BunkerOK() / 100.0;
    int strength = counter.SubUnits.Count;
    switch (unit_no.Category)
    {
      case CategoryValue.XBattalionValue:
        dig_ok *= 3.0;
        break;
      case CategoryValue.XCompanyValue:
        if (strength >= 3)
          dig_ok *= 3.0;
        else if (strength == 2)
          dig_ok *= 2.0;
        break;
    }
    return Misc.random() < dig_ok;
  }

  /// <summary>
  /// Unlike StopDigging(), this clears the digging flag only on the counters of one hex.
  /// </summary>
  private void StopDigging(HexCoor hex)
  {
    foreach (Counter counter in Counters(hex))
      counter.DelFlag(XBridgeDamageHex);
  }

  /// <summary>
  /// On frozen ground nothing is laid. In each hex topped by the current side, a successful layer
  /// adds XMine1Hex, removes XPenetratedHex and ends the mine operations of every counter there,
  /// with one report line per hex.
  /// </summary>
  private string MineLaying()
  {
    if (Condition == ConditionValue.XFrozenCond)
      return "";
    string message = "";
    var side = Now.CurrentSide();
    var hex = new HexCoor(-1, -1);
    for (int x = 0; x < Width; ++x)
    {
      for (int y = 0; y < Height; ++y)
      {
        hex.Set(x, y);
        if (TopSide(hex) != side || !MineLaying(hex))
          continue;
        AddHexFlag(hex, XMine1Hex); // laying mines
        DelHexFlag(hex, XPenetratedHex);
        StopMineOperations(hex);
        message += MsgLaying + WhereHex(hex);
        message += "\n";
      }
    }
    return message;
  }

  /// <summary>
  /// The chance is computed for every counter, but thanks to the &amp;&amp; short-circuit only
  /// counters for which IsLayingMines is true draw a random number. Example: MineOK 20 gives 0.2,
  /// and a strength of 50 scales it to 0.2*50/100 = 0.1. Strength of 100 or more keeps the full
  /// 0.2.
  /// </summary>
  private bool MineLaying(HexCoor hex)
  {
    foreach (Counter counter in Counters(hex))
    {
      int strength = counter.Strength;
      double mine_ok = _pdata.MineOK() / 100.0;
      if (strength < MinEngineers)
        mine_ok = mine_ok * strength / 100.0;
      if (IsLayingMines(counter) && Misc.random() < mine_ok)
        return true;
    }
    return false;
  }

  /// <summary>
  /// Acts on hexes topped by the current side. DidMineClearing, which changes flags, runs only when
  /// CanMineClearing is true, because of the short-circuit. Each successful step charges
  /// CostDemolitionHex and reports one line, even if more steps remain.
  /// </summary>
  private string MineClearing()
  {
    string message = "";
    var side = Now.CurrentSide();
    var hex = new HexCoor(-1, -1);
    for (int x = 0; x < Width; ++x)
    {
      for (int y = 0; y < Height; ++y)
      {
        hex.Set(x, y);
        if (TopSide(hex) == side && CanMineClearing(hex) && DidMineClearing(hex))
        {
          CostDemolitionHex(hex);
          if (!HasHexFlag(hex, XMineFlags) || // stop clearing - no longer possible
            HasHexFlag(hex, XClearedHex)) // stop clearing - success
            StopMineOperations(hex);
          message += MsgClearing + WhereHex(hex);
          message += "\n";
        }
      }
    }
    return message;
  }

  /// <summary>
  /// Applies CostDemolitionUnit to counters that carry XRadiationHex and whose unit carries
  /// XPenetratedHex. The index advances only on a true result, so a false result makes the loop
  /// examine the same index again against the current list count.
  /// </summary>
  private void CostDemolitionHex(HexCoor hex)
  {
    int i = 0;
    while (i < Counters(hex).Count)
    {
      var counter = Counters(hex)[i];
      var unit_no = counter.Unit;
      if (counter.HasFlag(XRadiationHex) && unit_no.HasFlag(XPenetratedHex))
      {
        if (CostDemolitionUnit(i, hex))
          ++i;
      }
      else
        ++i;
    }
  }

  /// <summary>
  /// Mine flags take precedence: a hex with both mines and rubble is judged by IsMineClearing
  /// alone.
  /// </summary>
  private bool CanMineClearing(HexCoor hex)
  {
    if (HasHexFlag(hex, XMineFlags))
      return IsMineClearing(hex);
    if (HasHexFlag(hex, XRubbleHex))
      return IsRubbleClearing(hex);
    return false;
  }

  /// <summary>
  /// Removes one layer per call, from the highest mine level down: XMine3Hex to XMine2Hex,
  /// XMine2Hex to XMine1Hex, then the flag sets given by the numeric masks, and rubble last. A hex
  /// matching none of these still returns true.
  /// </summary>
  private bool DidMineClearing(HexCoor hex)
  {
    if (HasHexFlag(hex, XMine3Hex)) // mine reduction
    {
      DelHexFlag(hex, XMine3Hex);
      AddHexFlag(hex, XMine2Hex);
    }
    else if (HasHexFlag(hex, XMine2Hex)) // obstacle reduction
    {
      DelHexFlag(hex, XMine2Hex);
      AddHexFlag(hex, XMine1Hex);
    }
    else if (HasHexFlag(hex, XMine1Hex))
      DelHexFlag(hex, 2064u);
    else if (HasHexFlag(hex, XObstacleHex))
      DelHexFlag(hex, 2176u);
    else if (HasHexFlag(hex, XRubbleHex)) // rubble as last
    {
      // Rubble has half the digging chance: DiggingOK 20 gives 0.5*20/100 = 0.1. A failed roll
      // returns false, so MineClearing charges no cost and writes no report for that hex.
      double prob = 0.5 * _pdata.DiggingOK() / 100.0;
      if (Misc.random() < prob)
        AddHexFlag(hex, XClearedHex);
      else
        return false;
    }
    return true;
  }

  /// <summary>
  /// Clears the counter flags XRadiationHex and XPlottedAxisHex on every counter in the hex. These
  /// are the same counter flags CostDemolitionHex tests.
  /// </summary>
  private void StopMineOperations(HexCoor hex)
  {
    foreach (Counter counter in Counters(hex))
    {
      counter.DelFlag(XRadiationHex);
      counter.DelFlag(XPlottedAxisHex);
    }
  }

  /// <summary>
  /// Reports one line for each hex topped by the current side where at least one building counter
  /// completed work this call.
  /// </summary>
  private string BridgeMaking()
  {
    string message = "";
    var side = Now.CurrentSide();
    var hex = new HexCoor(-1, -1);
    for (int x = 0; x < Width; ++x)
    {
      for (int y = 0; y < Height; ++y)
      {
        hex.Set(x, y);
        if (TopSide(hex) != side || !BridgeMaking(hex))
          continue;
        message += MsgBridge + WhereHex(hex);
        message += "\n";
      }
    }
    return message;
  }

  /// <summary>
  /// There is no early exit, so every building counter without the 2097154u flags rolls, and
  /// several can complete in the same hex.
  /// </summary>
  private bool BridgeMaking(HexCoor hex)
  {
    bool completed = false;
    foreach (Counter counter in Counters(hex))
    {
      if (counter.IsBuilding() && !counter.HasFlag(2097154u)
        && BridgeMaking(counter, hex))
        completed = true;
    }
    return completed;
  }

  /// <summary>
  /// When the facing hex is water and the hex has no big bridge, the work is a pontoon and first
  /// waits out the PontoonWait count for this side. A count of 2 makes two calls return false,
  /// setting it to 1 and then 0, and the third call rolls. The chance then starts at
  /// Bridge(side)/100 and is scaled down by weak strength, by small companies and by quality.
  /// </summary>
  private bool BridgeMaking(Counter counter, HexCoor hex)
  {
    var unit_no = counter.Unit;
    var side = counter.Side();
    var facing = counter.Facing;
    bool pontoon_bridge = false;
    if (!HasBigBridge(hex) && IsHex(facing, hex, ref _thex) &&
        Ground(_thex) == Terrain.XWaterHex)
    { // pontoon bridge
      int count; // including current turn
      count = PontoonWait(_thex, side);
      if (count > 0) // must wait in this turn
      {
        SetPontoonWait(_thex, side, count - 1);
        return false;
      }
      pontoon_bridge = true;
    }
    // Example: Bridge 30 gives 0.3. Strength 60 with StrengthOf() equal to 0 gives 0.18; a company
    // with 1 sub-unit multiplies by 2/3 to 0.12; quality 2 halves that to 0.06.
    double prob = _pdata.Bridge(side) / 100.0;
    int strength = counter.Strength;
    if (strength < MinEngineers && unit_no.StrengthOf() == 0)
      prob = prob * strength / 100.0;
    int substrength = counter.SubUnits.Count;
    if (unit_no.Category == CategoryValue.XCompanyValue && substrength < 2)
      prob *= (substrength + 1.0) / 3.0; // 1/3, 2/3
    // Quality 4 and any value not listed leave the chance unchanged.
    switch (unit_no.Quality)
    {
      case 6:
        prob *= 1.2;
        break;
      case 5:
        prob *= 1.1;
        break;
      case 3:
        prob *= 0.75;
        break;
      case 2:
        prob *= 0.50;
        break;
      case 1:
        prob *= 0.25;
        break;
    }
    // On completion the unit's XClearedHex flag is removed. A big bridge toggles XWiredBridgeHex
    // on the hex. Otherwise the counter's XPersistentHex flag is cleared if set, or set when the
    // facing hex exists and has no engineer bridge. A pontoon also clears XBridgeDamageHex on the
    // facing hex, which is still in _thex from the IsHex calls above.
    if (Misc.random() < prob)
    { // completed
      counter.DelFlag(XClearedHex);
      if (HasBigBridge(hex))
      {
        if (HasHexFlag(hex, XWiredBridgeHex))
          DelHexFlag(hex, XWiredBridgeHex);
        else
          AddHexFlag(hex, XWiredBridgeHex);
      }
      else if (counter.HasFlag(XPersistentHex))
        counter.DelFlag(XPersistentHex);
      else if (IsHex(facing, hex, ref _thex) && !HasEngBridge(hex, _thex, SideValue.XNoSide))
      {
        counter.AddFlag(XPersistentHex);
      }
      if (pontoon_bridge && _thex.IsValid())
        DelHexFlag(_thex, XBridgeDamageHex);
      return true;
    }
    return false;
  }

  /// <summary>
  /// Processes every counter in hexes topped by the current side, except hexes carrying any of the
  /// 50462832u hex flags. Each counter first rests or tires, then may recover strength, and finally
  /// loses the 48u flags. The output is a line each for the rest, fatigue and recovery counts,
  /// singular or plural, followed by one line per recovered unit.
  /// </summary>
  private string RestUnits()
  {
    _builder.Clear();
    string message = "";
    int rest_count = 0; // resting count
    int tired_count = 0;
    int recover_count = 0;
    var hex = new HexCoor(-1, -1);
    for (int x = 0; x < Width; ++x)
    {
      for (int y = 0; y < Height; ++y)
      {
        hex.Set(x, y);
        if (TopSide(hex) != Now.CurrentSide())
          continue;
        if (HasHexFlag(hex, 50462832u))
          continue;
        foreach (Counter counter in Counters(hex))
        {
          var unit_no = counter.Unit;
          RestCounter(counter, ref rest_count, ref tired_count);
          if (RecoverCounter(counter, hex, ref recover_count))
            message += "    " + CounterName(counter) + WhereHex(hex) + "\n";
          counter.DelFlag(48u);
        }
      }
    }
    if (rest_count == 1)
    {
      _builder.Append(rest_count);
      _builder.Append(MsgUnitRested);
    }
    else if (rest_count != 0)
    {
      _builder.Append(rest_count);
      _builder.Append(MsgUnitsRested);
    }
    if (tired_count == 1)
    {
      _builder.Append(tired_count);
      _builder.Append(MsgUnitFatigued);
    }
    else if (tired_count != 0)
    {
      _builder.Append(tired_count);
      _builder.Append(MsgUnitsFatigued);
    }
    if (recover_count == 1)
    {
      _builder.Append(recover_count);
      _builder.Append(MsgUnitRecovered);
    }
    else if (recover_count != 0)
    {
      _builder.Append(recover_count);
      _builder.Append(MsgUnitsRecovered);
    }
    _builder.Append(message);
    return _builder.ToString();
  }

  /// <summary>
  /// Returns whether fatigue changed and counts the counter in f_count or t_count. A counter that
  /// can rest and has fatigue loses RecoverFatigue points, floored at 0. Otherwise it may gain
  /// fatigue: with Rest 4 and a draw of 0.3, it gains (int)(2*0.3*5) = 3, capped at 300.
  /// </summary>
  private bool RestCounter(Counter counter, ref int f_count, ref int t_count)
  {
    int fatigue = counter.Fatigue;
    // A counter with any of these flags cannot rest, and it is the only kind that can gain night
    // fatigue below.
    bool in_night = counter.HasFlag(42016816u);
    bool can_rest = !in_night;
    if (Misc.IsOlder() && IsMounted(counter))
      can_rest = false; // mounted units cannot rest
    if (fatigue != 0 && can_rest)
    { // rest
      int rec_f = RecoverFatigue(counter);
      fatigue -= rec_f;
      if (fatigue < 0)
        fatigue = 0;
      counter.Fatigue = fatigue;
      if (rec_f != 0)
        ++f_count;
      return rec_f != 0;
    }
    if (in_night && WasNight() && HasOption(XOptNightFatigue))
    { // gain fatigue
      int parm = _pdata.Rest();
      int tired = (int)(2.0 * Misc.random() * (parm + 1));
      fatigue += tired;
      if (fatigue > 300)
        fatigue = 300;
      counter.Fatigue = fatigue;
      if (tired != 0)
        ++t_count;
      return tired != 0;
    }
    return false;
  }

  /// <summary>
  /// Only counters below full strength, without the 44113968u flags and not of supply type recover.
  /// RecoverStrength is always added; ReplaceStrength, fed by the hex's local supply, is added only
  /// without the 514u flags. Example: full 100, strength 70, recovery 40 gives 110, clamped to 100.
  /// </summary>
  private bool RecoverCounter(Counter counter, HexCoor hex, ref int count)
  {
    var unit_no = counter.Unit;
    int strength = counter.Strength;
    if (strength < counter.FullStrength() && !counter.HasFlag(44113968u)
      && unit_no.Type != TypeValue.XSupplyType)
    { // recover
      int rec_s = RecoverStrength(counter);
      if (!counter.HasFlag(514u))
        rec_s += ReplaceStrength(counter, LocalSupply(hex));
      if (rec_s != 0)
      {
        strength += rec_s;
        if (strength > counter.FullStrength())
          strength = counter.FullStrength();
        counter.Strength = strength;
        ++count;
        return true;
      }
    }
    return false;
  }

  /// <summary>
  /// The order matters: ExcludeAir counts units that can fly a mission, and that count is
  /// meaningful only after IncludeAir has cleared this turn's flags.
  /// </summary>
  private void RestoreAir()
  {
    IncludeAir();
    ExcludeAir(); // after IncludeAir
  }

  /// <summary>
  /// For each air counter of the current side, a set 32u flag is only cleared, and nothing else
  /// happens on that pass. Otherwise the counter rests, and then exactly one status step runs:
  /// XFortHex is swapped for 2u after a rally, 2u is cleared after a rally, or XPenetratedHex may
  /// clear. Going from XFortHex back to no flag therefore takes two successful rallies on two
  /// passes.
  /// </summary>
  private void IncludeAir()
  {
    var side = Now.CurrentSide();
    foreach (Counter counter in AirSupport)
    {
      var unit_no = counter.Unit;
      if (counter.Side() != side)
        continue;
      if (counter.HasFlag(32u))
        counter.DelFlag(32u);
      else
      {
        int fatigue = counter.Fatigue;
        if (fatigue != 0)
        { // rest
          int parm = _pdata.Rest();
          // Rest doubles outside daytime: Rest 3 becomes 6, giving a recovery of (int)(2*r*7),
          // which is below 14.
          if (!IsDaytime())
            parm *= 2;
          int rec_f = (int)(2.0 * Misc.random() * (parm + 1));
          fatigue -= rec_f;
          if (fatigue < 0)
            fatigue = 0;
          counter.Fatigue = fatigue;
        }
        if (counter.HasFlag(XFortHex))
        { // return to duty
          if (RallyPass(counter, new HexCoor(-1, -1)))
          {
            counter.DelFlag(XFortHex);
            counter.AddFlag(2u);
          }
        }
        else if (counter.HasFlag(2u))
        { // rally
          if (RallyPass(counter, new HexCoor(-1, -1)))
            counter.DelFlag(2u);
        }
        else if (counter.HasFlag(XPenetratedHex))
        {
          // The XPenetratedHex flag clears with a chance of AirAvailable(side) percent. The 64u
          // counter flag is then added whenever the unit has 32u, whether or not the roll
          // succeeded.
          if (Misc.random() * 100.0 < _pdata.AirAvailable(side))
            counter.DelFlag(XPenetratedHex);
          if (unit_no.HasFlag(32u))
            counter.AddFlag(64u);
        }
      }
    }
  }

  /// <summary>
  /// Integer arithmetic, with MinEngineers as the divisor of 100: 7 existing units with
  /// AirLimitation 50 give 350/100 = 3.
  /// </summary>
  private int MaxAirAvail()
  {
    int visibility = VisibilityI();
    return NumberAirExist() * _pdata.AirLimitation(visibility) / MinEngineers;
  }

  /// <summary>
  /// Counts the current side's air counters that lack the 64u flag and have nonzero strength.
  /// </summary>
  private int NumberAirExist()
  {
    int count = 0;
    var side = Now.CurrentSide();
    foreach (Counter counter in AirSupport)
    {
      var unit_no = counter.Unit;
      if (counter.Side() != side)
        continue;
      if (counter.HasFlag(64u))
        continue;
      if (counter.Strength == 0)
        continue;
      ++count; // available
    }
    return count;
  }

  /// <summary>
  /// Unlike NumberAirExist, this defers entirely to CanAirMission.
  /// </summary>
  private int NumberAirAvail()
  {
    int count = 0;
    var side = Now.CurrentSide();
    foreach (Counter counter in AirSupport)
    {
      var unit_no = counter.Unit;
      if (counter.Side() != side) // not my side
        continue;
      if (CanAirMission(counter))
        ++count; // available
    }
    return count;
  }

  /// <summary>
  /// Runs only with the air-visibility option. It first removes every 128u mark, then marks units
  /// until the available count falls to the visibility cap.
  /// </summary>
  private void ExcludeAir()
  {
    if (HasOption(XOptAirVisibility))
    {
      IncreaseAir(); // adjust visibility to maximum
      var max_air_avail = MaxAirAvail();
      // The loop ends only when each ReduceAir mark takes a unit out of what CanAirMission
      // accepts. If no eligible unit is found, ReduceAir marks nothing.
      while (NumberAirAvail() > max_air_avail)
        ReduceAir();
    }
  }

  /// <summary>
  /// Covers the air counters of both sides, not only the current side.
  /// </summary>
  private void IncreaseAir()
  {
    foreach (Counter counter in AirSupport)
      counter.DelFlag(128u);
  }

  /// <summary>
  /// _pick is reset for one pick and asked once per eligible current-side counter; the last index
  /// it accepts gets the 128u flag.
  /// </summary>
  private void ReduceAir()
  {
    _pick.Reset(1);
    var side = Now.CurrentSide();
    int selected_idx = -1;
    for (int idx=0; idx < AirSupport.Count; ++idx)
    {
      var counter = AirSupport[idx];
      var unit_no = counter.Unit;
      if (counter.Side() != side)
        continue;
      if (!CanAirMission(counter))
        continue;
      if (_pick.Select())
        selected_idx = idx;
    }
    if (selected_idx != -1) // reservoir sampling
    {
      var counter = AirSupport[selected_idx];
      counter.AddFlag(128u);
    }
  }

  /// <summary>
  /// Walks the Dead list and gives each current-side HQ a return attempt when Misc.DieRoll(12) is
  /// not above its Quality. A returned counter is removed at the same index, so death_idx advances
  /// only when a counter stays.
  /// </summary>
  private string ReturnHQ()
  {
    var side = Now.CurrentSide();
    int death_idx = 0;
    string message = "";
    while (death_idx < Dead.Count)
    {
      var counter = Dead[death_idx];
      var unit_no = counter.Unit;
      if (unit_no.IsHQ() && counter.Side() == side && Misc.DieRoll(12) <= unit_no.Quality)
      { // return to duty HQ
        string mesg = ReturnHQ(counter);
        if (mesg != "")
        { // return to duty HQ
          Dead.RemoveAt(death_idx);
          message += mesg;
        }
        else
          ++death_idx;
      }
      else
        ++death_idx;
    }
    return message;
  }

  /// <summary>
  /// Candidate hexes hold the HQ's organisation and have a nonzero move cost for its class, or for
  /// foot class when the unit is null. The last hex _pick accepts becomes the return hex. With no
  /// candidate, "" is returned and the counter stays dead.
  /// </summary>
  private string ReturnHQ(Counter counter)
  { // use reservoir sampling
    _pick.Reset(1);
    var return_hex = new HexCoor(-1, -1); // return location
    var org = counter.Org();
    var unit_no = counter.Unit;
    var car = unit_no==null? ClassValue.XFootClass: unit_no.Class;
    var hex = new HexCoor(-1, -1);
    for (int x = 0; x < Width; ++x)
    {
      for (int y = 0; y < Height; ++y)
      {
        hex.Set(x, y);
        var terrain = Ground(hex);
        if (HasOrg(hex, org) && _pdata.MoveCost(terrain, car) != 0 && _pick.Select())
          return_hex.Set(hex);
      }
    }
    if (return_hex.IsValid())
    { // restore as HQ in sampling hex
      counter.AddFlag(2u);
      counter.DelFlag(6816128u);
      if (LocalSupply(return_hex) != 0)
        counter.DelFlag(XVacatedHex);
      else
        counter.AddFlag(XVacatedHex);
      int maxstrength = counter.FullStrength();
      // Strength starts between 40% and 60% of full: full 50 with a draw of 0.5 gives (int)(20 +
      // 5) = 25.
      int strength = (int)(0.4 * maxstrength + Misc.random() * 0.2 * maxstrength);
      counter.Strength = strength;
      counter.Movement = 0;
      string mesg = MsgRestored + CounterName(counter) + WhereHex(return_hex) + "\n";
      // The counter goes to the top of the stack, index 0, with Movement reset to 0.
      Counters(return_hex).Insert(0, counter); // return to map
      return mesg;
    }
    return "";
  }

  /// <summary>
  /// For each current-side air counter below full strength and without XFortHex, adds
  /// RecoverStrength plus ReplaceStrength, with a fixed supply argument of MinEngineers in place of
  /// a hex's local supply. The sum is clamped to full strength.
  /// </summary>
  private string RepairAir()
  {
    int count = 0;
    var side = Now.CurrentSide();
    // Every slot of the air support list is examined.
    for (int idx = 0; idx<AirSupport.Count; ++idx)
    {
      var counter = AirSupport[idx];
      var unit_no = counter.Unit;
      int strength = counter.Strength;
      if (counter.Side() == side && strength < counter.FullStrength()
        && !counter.HasFlag(XFortHex))
      { // recover
        int rec_s = RecoverStrength(counter) +
        ReplaceStrength(counter, MinEngineers);
        if (rec_s != 0)
        {
          strength += rec_s;
          if (strength > counter.FullStrength())
            strength = counter.FullStrength();
          counter.Strength = strength;
          ++count;
        }
      }
    }
    _builder.Clear();
    if (count == 1)
    {
      _builder.Append(count);
      _builder.Append(MsgAirUnitRecovered);
    }
    else if (count != 0)
    {
      _builder.Append(count);
      _builder.Append(MsgAirUnitsRecovered);
    }
    return _builder.ToString();
  }

  /// <summary>
  /// Returns only a count line, singular or plural; RestoreTravel(counter) does the per-counter
  /// work.
  /// </summary>
  private string RestoreTravel()
  {
    _builder.Clear();
    int count = 0;
    var hex = new HexCoor(-1, -1);
    for (int x = 0; x < Width; ++x)
    {
      for (int y = 0; y < Height; ++y)
      {
        hex.Set(x, y);
        if (TopSide(hex) != Now.CurrentSide())
          continue;
        foreach (Counter counter in Counters(hex))
        {
          var unit_no = counter.Unit;
          RestoreTravel(counter, hex, ref count);
        }
      }
    }
    if (count == 1)
    {
      _builder.Append(count);
      _builder.Append(MsgUnitTravel);
    }
    else if (count != 0)
    {
      _builder.Append(count);
      _builder.Append(MsgUnitsTravel);
    }
    return _builder.ToString();
  }

  /// <summary>
  /// A counter with the 2147483648u flag has it cleared when its own hex holds an HQ whose Up
  /// equals HQOrg(counter, true). The first such HQ ends the search.
  /// </summary>
  private bool RestoreTravel(Counter counter, HexCoor hex, ref int t_count)
  {
    if (counter.HasFlag(2147483648u))
    {
      foreach (Counter test_for in Counters(hex))
      {
        var test_unit = test_for.Unit;
        var up = test_unit.Up;
        if (test_unit.IsHQ() && up == HQOrg(counter, true))
        {
          counter.DelFlag(2147483648u);
          ++t_count;
          return true;
        }
      }
    }
    return false;
  }

  /// <summary>
  /// Every hex is checked for enemy detection first, then for recall of the current side's
  /// deception units, and each can add its own line.
  /// </summary>
  private string DeceptionDetect()
  {
    string message = "";
    var hex = new HexCoor(-1, -1);
    for (int x = 0; x < Width; ++x)
    {
      for (int y = 0; y < Height; ++y)
      {
        hex.Set(x, y);
        if (DeceptionDetect(hex))
          message += MsgUnitDetected + WhereHex(hex) + "\n";
        if (DeceptionRecall(hex))
          message += MsgUnitRecalled + WhereHex(hex) + "\n";
      }
    }
    return message;
  }

  /// <summary>
  /// Enemy deception counters in hexes the enemy does not top can be found when current-side forces
  /// are within the enemy's DeceptionRange. Each qualifying counter rolls DeceptionDetect/100, and
  /// the first success is removed from the deception list without being placed on the map.
  /// </summary>
  private bool DeceptionDetect(HexCoor hex)
  {
    var side = Now.CurrentSide();
    var other_side = Misc.OtherSide(side);
    int dist_range = _pdata.DeceptionRange(other_side);
    if (TopSide(hex) != other_side && NearForces(hex, dist_range, side))
    {
      double prob = _pdata.DeceptionDetect(other_side) / 100.0;
      for (int idx = 0; idx < Deception(hex).Count; ++idx)
      {
        var counter = Deception(hex)[idx];
        var unit_no = counter.Unit;
        if (counter.Side() == other_side && Misc.random() < prob)
        {
          Deception(hex).RemoveAt(idx);
          return true; // only one reveal
        }
      }
    }
    return false;
  }

  /// <summary>
  /// In hexes the current side tops, its deception counters move into the ordinary stack; the index
  /// stays put after each removal.
  /// </summary>
  private bool DeceptionRecall(HexCoor hex)
  {
    bool result = false;
    var side = Now.CurrentSide();
    if (TopSide(hex) == side)
    {
      int idx = 0;
      while (idx<Deception(hex).Count)
      {
        var counter = Deception(hex)[idx];
        var unit_no = counter.Unit;
        if (counter.Side() == side)
        {
          Deception(hex).RemoveAt(idx);
          // Each counter is inserted at index 0, so the order is reversed: a deception list [A, B]
          // ends up as [B, A, ...].
          Counters(hex).Insert(0, counter);
          result = true;
        }
        else
          ++idx; // not my side
      }
    }
    return result;
  }

  /// <summary>
  /// Returns "" at once when neither side has an electronic-war value. Otherwise SIGINT is tried on
  /// unspotted enemy-topped hexes and jamming on own-topped hexes.
  /// </summary>
  private string CheckElectronicWar()
  {
    if (_pdata.ElectronicWar(SideValue.XAlliedSide) == 0 &&
      _pdata.ElectronicWar(SideValue.XAxisSide) == 0)
      return "";
    var side = Now.CurrentSide();
    var other_side = Misc.OtherSide(side);
    string message = "";
    var hex = new HexCoor(-1, -1);
    for (int x = 0; x < Width; ++x)
    {
      for (int y = 0; y < Height; ++y)
      {
        hex.Set(x, y);
        if (TopSide(hex) == other_side && IsSpotted(hex) == SpottedValue.SpottedNo &&
          Sigint(hex))
        {
          message += MsgSigint + WhereHex(hex);
          message += "\n";
        }
        if (TopSide(hex) == side && Jamming(hex))
        {
          message += MsgJamming + WhereHex(hex);
          message += "\n";
        }
      }
    }
    return message;
  }

  /// <summary>
  /// Uses the current side's value as a percent chance. An HQ in the hex must also be within twice
  /// its SoftRange of current-side forces. The first success marks the hex as spotted, with unknown
  /// detail, and stops.
  /// </summary>
  private bool Sigint(HexCoor hex)
  {
    var side = Now.CurrentSide();
    int e_parm = _pdata.ElectronicWar(side);
    foreach (Counter counter in Counters(hex))
    {
      var unit_no = counter.Unit;
      // Misc.random() * 100.0 turns the draw into a percentage, so e_parm 30 succeeds on draws
      // below 0.3.
      if (unit_no.IsHQ() && Misc.random() * 100.0 < e_parm && NearForces(hex, 
        2 * unit_no.SoftRange, side))
      {
        SpotSet(hex, side, SpottedValue.SpottedUnknown, true);
        AddHexFlag(hex, XSpottedHex);
        return true;
      }
    }
    return false;
  }

  /// <summary>
  /// Uses the enemy's value against the current side's HQs. Each HQ not yet carrying 128u rolls
  /// separately when enemy forces are within its SoftRange, and every success sets 128u.
  /// </summary>
  private bool Jamming(HexCoor hex)
  {
    var other_side = Misc.OtherSide(Now.CurrentSide());
    int e_parm = _pdata.ElectronicWar(other_side);
    bool result = false;
    foreach (Counter counter in Counters(hex))
    {
      var unit_no = counter.Unit;
      if (unit_no.IsHQ() && !counter.HasFlag(128u) &&
        Misc.random() * 100.0 < e_parm && NearForces(hex, unit_no.SoftRange, other_side))
      {
        counter.AddFlag(128u);
        result = true;
      }
    }
    return result;
  }

  /// <summary>
  /// True when any release entry's organisation is above the unit.
  /// </summary>
  private bool HasRelease(Counter counter)
  {
    var unit_no = counter.Unit;
    foreach (Release release in ReleaseList)
    {
      var org = release.Org;
      if (org.IsAbove(unit_no))
        return true;
    }
    return false;
  }

  /// <summary>
  /// Scans every counter on the map for an HQ whose organisation is above the unit. Each call costs
  /// a full map pass, so Uncommanded performs one pass per counter it checks.
  /// </summary>
  private bool HasHQ(Counter counter)
  {
    var unit_no = counter.Unit;
    var hex = new HexCoor(-1, -1);
    for (int x = 0; x < Width; ++x)
    {
      for (int y = 0; y < Height; ++y)
      {
        hex.Set(x, y);
        foreach (Counter test_for in Counters(hex))
        {
          var test_unit = test_for.Unit;
          var test_org = test_for.Org();
          if (test_unit.IsHQ() && test_org.IsAbove(unit_no))
            return true;
        }
      }
    }
    return false;
  }

  /// <summary>
  /// Acts on congested hexes the congestion side tops. Each call adds 1 to the hex's expiration.
  /// When it equals _pdata.Expiration(), the flag clears and the counter resets: with Expiration 3,
  /// the third call clears it.
  /// </summary>
  private void CheckCongestion()
  {
    var hex = new HexCoor(-1, -1);
    for (int x = 0; x < Width; ++x)
    {
      for (int y = 0; y < Height; ++y)
      {
        hex.Set(x, y);
        if (!HasHexFlag(hex, XCongestionHex))
          continue;
        if (TopSide(hex) != _pdata.CongestionSide())
          continue;
        SetExpiration(hex, Expiration(hex) + 1);
        if (Expiration(hex) == _pdata.Expiration())
        {
          DelHexFlag(hex, XCongestionHex);
          SetExpiration(hex, 0);
        }
      }
    }
  }

  /// <summary>
  /// Reports the positive chemical and nuclear limits of the current side. The per-hex decay pass
  /// runs only after that point, so when no limit is positive, chemical and radiation hex flags are
  /// left unchanged on that call.
  /// </summary>
  private string CheckChem()
  {
    int persist_limit = PersistentLimit(Now.CurrentSide());
    int non_persist_limit = NonPersistLimit(Now.CurrentSide());
    int nuclear_limit = NuclearLimit(Now.CurrentSide());
    if (persist_limit <= 0 && non_persist_limit <= 0 && nuclear_limit <= 0)
      return "";
    _builder.Clear();
    if (persist_limit > 0)
    {
      _builder.Append(MsgPersistLimit);
      _builder.Append(persist_limit);
      _builder.Append('\n');
    }
    if (non_persist_limit > 0)
    {
      _builder.Append(MsgNonPersistLimit);
      _builder.Append(non_persist_limit);
      _builder.Append('\n');
    }
    if (nuclear_limit > 0)
    {
      _builder.Append(MsgNuclearLimit);
      _builder.Append(nuclear_limit);
      _builder.Append('\n');
    }
    var hex = new HexCoor(-1, -1);
    for (int x = 0; x < Width; ++x)
    {
      for (int y = 0; y < Height; ++y)
      {
        hex.Set(x, y);
        CheckChem(hex);
      }
    }
    return _builder.ToString();
  }

  /// <summary>
  /// Non-persistent chemicals clear with chance 0.5 per call, radiation with chance 0.005; both can
  /// clear in one call. The result is not used by CheckChem().
  /// </summary>
  private bool CheckChem(HexCoor hex)
  {
    bool chem = false;
    if (HasHexFlag(hex, XNonPersistHex))
    {
      if (Misc.random() < 0.5)
      {
        DelHexFlag(hex, XNonPersistHex); // dissolve
        chem = true;
      }
    }
    if (HasHexFlag(hex, XRadiationHex))
    {
      if (Misc.random() < 0.005)
      {
        DelHexFlag(hex, XRadiationHex); // discharge
        chem = true;
      }
    }
    return chem;
  }

  /// <summary>
  /// A limit of 0 or less produces no line.
  /// </summary>
  private string CheckMine()
  {
    int mine_limit = MineLimit(Now.CurrentSide());
    if (mine_limit <= 0)
      return "";
    _builder.Clear();
    _builder.Append(MsgMineLimit);
    _builder.Append(mine_limit);
    _builder.Append('\n');
    return _builder.ToString();
  }

  /// <summary>
  /// The time-of-day banner appears only in the move phase. Night is tested first, so dawn and dusk
  /// banners need daytime. The deception notice can appear in any phase for which CanDeception
  /// holds.
  /// </summary>
  private string FirstMessage()
  {
    string message = "";
    var phase = Now.CurrentPhase();
    if (phase == PhaseValue.XMovePhase)
    {
      if (!IsDaytime())
        message += MsgNightTurn;
      else if (IsDawn())
        message += MsgDawnTurn;
      else if (IsDusk())
        message += MsgDuskTurn;
    }
    if (CanDeception() && HasDeceptionUnits())
      message += MsgCanDeception;
    return message;
  }

  /// <summary>
  /// Runs the turn-start sweeps in a fixed order and joins their reports. On turn 1 the rest step
  /// is replaced by RestoreHQ and Recover. Mine clearing runs before laying, and dead HQs return
  /// before travel is restored and deception is checked.
  /// </summary>
  private string LastMessage()
  {
    string message = "";
    message += BridgeMaking();
    message += IsolationCheck();
    if (Now.CurrentTurn() > 1)
    { // no rest in initial state
      message += Restore();
      message += RestUnits();
    }
    else
    {
      message += RestoreHQ();
      message += Recover();
    }
    message += RepairAir();
    message += CheckDigging();
    message += MineClearing();
    message += MineLaying();
    message += ReturnHQ();
    message += RestoreTravel();
    message += DeceptionDetect();
    return message;
  }

  /// <summary>
  /// Takes the counter from the deception list when is_deployed is set, otherwise from the ordinary
  /// stack. On a CanDeploy failure nothing moves and _desc holds the reason. On success the counter
  /// is placed on the target hex's deception list.
  /// </summary>
  protected bool DeceptionDeployI(int idx, HexCoor from, HexCoor to, bool is_deployed)
  {
    var counter = is_deployed? Deception(from)[idx]: Counters(from)[idx];
    if (!CanDeploy(counter, from, to, is_deployed))
      return false;
    if (is_deployed)
      Deception(from).RemoveAt(idx);
    else
      Counters(from).RemoveAt(idx);
    // Movement is set to the full allowance, which CanDeploy later reads as "already moved", so a
    // counter cannot deploy twice in one turn.
    counter.Movement = Allowance(counter);
    counter.DelFlag(258u); // clear two flags
    Deception(to).Add(counter);
    return true;
  }

  // Private data

  private HexCoor _next_stack = new HexCoor(-1, -1);
  /// <summary>
  /// Lists the units already offered or examined in the stack at _next_stack; AdvanceStack and
  /// every reset clear it.
  /// </summary>
  private List<UnitItem> _last_unit = new List<UnitItem>();
  /// <summary>
  /// Shared scratch buffer; each user clears it first and turns it into a string before any other
  /// user runs.
  /// </summary>
  private System.Text.StringBuilder _builder = new System.Text.StringBuilder();
  /// <summary>
  /// Random picker used, after Reset(1), to choose one of several candidates in ReduceAir and
  /// ReturnHQ(counter).
  /// </summary>
  private Clash.Selection _pick = new Clash.Selection(Misc.Randd);
  /// <summary>
  /// Filled by LossPoints in IsNuclearTerm; the first index runs over six entries, the second over
  /// the two sides.
  /// </summary>
  private int[,] _loss = new int[6, 2]; // local check of nuclear termination
  private int[,] _point = new int[6, 2];
  /// <summary>
  /// Per-side sums of _point, rebuilt on each IsNuclearTerm call.
  /// </summary>
  private int[] _points = new int[2];
  /// <summary>
  /// Scratch hex filled by IsHex through ref; BridgeMaking reads it back after later calls.
  /// </summary>
  private HexCoor _thex = new HexCoor(-1, -1);

  //
  // Public
  //

  public Scenario(Clash.FileOpener file_open) : base(file_open)
  {
  }

  /// <summary>
  /// Passes straight through to the loaded parameters.
  /// </summary>
  public int TerrainMod(Terrain ground)
  {
    return _pdata.TerrainMod(ground);
  }

  /// <summary>
  /// Resets the cursor and assault state, then loads through the base New. On success it builds the
  /// opening report: banners, air availability, chemical and mine limits, reinforcements, releases,
  /// withdrawals, the turn-start sweeps, spotting triggers and electronic war. It returns false,
  /// with an empty message, when loading fails.
  /// </summary>
  public bool New(System.IO.TextReader istr, out string message, int options)
  {
    message = "";
    _next_stack.Set(-1, -1);
    _last_unit.Clear();
    AssaultReset();
    if (New(istr, options))
    {
      message = FirstMessage();
      if  (Now.CurrentPhase() == PhaseValue.XMovePhase)
      { // first time only
        // The storm line is placed ahead of the banners already collected.
        if (IsStorm)
          message = MsgSTORM + message;
        RestoreAir();
      }
      if (CanAirMissionI(true))
        message += MsgSingleAir;
      else if (CanAirMissionI(false))
        message += MsgAvailableAir;
      message += CheckChem();
      message += CheckMine();
      message += CheckReinforce();
      message += CheckRelease();
      message += CheckWithdraw();
      message += LastMessage();
      // The full spotting pass here, instead of UpdateSpotted, comes before the trigger check that
      // depends on it.
      FindSpotted();
      message += CheckTriggered(); // after FindSpotted()
      message += CheckElectronicWar();
      return true;
    }
    return false;
  }

  /// <summary>
  /// Advances the phase through the base NewPhase, which is told whether it is midnight, and
  /// reports what follows. The turn-start sweeps and electronic war run only in the move phase;
  /// spotting updates also run in defensive fire. Congestion ages only in the congestion side's
  /// move phase.
  /// </summary>
  public string NewPhase()
  { // maintenance
    string message = FirstMessage();
    message += NewPhase(IsMidnight());
    if  (Now.CurrentPhase() == PhaseValue.XMovePhase)
    { // first time only
      if (IsStorm)
        message = MsgSTORM + message;
      RestoreAir();
    }
    if (CanAirMissionI(true))
      message += MsgSingleAir;
    else if (CanAirMissionI(false))
      message += MsgAvailableAir;
    message += CheckChem();
    message += CheckMine();
    var phase = Now.CurrentPhase();
    if (phase == PhaseValue.XMovePhase)
    {
      AssaultReset();
      message += LastMessage();
    }
    if (phase == PhaseValue.XMovePhase || phase == PhaseValue.XDefFirePhase)
    {
      UpdateSpotted();
      message += CheckTriggered();
    }
    if (phase == PhaseValue.XMovePhase)
      message += CheckElectronicWar();
    if (phase == PhaseValue.XMovePhase && Now.CurrentSide() == _pdata.CongestionSide())
      CheckCongestion();
    return message;
  }

  /// <summary>
  /// Resets the cursor, _last_unit and assault state so iteration starts fresh on the loaded data.
  /// </summary>
  public bool Read(System.IO.TextReader istr, bool promote)
  {
    _next_stack.Set(-1, -1);
    _last_unit.Clear();
    AssaultReset();
    return base.Read(istr, promote);
  }

  /// <summary>
  /// Averages the column and row of every hex with forces of the organisation, using integer
  /// division: (2,3) and (5,4) give (3,3). With no match, a given organisation yields (-1,-1),
  /// while no organisation yields (0,0).
  /// </summary>
  public HexCoor CenterOfGravity(Item org = null)
  {
    int cog_x = 0;
    int cog_y = 0;
    int count = 0;
    var hex = new HexCoor(-1, -1);
    for (int x = 0; x < Width; ++x)
    {
      for (int y = 0; y < Height; ++y)
      {
        hex.Set(x, y);
        if (ForcesInHex(hex) && HasOrg(hex, org))
        {
          cog_x += x;
          cog_y += y;
          ++count;
        }
      }
    }
    if (count == 0)
    {
      if (org != null)
        return new HexCoor(-1, -1);
      else
        return new HexCoor(0, 0);
    }
    return new HexCoor(cog_x / count, cog_y / count);
  }

  /// <summary>
  /// Positive objective values count only when owned by FirstSide. A negative value v is worth
  /// (-v-1)/100 points, added for FirstSide and subtracted otherwise: -501 gives 5, while -50 gives
  /// 0.
  /// </summary>
  public int ObjectivePoints()
  {
    int points = 0;
    var hex = new HexCoor(-1, -1);
    for (int x = 0; x < Width; ++x)
    {
      for (int y = 0; y < Height; ++y)
      {
        hex.Set(x, y);
        var obj = GetObjective(hex);
        int value = obj.Value;
        var side = obj.Side();
        if (value > 0 && side == FirstSide)
          points += value;
        if (value < 0)
        {
          if (side == FirstSide)
            points += (-value - 1) / MinEngineers;
          else
            points -= (-value - 1) / MinEngineers;
        }
      }
    }
    return points;
  }

  /// <summary>
  /// The first call, or one after a reset, starts at (0,0). Passing null for position moves to the
  /// next stack before searching; passing an array stays on the current stack, so the next
  /// unoffered unit there is found. Stacks not topped by the current side, or with no qualifying
  /// unit, are skipped until the cursor becomes (-1,-1).
  /// </summary>
  public HexCoor NextStack(bool is_move, int[] position, out int number)
  {
    number = 0;
    if (!_next_stack.IsValid())
      _next_stack.Set(0, 0);
    else if (position == null)
      AdvanceStack();
    bool found = false;
    while (_next_stack.IsValid() && !found)
    {
      if (TopSide(_next_stack) == Now.CurrentSide())
      {
        switch (Now.CurrentPhase())
        {
          case PhaseValue.XMovePhase:
            found = is_move? HasValidMover(position, out number):
              HasValidFirer(position, out number);
            break;
          case PhaseValue.XDefFirePhase:
          case PhaseValue.XOffFirePhase:
            found = HasValidFirer(position, out number);
            break;
          case PhaseValue.XAssaultPhase:
            found = HasValidAssaulter(position, out number);
            break;
        }
      }
      if (!found)
        AdvanceStack();
    }
    return _next_stack; // either valid or invalid
  }

  /// <summary>
  /// Resets the cursor before clearing the base data.
  /// </summary>
  public void Clear()
  {
    _next_stack.Set(-1, -1);
    _last_unit.Clear();
    base.Clear();
  }

  /// <summary>
  /// Refuses to advance once the nuclear termination test is met. Otherwise it resets the cursor
  /// and steps time by the day or night delta.
  /// </summary>
  public bool NextPhase()
  {
    if (IsNuclearTerm())
      return false;
    _next_stack.Set(-1, -1);
    _last_unit.Clear();
    int parm = IsDaytime()? _pdata.DayDelta(): _pdata.NightDelta();
    return Next(parm, HasOption(1));
  }

  /// <summary>
  /// Dawn and dusk are tested before daytime, so the suffix is ", Dawn" or ", Dusk" even when
  /// daytime also holds.
  /// </summary>
  public override string NowDesc()
  {
    _builder.Clear();
    _builder.Append(base.NowDesc());
    _builder.Append(", ");
    if (IsDawn())
      _builder.Append(MsgDawn);
    else if (IsDusk())
      _builder.Append(MsgDusk);
    else if (IsDaytime())
      _builder.Append(MsgDay);
    else
      _builder.Append(MsgNight);
    return _builder.ToString();
  }

  /// <summary>
  /// Same condition as CanDeception: the move phase of a midnight turn.
  /// </summary>
  public bool CanOrgAssign()
  {
    return IsMidnight() && Now.CurrentPhase() == PhaseValue.XMovePhase;
  }

  public bool CanDeception()
  {
    return IsMidnight() && Now.CurrentPhase() == PhaseValue.XMovePhase;
  }

  /// <summary>
  /// Finds either a deployed deception counter of the current side or an ordinary counter of that
  /// side whose unit carries XVacatedHex, the same unit flag CanDeploy requires.
  /// </summary>
  public bool HasDeceptionUnits()
  {
    var side = Now.CurrentSide();
    var hex = new HexCoor(-1, -1);
    for (int x = 0; x < Width; ++x)
    {
      for (int y = 0; y < Height; ++y)
      {
        hex.Set(x, y);
        if (HasDeception(hex, side)) // deployed
          return true;
        foreach (Counter counter in Counters(hex)) // undeployed
        {
          var unit_no = counter.Unit;
          if (counter.Side() == side && unit_no.HasFlag(XVacatedHex))
            return true;
        }
      }
    }
    return false;
  }

  /// <summary>
  /// The checks run in a fixed order and the first failure sets _desc: not a deception unit, out of
  /// range, already moved, the 64u flag, then timing. The midnight rule applies only to units
  /// already deployed.
  /// </summary>
  public bool CanDeploy(Counter counter, HexCoor from, HexCoor to, bool is_deployed)
  {
    var unit_no = counter.Unit;
    var side = counter.Side();
    int dist = HexCoor.Range(from, to);
    int dist_range = _pdata.DeceptionRange(side);
    // With DeceptionRange 4, a deployed unit may move 8 hexes and an undeployed one 12.
    int max_dist = is_deployed? 2*dist_range: 3*dist_range;
    if (!unit_no.HasFlag(XVacatedHex))
    {
      _desc = MsgDeceptionUnit;
      return false;
    }
    if (dist > max_dist)
    {
      _desc = MsgDeceptionRange;
      return false;
    }
    if (counter.Movement != 0)
    {
      _desc = MsgDeceptionMove;
      return false;
    }
    if (counter.HasFlag(64u))
    {
      _desc = MsgDeceptionFixed;
      return false;
    }
    if (is_deployed && !CanDeception())
    {
      _desc = MsgDeceptionNow;
      return false;
    }
    return true;
  }

  /// <summary>
  /// An empty string means success; otherwise the text from CanDeploy is returned.
  /// </summary>
  public string DeceptionDeploy(int idx, HexCoor from, HexCoor to, bool is_deployed)
  {
    if (!DeceptionDeployI(idx, from, to, is_deployed))
      return _desc;
    return "";
  }

  /// <summary>
  /// Judged only with the option set, on the turn of the side that is not FirstSide, and from turn
  /// (MaximumTurn+1)/2 onward: with 11 turns, from turn 6.
  /// </summary>
  public bool IsNuclearTerm()
  {
    var first_side = FirstSide;
    if (!HasOption(XOptNuclearTerm))
      return false;
    if (Now.CurrentSide() == first_side)
      return false;
    if (Now.CurrentTurn() < (Now.MaximumTurn() + 1) / 2)
      return false; // to disallow easy termination
    // With option 1 the test waits for the assault phase.
    if (HasOption(1) && Now.CurrentPhase() != PhaseValue.XAssaultPhase)
      return false; // at judgement timing
    LossPoints(_loss, _point);
    int total = ObjectivePoints();
    _points[0] = _points[1] = 0;
    for (int i=0; i<6; ++i)
    {
      _points[0] += _point[i, 0];
      _points[1] += _point[i, 1];
    }
    // Removes the first side's loss points from the objective total and adds the other side's,
    // indexing _points by the side's integer value. Example: total 10, first side 4, other 7 gives
    // 13, then compared with the defeat and victory thresholds.
    int our_pts = total - _points[(int)first_side] + _points[(int)Misc.OtherSide(first_side)];
    return our_pts <= MinorDefeat || our_pts >= MinorVictory;
  }

  /// <summary>
  /// Lists counters carrying 64u that no release covers. The length limit is checked before each
  /// entry is appended, so the text can exceed max_len by one entry before "and others" closes it.
  /// A max_len of 0 means no limit.
  /// </summary>
  public string Unreleased(int max_len)
  {
    string message = "";
    bool done = false;
    var hex = new HexCoor(-1, -1);
    for (int x = 0; x < Width && !done; ++x)
    {
      for (int y = 0; y < Height && !done; ++y)
      {
        hex.Set(x, y);
        foreach (Counter counter in Counters(hex))
        {
          var org = counter.Org();
          if (counter.HasFlag(64u) && !HasRelease(counter))
          {
            int len = message.Length;
            if (max_len != 0 && len >= max_len)
            {
              message += MsgOthers;
              done = true;
              break;
            }
            message += "\n";
            message += org.Name;
            message += WhereHex(hex);
          }
        }
      }
    }
    // The heading is added only when at least one unit was listed.
    if (message != "")
      message = MsgUnreleaseList + message;
    return message;
  }

  /// <summary>
  /// Lists non-supply, non-naval units that have no superior HQ anywhere on the map, with the same
  /// length rule as Unreleased.
  /// </summary>
  public string Uncommanded(int max_len)
  {
    string message = "";
    bool done = false;
    var hex = new HexCoor(-1, -1);
    for (int x = 0; x < Width && !done; ++x)
    {
      for (int y = 0; y < Height && !done; ++y)
      {
        hex.Set(x, y);
        foreach (Counter counter in Counters(hex))
        {
          var unit_no = counter.Unit;
          if (unit_no.Type != TypeValue.XSupplyType && unit_no.Class != ClassValue.XNavalClass && !HasHQ(counter))
          {
            int len = message.Length;
            if (max_len != 0 && len >= max_len)
            {
              message += MsgOthers;
              done = true;
              break;
            }
            message += "\n";
            message += unit_no.Name;
            message += WhereHex(hex);
          }
        }
      }
    }
    if (message != "")
      message = MsgUncommandedList + message;
    return message;
  }

  /// <summary>
  /// Example: Dusk 18 with dawn/dusk turns and DayDelta 2 gives 20; with NightDelta 2, hours from
  /// 22 count as night. With Dawn 6, hours below 8 also count; hour 10 does not.
  /// </summary>
  public bool WasNight()
  {
    int dusk = _pdata.Dusk();
    if (_pdata.HasDawnDusk())
      dusk += _pdata.DayDelta();
    if (dusk + _pdata.NightDelta() <= Now.Hour)
      return true;
    // When the shifted dusk is exactly 24, hour 0 is excluded before the dawn test.
    if (dusk == 24 && Now.Hour == 0)
      return false;
    if (_pdata.Dawn() + _pdata.DayDelta() > Now.Hour)
      return true;
    return false;
  }

  /// <summary>
  /// Works only on a hex the current side tops. Each of the first count stack positions is checked
  /// for the 4u, 8u and 16u special-ammo flags, in that order. A kind counts as usable when its
  /// limit is 0 or more. The result is the index i into position, not the stack index, and alt_fire
  /// is set to match; -1 means none.
  /// </summary>
  public int GetChemNukeIndex(int[] position, int count, HexCoor hex, ref AltFireValue alt_fire)
  {
    var side = TopSide(hex);
    if (side != Now.CurrentSide())
      return -1;
    bool is_persistent = PersistentLimit(side) >= 0;
    bool is_non_persistent = NonPersistLimit(side) >= 0;
    bool is_nuclear = NuclearLimit(side) >= 0;
    for (int i=0; i<count; ++i)
    {
      var counter = Counters(hex)[position[i]];
      if (counter.HasXFlag(4u))
      {
        if (is_persistent)
        {
          alt_fire = AltFireValue.XPersistentFire;
          return i;
        }
      }
      if (counter.HasXFlag(8u))
      {
        if (is_non_persistent)
        {
          alt_fire = AltFireValue.XNonPersistFire;
          return i;
        }
      }
      if (counter.HasXFlag(16u))
      {
        if (is_nuclear)
        {
          alt_fire = AltFireValue.XNukeFire;
          return i;
        }
      }
    }
    return -1;
  }

  /// <summary>
  /// Gives read access to the scenario parameters in _pdata.
  /// </summary>
  public Pdata Parameter
  {
    get
    {
      return _pdata;
    }
  }
}
