/*
 * Holds the game state of one unit counter: facing, position, current strength, fatigue, movement
 * spent and three bit-flag words, plus any sub-units combined into it and a plotted hex. The mask
 * constants are used with HasFlag/AddFlag/DelFlag and their XFlag and Scratch twins. Read and
 * Write use the same space-separated integer layout. Because Write always emits the extended
 * flags, its output matches the layout that Read expects for version 19 or later.
 */
using System.Collections.Generic;
using System.IO;

public class Counter {
  public const uint XHasMoved      = (1<<0);
  public const uint XDisrupted     = (1<<1);
  public const uint XHasAssaulted  = (1<<2);
  public const uint XHasFired      = (1<<3);
  public const uint XFiredUpon     = (1<<4);
  public const uint XActive        = (1<<5);
  public const uint XFixed         = (1<<6);
  public const uint XLowAmmo       = (1<<7);

  public const uint XTravelMode    = (1<<8);
  public const uint XIsolated      = (1<<9);
  public const uint XDetached      = (1<<10);
  public const uint XUnavailable   = (1<<11);
  public const uint XBuyBullet     = (1<<12);
  public const uint XDiggingIn     = (1<<13);
  public const uint XAmmoCheck     = (1<<14);
  public const uint XLowFuel       = (1<<15);

  /// <summary>
  /// XBuilding and XPlotted share bit 16. HasPlotted and IsBuilding tell them apart by whether the
  /// unit is of the engineer type.
  /// </summary>
  public const uint XBuilding      = (1<<16);
  public const uint XPlotted       = (1<<16);
  public const uint XHasBridge     = (1<<17);
  public const uint XDeploying     = (1<<18);
  public const uint XRailMode      = (1<<19);
  public const uint XBatteryCheck  = (1<<20);
  public const uint XBroken        = (1<<21);
  public const uint XHasBeenSent   = (1<<22);

  public const uint XLayingMines   = (1<<23);
  public const uint XIsCombined    = (1<<24);
  public const uint XClearingMines = (1<<25);
  public const uint XStockpiled    = (1<<26);
  public const uint XIsFacing      = (1<<27);
  /// <summary>
  /// XSettingUp and XHasBoats share bit 28, so setting either one makes HasFlag true for both.
  /// </summary>
  public const uint XSettingUp     = (1<<28);
  public const uint XHasBoats      = (1<<28);
  public const uint XDustCheck     = (1<<29);

  public const uint XCaptured      = (1<<30);
  public const uint XOnFoot        = ((uint)1<<31);

  /// <summary>
  /// These masks start again at bit 0, so each equals one of the masks above (XXPatrolling equals
  /// XHasMoved). They are told apart only by which flag word they are tested against.
  /// </summary>
  public const uint XXPatrolling   = (1<<0);
  public const uint XXNoBridge     = (1<<1);
  public const uint XXHasPersistent= (1<<2);
  public const uint XXHasNonPersist= (1<<3);
  public const uint XXHasNuclear   = (1<<4);
  public const uint XXHasUAV       = (1<<5);
  public const uint XXDelayDisrupt = (1<<6);
  public const uint XXWasFixed     = (1<<7);
  /// <summary>
  /// HasXFlag is true when any bit of the mask is set, so this one mask asks whether any of bits 2
  /// to 4 is set.
  /// </summary>
  public const uint XXWMDFlags     = XXHasPersistent | XXHasNonPersist | XXHasNuclear;

  /// <summary>
  /// This group also restarts at bit 0 and overlaps the masks above in value.
  /// </summary>
  public const uint XAttacking     = (1<<0);
  public const uint XAIMoved       = (1<<1);
  public const uint XAIAssigned    = (1<<2);
  public const uint XHasFiredAA    = (1<<3);
  public const uint XHasJumped     = (1<<4);
  public const uint XInTravel      = (1<<5);
  public const uint XMustTravel    = (1<<6);

  /// <summary>
  /// The fatigue thresholds go in steps of 50: 300 is the maximum, 200 high and 100 medium.
  /// </summary>
  public const int XMaxFatigueValue  = (6 * 50);
  public const int XHighFatigueValue = (4 * 50);
  public const int XMedFatigueValue  = (2 * 50);

  UnitItem _unit;
  DirectionValue _facing;
  DirectionValue _position;
  int _strength;
  int _fatigue;
  int _movement;
  uint _flags;
  uint _xflags;                 //  extended version of flags 
  uint _scratch;                //  temporary value
  List<UnitItem> _sub_units = new List<UnitItem>();
  /// <summary>
  /// Starts at (-1,-1). Read and Write only touch it when HasPlotted holds.
  /// </summary>
  HexCoor _plotted = new HexCoor(-1,-1);

  /// <summary>
  /// Strength starts at the unit's base strength, or 0 with no unit. Facing and position both start
  /// as UpDir.
  /// </summary>
  public Counter(UnitItem unit=null) {
    _unit = unit;
    _facing = DirectionValue.UpDir;
    _position = DirectionValue.UpDir;
    _strength = 0;
    if (unit != null) {
      _strength = unit.Strength;
    }
    _fatigue = 0;
    _movement = 0;
    _flags = 0;
    _xflags = 0;
    _scratch = 0;
  }

  public UnitItem Unit {
    get { return _unit; }
    set { _unit = value; }
  }

  public List<UnitItem> SubUnits {
    get { return _sub_units; }
    set { _sub_units = value; }
  }

  public Item Org() {
    return _unit.Up;
  }

  public DirectionValue Facing {
    get { return _facing; }
    set { _facing = value; }
  }

  public DirectionValue Position {
    get { return _position; }
    set { _position = value; }
  }

  public int Strength {
    get { return _strength; }
    set { _strength = value; }
  }

  public int Fatigue {
    get { return _fatigue; }
    set { _fatigue = value; }
  }

  public int Movement {
    get { return _movement; }
    set { _movement = value; }
  }

  public uint Flags {
    get { return _flags; }
    set { _flags = value; }
  }

  /// <summary>
  /// Any overlap with the mask counts, so a multi-bit mask tests "any of", not "all of".
  /// </summary>
  public bool HasFlag(uint flag) {
    return ((_flags & flag) != 0);
  }

  public void AddFlag(uint flag) {
    _flags |= flag;
  }

  public void DelFlag(uint flag) {
    _flags &= ~flag;
  }


  public bool HasXFlag(uint flag) {
    return ((_xflags & flag) != 0);
  }

  public void AddXFlag(uint flag) {
    _xflags |= flag;
  }

  public void DelXFlag(uint flag) {
    _xflags &= ~flag;
  }

  public bool HasScratch(uint flag) {
    return ((_scratch & flag) != 0);
  }

  public void AddScratch(uint flag) {
    _scratch |= flag;
  }

  public void DelScratch(uint flag)	{
    _scratch &= ~flag;
  }

  /// <summary>
  /// Fields are read in the order Write emits them. It returns false at the first missing integer,
  /// or when an index names an item that is not a unit. On false the counter may be left partly
  /// filled.
  /// </summary>
  public bool Read(TextReader istr, OB oob, int version) {
    Item unit;
    int n_index,value;

    // Resetting here stops sub-units and flags from an earlier load from surviving a stream that
    // omits them.
    _sub_units.Clear();
    _flags = _xflags = _scratch = 0;
    if (!Clash.StreamIO.Read(istr, out n_index)) {
      return false;
    }
    unit = oob.FromIndex(n_index);
    // A null lookup is accepted for the main unit and leaves the counter without a unit. Only an
    // item that exists but is not a unit fails.
    if (unit != null && !unit.IsUnit()) {
      return false;
    }
    _unit = (UnitItem)unit;
    if (!Clash.StreamIO.Read(istr, out value)) {
      return false;
    }
    _facing = (DirectionValue)value;
    if (!Clash.StreamIO.Read(istr, out value)) {
      return false;
    }
    _position = (DirectionValue)value;
    if (!Clash.StreamIO.Read(istr, out _strength)) {
      return false;
    }
    if (!Clash.StreamIO.Read(istr, out _fatigue)) {
      return false;
    }
    if (!Clash.StreamIO.Read(istr, out _movement)) {
      return false;
    }
    if (!Clash.StreamIO.Read(istr, out _flags)) {
      return false;
    }
    // Streams older than version 19 carry no extended flags, so _xflags stays 0 after the reset
    // above.
    if (version >= 19) {
      if (!Clash.StreamIO.Read(istr, out _xflags)) {
        return false;
      }
    }
   
    // This is the ceiling for the loaded strength. Example: a unit of strength 10 combined with
    // sub-units of 4 and 6 gives 20.
    int max_strength = _unit == null ? 0 : _unit.Strength;
    if (HasFlag(XIsCombined)) {
      // The sub-unit indexes end with a -1 sentinel. The loop also ends when no further integer
      // can be read. Unlike the main unit, an unknown sub-unit index fails the load.
      while (Clash.StreamIO.Read(istr,out n_index) && n_index != -1) {
        unit = oob.FromIndex(n_index);
        if (unit == null || !unit.IsUnit()) {
          return false;
        }
        UnitItem sub_unit = (UnitItem)unit;
        _sub_units.Add(sub_unit);
        max_strength += sub_unit.Strength;
      }
    }
    // For engineers this bit means XBuilding, so no hex follows in the stream.
    if (HasFlag(XPlotted) && _unit.Type != TypeValue.XEngineerType) {
      if (!_plotted.Read(istr)) {
        return false;
      }
    }
    // With the numbers above, a stored strength of 25 loads as 20. A value at or below the ceiling
    // is kept unchanged.
    if (_unit != null && _strength > max_strength) {
      _strength = max_strength;
    }
    return true;
  }

  /// <summary>
  /// A missing unit is written as index -1. The sub-unit list is closed by -1 so Read knows where
  /// it stops. No separator or newline follows the last field.
  /// </summary>
  public void Write(TextWriter ostr) {
    int n_index = _unit == null ? -1 : _unit.Index;
    ostr.Write(n_index); ostr.Write(' ');
    ostr.Write((int)_facing); ostr.Write(' ');
    ostr.Write((int)_position); ostr.Write(' ');
    ostr.Write(_strength); ostr.Write(' ');
    ostr.Write(_fatigue); ostr.Write(' ');
    ostr.Write(_movement); ostr.Write(' ');
    ostr.Write(_flags); ostr.Write(' ');
    ostr.Write(_xflags);
    if (HasFlag(XIsCombined)) {
      foreach(UnitItem sub_unit in _sub_units) {
        ostr.Write(' ');
        ostr.Write(sub_unit.Index);
      }
      ostr.Write(' ');
      ostr.Write(-1);
    }

    if (HasFlag(XPlotted) && _unit.Type != TypeValue.XEngineerType) {
      ostr.Write(' ');
      _plotted.Write(ostr);
    }
  }

  public void Clockwise() {
    _facing = Direction.Clockwise(_facing);
  }

  public void Counterclock() {
    _facing = Direction.Counterclock(_facing);
  }

  public void AboutFace() {
    _facing = Direction.Other(_facing);
  }

  public void ToDisrupted() {
    AddFlag(XDisrupted);
  }

  /// <summary>
  /// Movement counts points spent upward from 0, so each paid cost raises it.
  /// </summary>
  public void PayMovement(int cost) {
    _movement += cost;
  }

  // reduce a counter's strength
  public void Reduce(int loss) {
    // There is no lower bound here, so the result can be zero or negative.
    _strength -= loss;
  }

  /// <summary>
  /// Adds every sub-unit in the list whether or not XIsCombined is set. This is the same total that
  /// Read uses as its strength ceiling.
  /// </summary>
  public int FullStrength() {
    int full_str = _unit.Strength;
    foreach (UnitItem sub_unit in _sub_units) {
      full_str += sub_unit.Strength;
    }
    return full_str;
  }

  /// <summary>
  /// A captured counter reports the opposite side from the one its unit belongs to.
  /// </summary>
  public SideValue Side() {
    SideValue side = _unit.Side();
    if (HasFlag(Counter.XCaptured)) {
      side = Misc.OtherSide(side);
    }
    return side;
  }

  public HexCoor Plotted {
    get { return _plotted; }
    set { _plotted = value; }
  }

  public bool HasPlotted() {
    return HasFlag(XPlotted) && _unit.Type != TypeValue.XEngineerType;
  }

  public bool IsBuilding() {
    return HasFlag(XPlotted) && _unit.Type == TypeValue.XEngineerType;
  }
}
