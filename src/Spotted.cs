/*
 * Works out, for every hex of a Width by Height map, how much each side has spotted it, storing
 * the result through SpotSet. FindSpotted is the full pass: it clears all spotted state, looks
 * from the current side's hexes both ways through line of sight, and lets the other side's hexes
 * be revealed by random counter-battery and dust rolls or by patrols. Hexes held by no side but
 * carrying InterestingHexFlags are then checked from every occupied hex. UpdateSpotted snapshots
 * the old values before that pass, and UpdateSpottedHex reveals single hexes between passes and
 * records them in _updated. HasObserver looks for a counter that can observe fire against a target
 * hex.
 */
using System;
using Clash;


public class Spotted : Sight
{
    const uint DustHex = 0x20000000;
    const uint InterestingHexFlags = 0x032200FF;

    /// <summary>
    /// _old_spot0 holds the Allied value and _old_spot1 the Axis value, as SetOldSpot last copied
    /// them; both are empty until AllocateAll sizes them.
    /// </summary>
    Matrix<SpottedValue> _old_spot0 = new Matrix<SpottedValue>(0, 0);
    Matrix<SpottedValue> _old_spot1 = new Matrix<SpottedValue>(0, 0);
    /// <summary>
    /// Set by UpdateSpottedHex for each hex it newly revealed, and reset to false on every hex by
    /// UpdateSpotted.
    /// </summary>
    Matrix<bool> _updated = new Matrix<bool>(0, 0);

    /// <summary>
    /// Runs from the constructor and again after ReadModuleData, so the grids match the size of the
    /// map that was loaded.
    /// </summary>
    void AllocateAll()
    {
        _old_spot0.Size(Width, Height);
        _old_spot1.Size(Width, Height);
        _updated.Size(Width, Height);
        for (int x=0; x<Width; x++) {
            for (int y=0; y<Height; y++) {
                _old_spot0[x,y] = SpottedValue.SpottedNo;
                _old_spot1[x,y] = SpottedValue.SpottedNo;
                _updated[x,y] = false;
            }
        }
    }

	/// <summary>
	/// Passes immediate=true, so the reset takes effect at once for both sides and does not wait
	/// for CopySpotted.
	/// </summary>
	void ClearSpotted()
	{
		HexCoor hex = new HexCoor(-1, -1);
		for (int x=0; x<Width; x++) {
			for (int y=0; y<Height; y++) {
				hex.Set(x, y);
				SpotSet(hex, SideValue.XAlliedSide, SpottedValue.SpottedNo, true);
				SpotSet(hex, SideValue.XAxisSide, SpottedValue.SpottedNo, true);
				DelHexFlag(hex, XSpottedHex);
			}
		}
	}

	protected override bool ReadModuleData()
	{
		bool result = base.ReadModuleData();
		AllocateAll();
		return result;
	}

	public Spotted(Clash.FileOpener file_open):
		base(file_open)
	{
		AllocateAll();
	}

    #region Spotted()

	public void FindSpotted()
	{
		ClearSpotted();
		// AllBlock is true for the whole scan. The SpotSet calls in it pass immediate=false, and
		// CopySpotted runs only after the scan ends.
		AllBlock = true;
		SideValue side = Now.CurrentSide();
		SideValue other = Misc.OtherSide(side);
		HexCoor hex = new HexCoor(-1, -1);
		for (int x=0; x<Width; x++) {
			for (int y=0; y<Height; y++) {
				hex.Set(x, y);
				// A current-side hex checks sight in both directions. An enemy hex is always seen
				// by its own side and then faces the random reveal checks.
				if( TopSide(hex) == side )
					CheckSpotted(hex, false);
				else if( TopSide(hex) == other ) {
					SpotSet(hex, other, SpottedValue.SpottedYes, false);
					CheckBattery(hex);
					CheckDust(hex);
					CheckPatrol(hex);
				}
				else if( InterestingHex(hex) )
					CheckSomething(hex, false);
			}
		}
		AllBlock = false;
		CopySpotted();
	}

	/// <summary>
	/// For each enemy-topped hex in the visibility box that has LOS, a side with a spotter gets
	/// SpottedYes. Otherwise SpottedNo is raised only to SpottedUnknown, and an existing Yes or
	/// Unknown is kept.
	/// </summary>
	public void CheckSpotted(HexCoor from, bool immediate=true)
	{
		SideValue from_side = TopSide(from);
		SideValue other = Misc.OtherSide(from_side);
		bool has_spotter = HasSpotter(from);

		SpotSet(from, from_side, SpottedValue.SpottedYes, immediate);

		int v = Visibility();
		int min_x;
		int max_x;
		int min_y;
		int max_y;
		MakeBox(from, v, out min_x, out max_x, out min_y, out max_y);
		HexCoor to = new HexCoor(-1, -1);
		for (int x=min_x; x<=max_x; x++) {
			for (int y=min_y; y<=max_y; y++) {
				to.Set(x, y);
				if( TopSide(to) == other ) {
					bool enemy_spotter = HasSpotter(to);
					if( GoodLOS(from, to) ) {
						if( enemy_spotter )
							SpotSet(from, other, SpottedValue.SpottedYes, immediate);
						else if( IsSpotted(from, other) == SpottedValue.SpottedNo )
							SpotSet(from, other, SpottedValue.SpottedUnknown, immediate);
						if( has_spotter )
							SpotSet(to ,from_side, SpottedValue.SpottedYes, immediate);
						else if( IsSpotted(to, from_side) == SpottedValue.SpottedNo )
							SpotSet(to, from_side, SpottedValue.SpottedUnknown, immediate);
					}
				}
			}
		}
	}

	/// <summary>
	/// Scans the whole map rather than a visibility box. It skips the LOS test once that side
	/// already has SpottedYes on from.
	/// </summary>
	public void CheckSomething(HexCoor from, bool immediate=true)
	{
		HexCoor to = new HexCoor(-1, -1);
		for (int x=0; x<Width; x++) {
			for (int y=0; y<Height; y++) {
				to.Set(x, y);
				SideValue side = TopSide(to);
				if( side != SideValue.XNoSide
				&& IsSpotted(from, side) != SpottedValue.SpottedYes
				&& GoodLOS(from, to) )
					SpotSet(from, side, SpottedValue.SpottedYes, immediate);
			}
		}
	}

	public void UpdateSpottedHex(HexCoor from)
	{
		if( IsSpotted(from) != SpottedValue.SpottedYes ) {
			SideValue from_side = TopSide(from);
			SideValue other = Misc.OtherSide(from_side);
			// When OtherSide gives XNoSide, the current side is taken as the observer.
			if( other == SideValue.XNoSide )
				other = Now.CurrentSide();
			if( CanBeSpotted(from, other) ) {
				SpotSet(from, other, SpottedValue.SpottedYes, true);
				_updated[from.X, from.Y] = true;
			}
		}
	}

	/// <summary>
	/// Returns at the first hex in the box that is owned by side, has a spotter and has LOS through
	/// GoodLOSI. ClearBlock runs only after a failed LOS test.
	/// </summary>
	public bool CanBeSpotted(HexCoor from, SideValue side)
	{
		int v = Visibility();
		int min_x;
		int max_x;
		int min_y;
		int max_y;
		MakeBox(from, v, out min_x, out max_x, out min_y, out max_y);

		HexCoor to = new HexCoor(-1, -1);
		for (int x=min_x; x<=max_x; x++) {
			for (int y=min_y; y<=max_y; y++) {
				to.Set(x, y);
				if (TopSide(to) == side && HasSpotter(to)) {
					if (false != GoodLOSI(from, to, false))
						return true;
					ClearBlock();
				}
			}
		}
		return false;
	}

	public void UpdateSpotted()
	{
		// SetOldSpot must come first, because FindSpotted clears every value before rebuilding it.
		SetOldSpot();
		FindSpotted();
		HexCoor hex = new HexCoor(-1, -1);
		for (int x=0; x<Width; x++) {
			for (int y=0; y<Height; y++) {
				hex.Set(x, y);
				_updated[x, y] = false;
			}
		}
	}

	public void SetOldSpot()
	{
		HexCoor hex = new HexCoor(-1, -1);
		for (int x=0; x<Width; x++) {
			for (int y=0; y<Height; y++) {
				hex.Set(x, y);
				_old_spot0[x, y] = IsSpotted(hex, SideValue.XAlliedSide);
				_old_spot1[x, y] = IsSpotted(hex, SideValue.XAxisSide);
			}
		}
	}

	/// <summary>
	/// Any counter without XFortHex counts as a spotter, so an empty hex, or one holding only such
	/// counters, has none.
	/// </summary>
	public bool HasSpotter(HexCoor hex)
	{
		foreach (Counter ctr in Counters(hex)) {
			if( !ctr.HasFlag(XFortHex) )
				return true;
		}
		return false;
	}

	public bool VisibleLocation(HexCoor hex, SideValue side=SideValue.XNoSide)
	{
		// With no side given, the side opposing the hex's top side is the one tested.
		if( side == SideValue.XNoSide )
			side = Misc.OtherSide(TopSide(hex));
		return IsSpotted(hex, side) == SpottedValue.SpottedYes || CanBeSpotted(hex, side);
	}

	public bool HasObserver(Counter firing, HexCoor to)
	{
		bool detached;
		return HasObserver(firing, to, out detached);
	}

	public bool HasObserver(Counter firing, HexCoor to, out bool detached)
	{
		// The target already carrying XSpottedHex ends the search at once with detached false.
		// Otherwise each firing-side hex with an observer and LOS sets the result, and an observer
		// that is not detached returns at once.
		detached = true;
		if( HasHexFlag(to, XSpottedHex) ) {
			detached = false;
			return true;
		}

		SideValue firing_side = firing.Side();
		Item firing_org = HQOrg(firing, false);
		int v = Visibility();
		int min_x;
		int max_x;
		int min_y;
		int max_y;
		bool has_observer = false;
		MakeBox(to, v, out min_x, out max_x, out min_y, out max_y);
		HexCoor from = new HexCoor(-1, -1);
		for (int x=min_x; x<=max_x; x++) {
			for (int y=min_y; y<=max_y; y++) {
				from.Set(x, y);
				detached = true;
				if( TopSide(from) == firing_side )
					if( HasObserver(from, firing_org, ref detached) ) {
						if( false != GoodLOSI(from, to, false) ) {
							has_observer = true;
							if( !detached )
								return true;
						}
						ClearBlock();
					}
			}
		}
		return has_observer;
	}

	/// <summary>
	/// Returns true with detached set to false at the first observer whose counter lacks
	/// XSpottedHex. If the observers found all carry that flag, it returns true and leaves detached
	/// untouched.
	/// </summary>
	bool HasObserver(HexCoor hex, Item org, ref bool detached)
	{
		bool has_spotter = false;
		foreach (Counter ctr in Counters(hex)) {
			if( IsObserver(ctr, org) ) {
				has_spotter = true;
				if( !ctr.HasFlag(XSpottedHex) ) {
					detached = false;
					return true;
				}
			}
		}
		return has_spotter;
	}

	/// <summary>
	/// Forts and partisan units never observe. A null org accepts any other counter, otherwise
	/// IsAbove(org, counter) must hold.
	/// </summary>
	public bool IsObserver(Counter counter, Item org)
	{
		UnitItem unit = counter.Unit;

		return !counter.HasFlag(XFortHex)
			&& unit.Type != TypeValue.XPartisanType
			&& (org == null || IsAbove(org, counter))
			;
	}

	/// <summary>
	/// Each flagged counter gets one roll and loses XCongestionHex whether or not it succeeds. A
	/// success sets XSpottedHex, which makes CounterBattery fail on every later roll for this hex.
	/// </summary>
	public void CheckBattery(HexCoor hex)
	{
		SideValue other = Misc.OtherSide(TopSide(hex));
		foreach (Counter ctr in Counters(hex)) {
			if( ctr.HasFlag(XCongestionHex) ) {
				if( CounterBattery(ctr, hex) ) {
					if( IsSpotted(hex, other) == SpottedValue.SpottedNo )
						SpotSet(hex, other, SpottedValue.SpottedUnknown, false);
					AddHexFlag(hex, XSpottedHex);
				}
				ctr.DelFlag(XCongestionHex);
			}
		}
	}

	public bool CounterBattery(Counter counter, HexCoor hex)
	{
		if( HasHexFlag(hex, XSpottedHex) )
			return false;
		// Worked example: dist 2, Strength 5, MaxRoad 50 and Counterbattery 80 give p = 0.5 × 50 /
		// 50 × 0.8 = 0.4.
		int dist = EnemyRange(hex, 10);
		if( dist > 10 )
			return false;

		double p = 1.0 / dist; // probablity of spotting; distance directly effects it

		int str = counter.Strength;
		p = p * (10.0 * str) / _pdata.MaxRoad(); // strength effects is too!

		// Chance modified by enemy skill.
		SideValue other = Misc.OtherSide(counter.Side());
		p = p * _pdata.Counterbattery(other) / 100.0;

		return Misc.random() < p;
	}

	void CheckPatrol(HexCoor hex)
	{
		SideValue side = TopSide(hex);
		SideValue other = Misc.OtherSide(side);
		// Only a hex not already SpottedYes for the other side is tested, and a patrol within
		// range 2 raises it to SpottedYes.
		if( IsSpotted(hex, other) != SpottedValue.SpottedYes )
			if( HasPatrolInRange(hex, side, 2) )
				SpotSet(hex, other, SpottedValue.SpottedYes, false);
	}

	public void CheckDust(HexCoor hex)
	{ 
		SideValue other = Misc.OtherSide(TopSide(hex));
		// Follows the pattern of CheckBattery, using DustHex and DustSpotting: one roll per
		// flagged counter, then the flag is removed.
		foreach (Counter ctr in Counters(hex)) {
			if( ctr.HasFlag(DustHex) ) {
				if( DustSpotting(ctr, hex) ) {
					if( IsSpotted(hex, other) == SpottedValue.SpottedNo )
						SpotSet(hex, other, SpottedValue.SpottedUnknown, false);
					AddHexFlag(hex, XSpottedHex);
				}
				ctr.DelFlag(DustHex);
			}
		}
	}

	public bool DustSpotting(Counter counter, HexCoor hex)
	{
		if( HasHexFlag(hex, XSpottedHex) )
			return false;
		else if( !IsDaytime() )
			return false;
		else if( Condition != ConditionValue.XNormalCond )
			return false;
		else {
			// The range doubles visibility, so a visibility of 3 allows enemies up to 6 hexes
			// away, and an enemy at distance 3 starts p at 1/3.
			int range = 2 * Visibility();
			int dist = EnemyRange(hex, range);
			if( dist > range )
				return false;
			// Probability of spotting, according to the distance:
			double p = 1.0 / dist;
			// Unit strength also effects it.
			int str = counter.Strength;
			p = p * (10.0 * str) / _pdata.MaxRoad();
		    // Chance modified by enemy skill.
			SideValue other = Misc.OtherSide(counter.Side());
			p = p * _pdata.DustSpotting(other) / 100.0;
			return Misc.random() < p;
		}
	}

	public bool InterestingHex(HexCoor hex)
	{
		// Passes the whole InterestingHexFlags mask to HasHexFlag in one call.
		return HasHexFlag(hex, InterestingHexFlags);
	}

    #endregion // Spotted()

}
