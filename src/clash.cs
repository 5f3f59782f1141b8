/*
 * Holds a scenario's rule parameters and a few small record types for deception sites, shooters,
 * air availability and reinforcements. Pdata is reset to defaults by Clear, and then Read
 * overwrites its fields from a positional text stream, where each newer file version appends more
 * fields. Its getters turn an enum into an array index to return per-terrain, per-hexside,
 * per-class or per-side values. The combat methods turn fire into a casualty count: they take low
 * and high bounds in thousandths, narrow them by an advantage percentage and round the result at
 * random. AirAvail and Reinforce write themselves as space-separated text and read it back,
 * turning stored unit indices into objects through an OB.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Android.App;
using Android.OS;
using Android.Media;
using Android.Net;
using Android.Runtime;
using Android.Provider;
using Android.Webkit;
using Android.Graphics;
using Android.Bluetooth;
using Android.Content;
using Android.Content.Res;
using Android.Hardware;
using StreamIO = Clash.StreamIO;

/// <summary>
/// Scenario parameter table. Every field has a default from Clear. A Read that fails partway keeps
/// the values already read and the defaults for the rest.
/// </summary>
public class Pdata {
  public Pdata() {Clear();}

  /// <summary>
  /// The terrain enum is cast straight to an index into a 20-entry array, so a value outside 0 to
  /// 19 throws IndexOutOfRangeException.
  /// </summary>
  public int Elevation(Terrain terrain) {
    return _elevation[(int)terrain];
  }

  public int Dawn() {
    return _dawn;
  }

  public int Dusk() {
    return _dusk;
  }

  public int DayDelta() {
    return _day_delta;
  }

  public int NightDelta() {
    return _night_delta;
  }

  /// <summary>
  /// Rows are indexed by condition (5) and columns by class. Read fills columns 0 to 12, so column
  /// 13 only ever holds the value Clear set, which is 100.
  /// </summary>
  public int MoveMod(ConditionValue condition, ClassValue class_value) {
    return _move_mod[(int)condition, (int)class_value];
  }

  /// <summary>
  /// Rows are the 20 terrain types and columns the classes. Read fills 13 columns, and Clear sets
  /// all 14 to 0.
  /// </summary>
  public int MoveCost(Terrain ground, ClassValue class_value) {
    return _move_cost[(int)ground, (int)class_value];
  }

  /// <summary>
  /// Rows are the 17 hexside types and columns the classes, laid out like MoveCost.
  /// </summary>
  public int MoveSide(HexSide side, ClassValue class_value) {
    return _move_side[(int)side, (int)class_value];
  }

  public int MoveElev() {
    return _move_elev;
  }

  public int MaxRoad() {
    return _max_road;
  }

  public int MaxStack() {
    return _max_stack;
  }

  public int FootSpeed() {
    return _foot_speed;
  }

  public int InfantryDF() {
    return _infantry_df;
  }

  public int DiggingOK() {
    return _digging_ok;
  }

  /// <summary>
  /// This value is a double, unlike the neighbouring digging and mine values, and Read parses it
  /// with the double overload of StreamIO.Read.
  /// </summary>
  public double BunkerOK() {
    return _bunker_ok;
  }

  public int MineOK() {
    return _mine_ok;
  }

  public int TerrainMod(Terrain terrain) {
    return _terrain_mod[(int)terrain];
  }

  public int HexSideMod(HexSide side) {
    return _hexside_mod[(int)side];
  }

  public int ElevationMod() {
    return _elevation_mod;
  }

  public int FireLow() {
    return _fire_low;
  }

  public int FireHigh() {
    return _fire_high;
  }

  public int AttackerLow() {
    return _attacker_low;
  }

  public int AttackerHigh() {
    return _attacker_high;
  }

  public int DefenderLow() {
    return _defender_low;
  }

  public int DefenderHigh() {
    return _defender_high;
  }

  public int InfStr() {
    return _inf_str;
  }

  public int InfEff() {
    return _inf_eff;
  }

  public int Bridge(SideValue side) {
    return _bridge[(int)side];
  }

  public int ImprovedMod() {
    return _improved_mod;
  }

  public int TrenchMod() {
    return _trench_mod;
  }

  public int BunkerMod() {
    return _bunker_mod;
  }

  public int PillboxMod() {
    return _pillbox_mod;
  }

  public int BunkerDF() {
    return _bunker_df;
  }

  public int PillboxDF() {
    return _pillbox_df;
  }

  /// <summary>
  /// The file stores this flag as an int, and any nonzero value counts as true.
  /// </summary>
  public bool HasDawnDusk() {
    return _has_dawn_dusk;
  }

  public int Rest() {
    return _rest;
  }

  /// <summary>
  /// Each per-side array has two entries, so only SideValue members that cast to 0 or 1 are valid
  /// arguments here and in the other per-side getters.
  /// </summary>
  public int AirAvailable(SideValue side) {
    return _air_available[(int)side];
  }

  public int RailAllow() {
    return _rail_allow;
  }

  public int RailCapacity(SideValue side) {
    return _rail_capacity[(int)side];
  }

  public int Counterbattery(SideValue side) {
    return _counterbattery[(int)side];
  }

  public int AirInterdiction(SideValue side) {
    return _air_interdiction[(int)side];
  }

  public int InterdictionEffect() {
    return _interdiction_effect;
  }

  public int AirInterception(SideValue side) {
    return _air_interception[(int)side];
  }

  public int SAMInterception(SideValue side) {
    return _sam_interception[(int)side];
  }

  public int LightBridge() {
    return _light_bridge;
  }

  public int MediumBridge() {
    return _medium_bridge;
  }

  public int HeavyBridge() {
    return _heavy_bridge;
  }

  public int Recover(SideValue side) {
    return _recover[(int)side];
  }

  public int Rubble() {return _rubble;}

  public int ZOCMultiplier() {return _zoc_multiplier;}

  public int Stockpile(SideValue side) {return _stockpile[(int)side];}

  public int SettingUp(SideValue side) {return _setting_up[(int)side];}

  public int Refuel() {return _refuel;}

  public int IndirectMod(SideValue side) {return _indirect_mod[(int)side];}

  public int StockpiledFire(SideValue side) {return _stockpiled_fire[(int)side];}

  public int DustSpotting(SideValue side) {return _dust_spotting[(int)side];}

  /// <summary>
  /// The default from Clear is 3.0. It is read only from version 5 files onward.
  /// </summary>
  public double RangeEffect() {return _range_effect;}

  public int Breakdown(SideValue side) {return _breakdown[(int)side];}

  public int DeceptionRange(SideValue side) {return _deception_range[(int)side];}

  public int DeceptionEffect(SideValue side) {return _deception_effect[(int)side];}

  public int DeceptionDamage(SideValue side) {return _deception_damage[(int)side];}

  public int DeceptionDetect(SideValue side) {return _deception_detect[(int)side];}

  public int PontoonWait(SideValue side) {return _pontoon_wait[(int)side];}

  public int AirStrikeHex(SideValue side) {return _air_strike_hex[(int)side];}

  public int ElectronicWar(SideValue side) {return _electronic_war[(int)side];}

  public int AirDropLoss(SideValue side) {return _air_drop_loss[(int)side];}

  /// <summary>
  /// The file stores this as a raw int that Read casts to SideValue without checking it. The
  /// default is XNoSide.
  /// </summary>
  public SideValue WiredSide() {return _wired_side;}

  public int SmallWired() {return _small_wired;}

  public int BigWired() {return _big_wired;}

  public SideValue CongestionSide() {return _congestion_side;}

  public int Expiration() {return _expiration;}

  public int FrozenPenalty(SideValue side) {return _frozen_penalty[(int)side];}

  public SideValue InvasionSide() {return _invasion_side;}

  public int InvasionPercent() {return _invasion_percent;}

  public int InvasionLoss() {return _invasion_loss;}

  public double NukeFactor(SideValue side) {return _nuke_factor[(int)side];}

  public int TowedLimitation() {return _towed_limitation;}

  public int NightMove() {return _night_move;}

  public double HardArtillery() {return _hard_artillery;}

  public double QualityFire() {return _quality_fire;}

  // Read all data from the stream

  public bool Read(TextReader istr) {
    // Resetting first means any field that an older file version lacks keeps its default instead
    // of a value from an earlier Read.
    Clear();

    // The first token is the format version. Only 1 to 20 is accepted, and it decides which later
    // blocks are present.
    if(!StreamIO.Read(istr, out _version))
      return false;

    if(_version < 1 || _version > 20)
      return false;

    int i;

    // Twenty elevation values follow, one per terrain index, in enum order.
    for(i = 0; i < 20; i++) {
      if(!StreamIO.Read(istr, out _elevation[i]))
	return false;
    }

    int val;

    // Dawn and dusk hours come first, then an int that becomes the dawn/dusk flag.
    if(!StreamIO.Read(istr, out _dawn) || !StreamIO.Read(istr, out _dusk) || !StreamIO.Read(istr, out val))
      return false;

    _has_dawn_dusk = val != 0 ;

    if(!StreamIO.Read(istr, out _day_delta) || !StreamIO.Read(istr, out _night_delta))
      return false;

    if(!StreamIO.Read(istr, out _max_road) || !StreamIO.Read(istr, out _max_stack) ||
      !StreamIO.Read(istr, out _foot_speed) || !StreamIO.Read(istr, out _infantry_df))
      return false;

    if(!StreamIO.Read(istr, out _digging_ok))
      return false;

    // Version 17 and later store bunker and mine values. The mine value read here is kept as
    // stored.
    if(_version >= 17)
      if(!StreamIO.Read(istr, out _bunker_ok) || !StreamIO.Read(istr, out _mine_ok))
        return false;

    // For older files the mine value depends on Misc.IsOlder(): zero when it is true, otherwise half of
    // _digging_ok using integer division, so 10 gives 5.
    if(_version < 17) {
      if(Misc.IsOlder()) _mine_ok = 0;
      else _mine_ok = _digging_ok/2 ;
    }

    // These two fields are read for every version. The mine block just above is what shifts their
    // position between old and new files.
    if(!StreamIO.Read(istr, out _rest) || !StreamIO.Read(istr, out _zoc_multiplier))
      return false;

    // Files before version 18 lack this field, so it keeps the Clear default: 100 when
    // Misc.IsOlder() is true, otherwise 0.
    if(_version >= 18)
      if(!StreamIO.Read(istr, out _night_move))
        return false;

    // The three movement tables are stored row by row, with 13 class values per row: 5 condition
    // rows, then 20 terrain rows, then 17 hexside rows.
    for(i = 0; i < 5; i++) {
      for(int j = 0; j < 13; j++) { 
        if(!StreamIO.Read(istr, out _move_mod[i,j]))
	  return false;
      }
    }
    
    for(i = 0; i < 20; i++) {
      for(int j = 0; j < 13; j++) { 
        if(!StreamIO.Read(istr, out  _move_cost[i,j]))
	  return false;
      }
    }
    
    for(i = 0; i < 17; i++) {
      for(int j = 0; j < 13; j++) { 
        if(!StreamIO.Read(istr, out _move_side[i,j]))
	  return false;
      }
    }
    
    // One movement cost per elevation step follows the tables. Its default is 10.
    if(!StreamIO.Read(istr, out _move_elev))
      return false;

    // Combat modifiers come per terrain (20 values) and then per hexside (17 values), in enum
    // order.
    for(i = 0; i < 20; i++) {
      if(!StreamIO.Read(istr, out _terrain_mod[i]))
	return false;
    }
    
    for(i = 0; i < 17; i++) {
      if(!StreamIO.Read(istr, out _hexside_mod[i]))
	return false;
    }
    
    if(!StreamIO.Read(istr, out _elevation_mod))
      return false;

    // Each casualty range is a low and high pair in thousandths of a fire point, used by
    // FireResults, AttackerResults and DefenderResults.
    if(!StreamIO.Read(istr, out _fire_low) || !StreamIO.Read(istr, out _fire_high))
      return false;
      

    if(!StreamIO.Read(istr, out _attacker_low) || !StreamIO.Read(istr, out _attacker_high))
      return false;
    
    if(!StreamIO.Read(istr, out _defender_low) || !StreamIO.Read(istr, out _defender_high))
      return false;
    
    // Files before version 3 hold these bounds on a scale ten times smaller, so they are
    // multiplied up. For example, a stored 5 becomes 50, which CombatResults reads as 0.05
    // casualties per fire point.
    if(_version < 3) {
      _fire_low *= 10;
      _fire_high *= 10;
      _attacker_low *= 10;
      _attacker_high *= 10;
      _defender_low *= 10;
      _defender_high *= 10;
    }
  
    // The bridge value is stored per side, Allied index 0 and Axis index 1 as in every two-entry
    // array here.
    if(!StreamIO.Read(istr, out _inf_str) || !StreamIO.Read(istr, out _inf_eff) || !StreamIO.Read(istr, out _bridge[0]) || !StreamIO.Read(istr, out _bridge[1]))
      return false;
    
    if(!StreamIO.Read(istr, out _improved_mod) || !StreamIO.Read(istr, out _trench_mod) || !StreamIO.Read(istr, out _bunker_mod) || !StreamIO.Read(istr, out _pillbox_mod) || !StreamIO.Read(istr, out _bunker_df) || !StreamIO.Read(istr, out _pillbox_df))
      return false;

    if(!StreamIO.Read(istr, out _air_available[0]) || !StreamIO.Read(istr, out _air_available[1]))
      return false;

    if(!StreamIO.Read(istr, out _rail_allow) || !StreamIO.Read(istr, out _rail_capacity[0]) || !StreamIO.Read(istr, out _rail_capacity[1]))
      return false;
    
    if(!StreamIO.Read(istr, out _counterbattery[0]) || !StreamIO.Read(istr, out _counterbattery[1]))
      return false;
    
    if(!StreamIO.Read(istr, out _air_interdiction[0]) || !StreamIO.Read(istr, out _air_interdiction[1]) || !StreamIO.Read(istr, out _interdiction_effect))
      return false;
    
    if(!StreamIO.Read(istr, out _light_bridge) || !StreamIO.Read(istr, out _medium_bridge) || !StreamIO.Read(istr, out _heavy_bridge))
      return false;
    
    if(!StreamIO.Read(istr, out _recover[0]) || !StreamIO.Read(istr, out _recover[1]))
      return false;
    
    if(!StreamIO.Read(istr, out _rubble))
      return false;
    
    if(!StreamIO.Read(istr, out _stockpile[0]) || !StreamIO.Read(istr, out _stockpile[1]))
      return false;
    
    if(!StreamIO.Read(istr, out _setting_up[0]) || !StreamIO.Read(istr, out _setting_up[1]))
      return false;

    if(!StreamIO.Read(istr, out _refuel))
      return false;

    // The version-gated blocks must stay in this order, because the stream is purely positional.
    // Reading any block out of turn would shift every value after it.
    if(_version >= 2) {
      if(!StreamIO.Read(istr, out _indirect_mod[0]) || !StreamIO.Read(istr, out _indirect_mod[1]))
        return false;
    }

    if(_version >= 4) {
      if(!StreamIO.Read(istr, out _air_interception[0]) || !StreamIO.Read(istr, out _air_interception[1]))
        return false;

      if(!StreamIO.Read(istr, out _stockpiled_fire[0]) || !StreamIO.Read(istr, out _stockpiled_fire[1]))
        return false;
    }

    if(_version >= 5) {
      if(!StreamIO.Read(istr, out _dust_spotting[0]) || !StreamIO.Read(istr, out _dust_spotting[1]))
        return false;

      if(!StreamIO.Read(istr, out _range_effect))
        return false;

      if(!StreamIO.Read(istr, out _breakdown[0]) || !StreamIO.Read(istr, out _breakdown[1]))
        return false;

      if(!StreamIO.Read(istr, out _sam_interception[0]) || !StreamIO.Read(istr, out _sam_interception[1]))
        return false;
    }

    if(_version >= 6) {
      // Five air limitation percentages follow, one per visibility level 1 to 5, and AirLimitation
      // looks them up.
      for(i = 0; i < 5; i++) {
        if(!StreamIO.Read(istr, out _air_limitation[i]))
	  return false;
      }

      if(!StreamIO.Read(istr, out _deception_range[0]) || !StreamIO.Read(istr, out _deception_range[1]))
        return false;

      if(!StreamIO.Read(istr, out _deception_effect[0]) || !StreamIO.Read(istr, out _deception_effect[1]))
        return false;

      if(!StreamIO.Read(istr, out _deception_damage[0]) || !StreamIO.Read(istr, out _deception_damage[1]))
        return false;

      if(!StreamIO.Read(istr, out _deception_detect[0]) || !StreamIO.Read(istr, out _deception_detect[1]))
        return false;
    }

    if(_version >= 7) {
      if(!StreamIO.Read(istr, out _pontoon_wait[0]) || !StreamIO.Read(istr, out _pontoon_wait[1]))
        return false;
    }

    // From version 13 each side has its own value. Versions 8 to 12 store one value that is copied
    // to both sides, and older files leave both at 0.
    if(_version >= 13) {
      if(!StreamIO.Read(istr, out _air_strike_hex[0]) || !StreamIO.Read(istr, out _air_strike_hex[1]))
        return false;
    } else if(_version >= 8) {
      if(!StreamIO.Read(istr, out _air_strike_hex[0]))
        return false;
      _air_strike_hex[1] = _air_strike_hex[0];
    }  

    if(_version >= 9) {
      if(!StreamIO.Read(istr, out _electronic_war[0]) || !StreamIO.Read(istr, out _electronic_war[1]))
        return false;
    }

    if(_version >= 10) {
      if(!StreamIO.Read(istr, out _air_drop_loss[0]) || !StreamIO.Read(istr, out _air_drop_loss[1]))
        return false;
    }
    
    if(_version >= 11) {
      // The side value is read into the shared temporary val and cast afterwards, since an out
      // parameter cannot target the enum field directly.
      if(!StreamIO.Read(istr, out val) || !StreamIO.Read(istr, out _small_wired) || !StreamIO.Read(istr, out _big_wired))
        return false;

      _wired_side = (SideValue)val;

      if(!StreamIO.Read(istr, out val) || !StreamIO.Read(istr, out _expiration))
        return false;

      _congestion_side = (SideValue)val;
    }

    if(_version >= 12) {
      if(!StreamIO.Read(istr, out _frozen_penalty[0]) || !StreamIO.Read(istr, out _frozen_penalty[1]))
        return false;
    }

    if(_version >= 14) {
      // The invasion side is read first as an int, followed by the percent and loss values.
      if(!StreamIO.Read(istr, out val) || !StreamIO.Read(istr, out _invasion_percent) || !StreamIO.Read(istr, out _invasion_loss))
        return false;

      _invasion_side = (SideValue)val;
    }

    if(_version >= 15) {
      // These are two doubles, parsed with the double overload of StreamIO.Read.
      if(!StreamIO.Read(istr, out _nuke_factor[0]) || !StreamIO.Read(istr, out _nuke_factor[1]))
        return false;
    }

    if(_version >= 16)
      if(!StreamIO.Read(istr, out _towed_limitation))
        return false;

    if(_version >= 19) {
      if(!StreamIO.Read(istr, out _hard_artillery))
        return false;
    }

    if(_version >= 20)
      if(!StreamIO.Read(istr, out _quality_fire))
        return false;

    // Reaching here means every field for this version was read. Any trailing data in the stream
    // is left unread.
    return true;
  }

  // Combat result to casualties

  public int FireResults(int fire, int modifier, SideValue side, int advantage) {
    // The table bounds are copied into locals so the ref adjustments in ApplyAdvantage change only
    // this call, not the stored parameters.
    int low_value = _fire_low;
    int high_value = _fire_high;
    ApplyAdvantage(side, advantage, ref low_value, ref high_value);
    return CombatResults(fire, modifier, low_value, high_value);
  }

  public int AttackerResults(int fire, int modifier, SideValue side, int advantage) {
    int low_value = _attacker_low;
    int high_value = _attacker_high;
    ApplyAdvantage(side, advantage, ref low_value, ref high_value);
    return CombatResults(fire, modifier, low_value, high_value);
  }

  public int DefenderResults(int fire, int modifier, SideValue side, int advantage) {
    int low_value = _defender_low;
    int high_value = _defender_high;
    ApplyAdvantage(side, advantage, ref low_value, ref high_value);
    return CombatResults(fire, modifier, low_value, high_value);
  }

  /// <summary>
  /// Fire is scaled by (100 + modifier) percent, then by the low and high bounds divided by 1000. x
  /// is placed between the two ends with Misc.random(), and its fraction becomes one extra casualty
  /// when a second draw falls below it. Example with the defaults 10 and 50, fire 20 and modifier
  /// 0: start is 0.2 and end is 1.0. If x comes out at 0.6, results is 0 and rises to 1 when the
  /// second draw is below 0.6.
  /// </summary>
  public int CombatResults(int fire, int modifier, int low_value, int high_value) {
    // Clamping at -100 keeps percent from going negative. At -100 both start and end are 0.
    if(modifier < -100)
      modifier = -100;

    double percent = (100.0 + modifier)/100.0;
    double low = low_value/1000.0;
    double high = high_value/1000.0;
    double start = fire*percent*low;
    double end = fire*percent*high;
    double x = Misc.random()*(end - start) + start;
    int results = (int)x;
    if(Misc.random() < x - results)
      results++;

    return results;
  }

  /// <summary>
  /// The chance of rubble is effect / (effect + _rubble). With fire 100, modifier 0 and the default
  /// rubble of 1000, the chance is 100/1100, about 0.09. When effect and _rubble are both 0, the
  /// division gives NaN, the comparison is false and no rubble results.
  /// </summary>
  public bool RubbleCheck(int fire, int modifier) {
    if(modifier < -100)
      modifier = -100;

    double effect = (100 + modifier)*fire/100.0;
    return Misc.random() < effect/(effect + _rubble);
  }

  /// <summary>
  /// Narrows the range by advantage percent of its width. A positive advantage lowers the high
  /// bound for the Allied side and raises the low bound for any other side. A negative advantage
  /// lowers the high bound for the Axis side and raises the low bound for any other side. Example:
  /// low 10, high 50 and advantage 25 give a width of 40; Allied gets high 40, and any other side
  /// gets low 20. Integer division truncates, so advantage 33 moves a bound by 13.
  /// </summary>
  public void ApplyAdvantage(SideValue side, int advantage,
    ref int fire_low, ref int fire_high) {
    int adjustment = fire_high - fire_low;

    if(advantage > 0) {
      if(side == SideValue.XAlliedSide)
        fire_high = fire_high - (advantage*adjustment/100);
      else
        fire_low = fire_low + (advantage*adjustment/100);
    } else if(advantage < 0) {
      advantage = -advantage;

      if(side == SideValue.XAxisSide)
        fire_high = fire_high - (advantage*adjustment/100);
      else
        fire_low = fire_low + (advantage*adjustment/100);
    }
  }

  // Get the air interdiction/interception limitation percent for the given visibility

  public int AirLimitation(int visibility) {
    // Visibility below 1 gives 0 percent and above 5 gives 100 percent. Values 1 to 5 index the
    // table, so with the defaults a visibility of 2 gives 25.
    if(visibility < 1)
      return 0;

    if(visibility > 5)
      return 100;

    return _air_limitation[visibility - 1];
  }

  // Initialize to empty state

  private void Clear() {
    // The default version is the newest one Read accepts.
    _version = 20 ;

    for(int i = 0; i < 20; i++) {
      _elevation[i] = 0;
    }
    
    _dawn = 4;
    _dusk = 18;
    _day_delta = 2;
    _night_delta = 4;
    _max_road = 400;
    _max_stack = 1600;
    _foot_speed = 4;
    _infantry_df = 16;
    _digging_ok = 10;
    _bunker_ok = 0;
    // This matches the old-file rule in Read: half of the default digging value of 10 is 5, unless
    // Misc.IsOlder() is true.
    _mine_ok = Misc.IsOlder() ? 0 : 5 ;
    _rest = 10;

    int j;

    // These loops cover all 14 class columns. The movement modifier defaults to 100 everywhere,
    // and the cost and hexside tables default to 0.
    for(int i = 0; i < 5; i++) {
      for(j = 0; j < 14; j++) {
        _move_mod[i,j] = 100;
      }
    }

    for(int i = 0; i < 20; i++) {
      for(j = 0; j < 14; j++) {
        _move_cost[i,j] = 0;
      }
    }

    for(int i = 0; i < 17; i++) {
      for(j = 0; j < 14; j++) {
        _move_side[i,j] = 0;
      }
    }

    _move_elev = 10;

    for(int i = 0; i < 20; i++) {
      _terrain_mod[i] = 0;
    }

    for(int i = 0; i < 17; i++) {
      _hexside_mod[i] = 0;
    }

    _elevation_mod = 0;
    _fire_low = 10;
    _fire_high = 50;
    _attacker_low = 40;
    _attacker_high = 200;
    _defender_low = 20;
    _defender_high = 100;
    _inf_str = 70;
    _inf_eff = 90;
    _bridge[0] = _bridge[1] = 90;
    _improved_mod = -10;
    _trench_mod = -20;
    _bunker_mod = -20;
    _pillbox_mod = -30;
    _bunker_df = 20;
    _pillbox_df = 40;
    _has_dawn_dusk = true;
    _air_available[0] = _air_available[1] = 10;
    _rail_allow = 20;
    _rail_capacity[0] = _rail_capacity[1] = 0;
    _counterbattery[0] = _counterbattery[1] = 100;
    _air_interdiction[0] = _air_interdiction[1] = 0;
    _interdiction_effect = 100;
    _air_interception[0] = _air_interception[1] = 0;
    _sam_interception[0] = _sam_interception[1] = 0;
    _light_bridge = 8;
    _medium_bridge = 12;
    _heavy_bridge = 16;
    _recover[0] = _recover[1] = 1;
    // The default rubble resistance of 1000 sets the denominator term in RubbleCheck.
    _rubble = 1000;
    _zoc_multiplier = 1;
    _stockpile[0] = _stockpile[1] = 0;
    _setting_up[0] = _setting_up[1] = 100;
    _refuel = 20;
    _indirect_mod[0] = _indirect_mod[1] = 100;
    _stockpiled_fire[0] = _stockpiled_fire[1] = 200;
    _dust_spotting[0] = _dust_spotting[1] = 0;
    _range_effect = 3.0;
    _breakdown[0] = _breakdown[1] = 0;
    // These defaults mean no air limitation at visibility 1, and full limitation at visibility 4
    // and 5.
    _air_limitation[0] = 0;
    _air_limitation[1] = 25;
    _air_limitation[2] = 50;
    _air_limitation[3] = 100;
    _air_limitation[4] = 100;
    _deception_range[0] = _deception_range[1] = 0;
    _deception_effect[0] = _deception_effect[1] = 0;
    _deception_damage[0] = _deception_damage[1] = 0;
    _deception_detect[0] = _deception_detect[1] = 0;
    _pontoon_wait[0] = _pontoon_wait[1] = 0;
    _air_strike_hex[0] = _air_strike_hex[1] = 0;
    _electronic_war[0] = _electronic_war[1] = 0;
    _air_drop_loss[0] = _air_drop_loss[1] = 100;
    _wired_side = SideValue.XNoSide;
    _small_wired = _big_wired = 0;
    _congestion_side = SideValue.XNoSide;
    _expiration = 0;
    _frozen_penalty[0] = _frozen_penalty[1] = 0;
    _invasion_side = SideValue.XNoSide;
    _invasion_percent = _invasion_loss = 0;
    _nuke_factor[0] = _nuke_factor[1] = 0;
    _towed_limitation = 0;
    // Like the mine default, this depends on Misc.IsOlder(), and only files of version 18 and
    // later override it.
    _night_move = Misc.IsOlder() ? 100 : 0;
    _hard_artillery = 1.0;
    _quality_fire = 1.0;
  }

  /// <summary>
  /// This equals the upper version bound used in Read and the default set by Clear.
  /// </summary>
  private const int XNewVersion = 20;
  private int _version;
  private int _dawn;
  private int _dusk;
  private int _day_delta;
  private int _night_delta;
  private int _max_road;
  private int _max_stack;
  private int _foot_speed;
  private int _infantry_df;
  private int _digging_ok;
  private double _bunker_ok;
  private int _mine_ok;
  private int _move_elev;
  private int _elevation_mod;
  private int _fire_low;
  private int _fire_high;
  private int _attacker_low;
  private int _attacker_high;
  private int _defender_low;
  private int _defender_high;
  private int _inf_str;
  private int _inf_eff;
  private int _improved_mod;
  private int _trench_mod;
  private int _bunker_mod;
  private int _pillbox_mod;
  private int _bunker_df;
  private int _pillbox_df;
  private bool _has_dawn_dusk;
  private int _rest;
  private int _rail_allow;
  private int _interdiction_effect;
  private int _light_bridge;
  private int _medium_bridge;
  private int _heavy_bridge;
  private int _rubble;
  private int _zoc_multiplier;
  private int _refuel;
  private double _range_effect;
  private SideValue _wired_side;
  private int _small_wired;
  private int _big_wired;
  private SideValue _congestion_side;
  private int _expiration;
  private SideValue _invasion_side;
  private int _invasion_percent;
  private int _invasion_loss;
  private int _towed_limitation;
  private int _night_move;
  private double _hard_artillery;
  private double _quality_fire;
  /// <summary>
  /// Array sizes follow the enums: 20 terrain types, 17 hexsides, 5 conditions, 14 class columns,
  /// and 2 sides for the per-side arrays.
  /// </summary>
  private int[] _elevation = new int[20];
  private int[,] _move_mod = new int[5,14];
  private int[,] _move_cost = new int[20,14];
  private int[,] _move_side = new int[17,14];
  private int[] _terrain_mod = new int[20];
  private int[] _hexside_mod = new int[17];
  private int[] _bridge = new int[2];
  private int[] _air_available = new int[2];
  private int[] _rail_capacity = new int[2];
  private int[] _counterbattery = new int[2];
  private int[] _air_interdiction = new int[2];
  private int[] _air_interception = new int[2];
  private int[] _sam_interception = new int[2];
  private int[] _recover = new int[2];
  private int[] _stockpile = new int[2];
  private int[] _setting_up = new int[2];
  private int[] _indirect_mod = new int[2];
  private int[] _stockpiled_fire = new int[2];
  private int[] _dust_spotting = new int[2];
  private int[] _breakdown = new int[2];
  private int[] _air_limitation = new int[5];
  private int[] _deception_range = new int[2];
  private int[] _deception_effect = new int[2];
  private int[] _deception_damage = new int[2];
  private int[] _deception_detect = new int[2];
  private int[] _pontoon_wait = new int[2];
  private int[] _air_strike_hex = new int[2];
  private int[] _electronic_war = new int[2];
  private int[] _air_drop_loss = new int[2];
  private int[] _frozen_penalty = new int[2];
  private double[] _nuke_factor = new double[2];
}

/// <summary>
/// Records a deception site by index, hex and deployed flag. The constructor copies the hex into
/// its own HexCoor through Set, and the properties are read-only.
/// </summary>
public class DeceptionLoc {
  public DeceptionLoc(int index, HexCoor hex, bool is_deployed) {
    _index = index;
    _hex.Set(hex);
    _is_deployed = is_deployed;
  }

  public int Index { get { return _index; } }
  public HexCoor Hex { get { return _hex; } }
  public bool IsDeployed { get { return _is_deployed; } }
  
  private int _index;
  private bool _is_deployed;
  private HexCoor _hex = new HexCoor(-1, -1);
}

/// <summary>
/// Holds a firing unit's hex and tag. The constructor copies the location through Set, while the
/// Location setter assigns the given value directly.
/// </summary>
public class Shooter {
  public Shooter(HexCoor location, int tag) {
    _location.Set(location);
    _tag = tag;
  }

  public HexCoor Location {
    get {return _location;}
    set {_location = value;}
  }

  public int Tag {
    get {return _tag;}
    set {_tag = value;}
  }

  private int _tag;
  private HexCoor _location = new HexCoor(-1, -1);
}

/// <summary>
/// Lists air units with a date and an availability flag. The second constructor stores the caller's
/// List object itself, so Read's Clear and Add also change the caller's list.
/// </summary>
public class AirAvail {
  public AirAvail() {
    _air_units = new List<UnitItem>();
    _when = new Date();
    _is_available = true;
  }
  
  public AirAvail(List<UnitItem> air_units, Date when, bool is_available) {
    _air_units = air_units;
    _when = when;
    _is_available = is_available;
  }

  public List<UnitItem> AirUnits {get {return _air_units;}}
  public Date When {get {return _when;}}
  public bool IsAvailable {get {return _is_available;}}

  // Get the side of the air units

  public SideValue Side() {
    try {
      UnitItem air = _air_units[0];
      return air.Side();
    } catch {
      return SideValue.XNoSide;
    }
  }

  // Load from the file

  public bool Read(TextReader istr, OB oob) {
    // Load the air unit list

    if(!StreamIO.Read(istr, out int count))
      return false;

    // The format is a count, that many unit indices, a Date and then an int flag. A failure
    // partway leaves the list partly refilled.
    _air_units.Clear();

    for(int i = 0; i < count; ++i) {
      if(!StreamIO.Read(istr, out int n))
        return false;

      // Each stored index is resolved through the OB, and an index that maps to nothing or to a
      // non-unit item fails the whole read.
      Item item = oob.FromIndex(n);

      if(item == null || !item.IsUnit())
        return false;

      UnitItem unit = (UnitItem) item;
      _air_units.Add(unit);
    }

    if(!_when.Read(istr))
      return false;

    if(!StreamIO.Read(istr, out int val))
      return false;

    _is_available = val != 0;
    
    return true;
  }

  // Save to the file

  public bool Write(TextWriter ostr) {
    // Writes in Read's order as space-separated tokens: count, unit indices, date, then 1 or 0. No
    // trailing newline is written.
    ostr.Write(_air_units.Count);

    foreach(UnitItem unit in _air_units) {
      ostr.Write(' ');
      ostr.Write(unit.Index);
    }

    ostr.Write(' ');
    _when.Write(ostr);
    ostr.Write(' ');
    ostr.Write(_is_available ? 1 : 0);
    return true;
  }

  private List<UnitItem> _air_units;
  private Date _when;
  private bool _is_available;
}

/// <summary>
/// Reinforcement group with bit flags. XSpecialReinf is 15 and combines the four delivery modes,
/// leaving out XOnceDaily (16) and XInfiltrationReinf (32). NumberReinfFlags counts the six flag
/// constants.
/// </summary>
public class Reinforce {
  public const uint XParaReinf = 1;
  public const uint XGliderReinf = 2;
  public const uint XAmphibReinf = 4;
  public const uint XHelicopterReinf = 8;
  public const uint XOnceDaily = 16;
  public const uint XInfiltrationReinf = 32;
  public const int NumberReinfFlags = 6;
  public const uint XSpecialReinf =
    XParaReinf | XGliderReinf | XAmphibReinf | XHelicopterReinf;
  /// <summary>
  /// Protection is not set here, so it starts at the int default of 0.
  /// </summary>
  public Reinforce() {
    _unit_list = new List<Counter>();
    _scatter = 0;
    _flags = 0;
    _location = new HexCoor(-1, -1);
  }

  /// <summary>
  /// The list and location objects given here are stored as they are.
  /// </summary>
  public Reinforce(List<Counter> unit_list, int protect, int scatter, uint flags, HexCoor location) {
    _unit_list = unit_list;
    _protect = protect;
    _scatter = scatter;
    _flags = flags;
    _location = location;
  }

  public List<Counter> UnitList {
    get {return _unit_list;}
    set {_unit_list = value;}
  }

  public int Protection {
    get {return _protect;}
    set {_protect = value;}
  }

  public int Scatter {
    get {return _scatter;}
    set {_scatter = value;}
  }

  public uint Flags {
    get {return _flags;}
    set {_flags = value;}
  }

  /// <summary>
  /// True when any bit of flag is set, so HasFlag(XSpecialReinf) holds for any single delivery
  /// mode. For example, flags 5 (para plus amphibious) gives 5 &amp; 15 = 5.
  /// </summary>
  public bool HasFlag(uint flag) {
    return (_flags & flag) != 0;
  }

  public HexCoor Location {
    get {return _location;}
    set {_location = value;}
  }

  // Get the side of the reinforcements

  public SideValue Side() {
    // The side comes from the first counter's unit. An empty list or a null Unit throws, the
    // exception is caught and XNoSide is returned.
    try {
      Counter counter = _unit_list[0];
      UnitItem unit = counter.Unit;
      return unit.Side();
    } catch {
      return SideValue.XNoSide;
    }
  }

  // Load from the file

  public bool Read(TextReader istr, OB oob, int version) {
    _unit_list.Clear();

    // The header order is protection, scatter, flags, location, then the counter count, matching
    // Write. A bad token in any of them stops the read.
    if(!StreamIO.Read(istr, out _protect) || !StreamIO.Read(istr, out _scatter) ||
      !StreamIO.Read(istr, out _flags) || !_location.Read(istr) || !StreamIO.Read(istr, out int count))
      return false;

    for(int i = 0; i < count; i++) {
      Counter counter = new Counter(null);

      // The file version is passed through so each Counter can parse its own layout.
      if(!counter.Read(istr, oob, version))
        return false;

      // A counter whose unit did not resolve is rejected, because Side and later code reach the
      // unit through Counter.Unit.
      if(counter.Unit == null)
        return false;

      _unit_list.Add(counter);
    }

    return true;
  }

  // Save to the file

  public bool Write(TextWriter ostr) {
    // Writes in the exact order Read expects. Each counter goes on its own line, indented by four
    // spaces, after the count.
    ostr.Write(_protect);
    ostr.Write(' ');
    ostr.Write(_scatter);
    ostr.Write(' ');
    ostr.Write(_flags);
    ostr.Write(' ');

    _location.Write(ostr);
    ostr.Write(' ');

    ostr.Write(_unit_list.Count);

    foreach(Counter counter in _unit_list) {
      ostr.Write("\n    ");
      counter.Write(ostr);
    }

    return true;
  }

  private List<Counter> _unit_list;
  private int _protect;
  private int _scatter;
  private uint _flags;
  private HexCoor _location;
}
