/*
 * Tracks what each side has spotted, how steady its units are, and whether one hex can see
 * another, in one inheritance chain. Unknown marks hexes as spotted or only half-known under the
 * recon-spotting and fog-of-war options. Fatigue derives a morale number from unit quality and
 * counter flags, rolls against it, and steps counters into and out of disruption. Sight decides
 * whether a line of sight between two hexes is clear: GoodLOSI picks a walker by the hexes'
 * relative position, and every walker tests terrain height, units and dike hex sides against the
 * sight line through shared helper methods. In explain mode a failure records the blocking hex in
 * _block and a message in _desc, which GoodLOSX and LOSDescription hand back; ClearBlock resets
 * the hex before each explained check and on loading a game or starting a phase.
 */
using System.IO;

public class Unknown : Count
{
	public Unknown(Clash.FileOpener file_open)
		: base(file_open)
	{
	}

	/// <summary>
	/// Defaults to the current side. Under the recon-spotting option, with the opposing side in fog
	/// of war, a hex this side has not spotted becomes only SpottedUnknown, and a hex already
	/// spotted or unknown is left alone; in every other case the hex is marked fully spotted.
	/// </summary>
	public void MakeUnknown(HexCoor hex, SideValue side = SideValue.XNoSide)
	{
		if (side == SideValue.XNoSide) {
			side = Now.CurrentSide();
		}
		SideValue other = Misc.OtherSide(side);
		if (HasOption(XOptReconSpotting) && IsFOW(other)) {
			if (SpottedValue.SpottedNo == IsSpotted(hex, side)) {
				SpotSet(hex, side, SpottedValue.SpottedUnknown, true);
			}
		}
		else {
			SpotSet(hex, side, SpottedValue.SpottedYes, true);
		}
	}

	/// <summary>
	/// Applies MakeUnknown to each neighbouring hex whose top side is the opponent of side, so
	/// adjacent hexes held by the opponent get marked.
	/// </summary>
	public void MakeAllUnknown(HexCoor hex, SideValue side = SideValue.XNoSide)
	{
		if (side == SideValue.XNoSide) {
			side = Now.CurrentSide();
		}
		SideValue other = Misc.OtherSide(side);
		// Steps through the directions with Direction.Next, starting at UpDir, until it yields
		// NoDir.
		for (DirectionValue dir = DirectionValue.UpDir;
				 DirectionValue.NoDir != dir;
				 dir = Direction.Next(dir))
		{
			// A false result from IsHex skips that direction; otherwise _thex holds the neighbour
			// for the side test and the MakeUnknown call.
			if (this.IsHex(dir, hex, ref _thex) && TopSide(_thex) == other) {
				MakeUnknown(_thex, side);
			}
		}
	}

	/// <summary>
	/// Scratch coordinate reused by MakeAllUnknown for each neighbour, so it carries no meaning
	/// between calls.
	/// </summary>
	private HexCoor _thex = new HexCoor(-1, -1);
}

public class Fatigue : Unknown
{
	public Fatigue(Clash.FileOpener file_open)
		: base(file_open)
	{
	}

	/// <summary>
	/// Morale starts from unit quality, loses points for each penalty and is clamped at 0. Example:
	/// quality 5, fatigue 300, low ammo and disrupted gives 5 - 4 - 1 - 1 = -1, returned as 0.
	/// is_rally only changes the disruption penalty.
	/// </summary>
	public int Morale(Counter counter, HexCoor hex,
																	 bool is_rally = false)
	{
		UnitItem unit = counter.Unit;
		int result = unit.Quality;
		// Fatigue of exactly 300 costs 4 and replaces the FatigueLevel penalty instead of adding
		// to it.
		if (300 == counter.Fatigue) {
			result -= 4;
		}
		else {
			switch (FatigueLevel(counter)) {
			case FatigueValue.XMedFatigue:
				result -= 1;
				break;
			case FatigueValue.XHighFatigue:
				result -= 2;
				break;
			}
		}
		if (counter.HasFlag(Counter.XLowAmmo)) {
			result -= 1;
		}
		if (counter.HasFlag(Counter.XDisrupted)) {
			// During a rally a disrupted unit of quality 1 or less escapes this point; any other
			// disrupted unit loses it.
			if (!is_rally || unit.Quality > 1) {
				result -= 1;
			}
		}
		if (counter.HasFlag(XVacatedHex)) {
			result -= 1;
		}
		// The spotted-hex penalty counts only when Misc.IsOlder() holds.
		if (Misc.IsOlder() && counter.HasFlag(XSpottedHex)) {
			result -= 1;
		}
		// The WMD flag test is made only for hexes on the map.
		if (OnMap(hex) && HasHexFlag(hex, XWMDFlags)) {
			result -= 1;
		}
		if (result < 0) {
			result = 0;
		}
		return result;
	}

	/// <summary>
	/// Marks the counter as having fired and active after applying the given fatigue.
	/// </summary>
	public void FiredFatigue(Counter counter, int fatigue)
	{
		ApplyFatigue(counter, fatigue);
		counter.AddFlag(Counter.XHasFired);
		counter.AddFlag(Counter.XActive);
	}

	public void AssaultFatigue(Counter counter, int fatigue,
																							bool attackers)
	{
		// Attackers take double fatigue: a cost of 10 becomes 20 for them and stays 10 for
		// defenders. Either way the counter is marked as having assaulted, moved and been active.
		int factor = attackers ? 2 : 1;
		ApplyFatigue(counter, factor * fatigue);
		counter.AddFlag(Counter.XHasAssaulted);
		counter.AddFlag(Counter.XHasMoved);
		counter.AddFlag(Counter.XActive);
	}

	/// <summary>
	/// Rolls Misc.DieRoll(6) and passes when the roll does not exceed Morale with the rally
	/// exemption; MoralePass below makes the same roll without it.
	/// </summary>
	public bool RallyPass(Counter counter, HexCoor hex)
	{
		return Misc.DieRoll(6) <= Morale(counter, hex, true);
	}

	public bool MoralePass(Counter counter, HexCoor hex)
	{
		return Misc.DieRoll(6) <= Morale(counter, hex, false);
	}

	/// <summary>
	/// Moves a counter one step further into disruption and returns whether the change should be
	/// shown. It returns false and changes nothing when the counter is already disrupted but cannot
	/// go further (fatigue not 300, or naval).
	/// </summary>
	public bool ToDisrupted(Counter counter)
	{
		UnitItem unit = counter.Unit;
		SideValue side = unit.Side();
		// A counter not yet disrupted is disrupted; one already disrupted with fatigue
		// 300, not naval, goes a step further instead.
		if (!counter.HasFlag(Counter.XDisrupted)) {
			counter.AddFlag(Counter.XDisrupted);
		}
		else if (counter.HasFlag(Counter.XDisrupted) && 300 == counter.Fatigue
			 && ClassValue.XNavalClass != unit.Class) {
			// The further step drops XDisrupted, sets XFortHex, and clears patrolling and
			// XPersistentHex; engineers also lose XClearedHex.
			counter.DelFlag(Counter.XDisrupted);
			counter.AddFlag(XFortHex);
			counter.DelXFlag(Counter.XXPatrolling);
			if (TypeValue.XEngineerType == unit.Type) {
				counter.DelFlag(XClearedHex);
			}
			counter.DelFlag(XPersistentHex);
		}
		else {
			return false;
		}
		// Both successful branches clear the attacking scratch flag and XBridgeDamageHex.
		counter.DelScratch(Counter.XAttacking);
		counter.DelFlag(XBridgeDamageHex);
		// Only a counter that was just disrupted by the first branch reaches this test with
		// XDisrupted set. With delayed disruption on, it is marked delayed and the result reports
		// it only when its own side is not under fog of war.
		if (HasOption(XOptDelayedDisrupt)
			 && counter.HasFlag(Counter.XDisrupted)) {
			counter.AddXFlag(Counter.XXDelayDisrupt);
			return !IsFOW(side);
		}
		return true;
	}

	/// <summary>
	/// Reverses one step of ToDisrupted: a disrupted counter becomes undisrupted; otherwise
	/// XFortHex is cleared and the counter drops back to disrupted. A counter carrying neither flag
	/// also ends up disrupted.
	/// </summary>
	public void FromDisrupted(Counter counter)
	{
		if (counter.HasFlag(Counter.XDisrupted)) {

			counter.DelFlag(Counter.XDisrupted);
		}
		else {
			counter.DelFlag(XFortHex);
			counter.AddFlag(Counter.XDisrupted);
		}
	}

	/// <summary>
	/// True for a disrupted counter unless the disruption is marked delayed and its side is under
	/// fog of war, matching what ToDisrupted reported.
	/// </summary>
	public bool ReportDisrupted(Counter counter)
	{
		UnitItem unit = counter.Unit;
		SideValue side = unit.Side();
		return counter.HasFlag(Counter.XDisrupted)
			 && (!counter.HasXFlag(Counter.XXDelayDisrupt)
			|| !IsFOW(side));
	}
}

public class Sight : Fatigue
{

	private const string MsgNightTurns =
		 "Cannot see more than one hex during night turns";
	private const string MsgMaxDusk =
		 "Maximum visibility during dawn and dusk turns exceeded";
	private const string MsgMaxVisible = "Range exceeds maximum visibility";
	private const string MsgNoUnits = "No units in hex to look from";
	private const string MsgLookOther = "Cannot look using units from other side";
	private const string MsgTerrain = "Line-Of-Sight is blocked by terrain";
	private const string MsgUnits = "Line-Of-Sight is blocked by units";
	private const string MsgFailure = "Failure of general LOS algorithm";

	/// <summary>
	/// Failure message of the most recent explained check. Only explained failures write it, so a
	/// later success leaves the old text in place.
	/// </summary>
	private string _desc = "";
	/// <summary>
	/// Hex that blocked the most recent explained check, or (-1,-1) after ClearBlock.
	/// </summary>
	private HexCoor _block = new HexCoor(-1,-1);
	/// <summary>
	/// Scratch coordinate shared by the walkers and CheckCornerBlocked. CheckCornerBlocked
	/// overwrites it, so no caller may rely on its value across that call.
	/// </summary>
	private HexCoor _hex = new HexCoor(-1,-1);
	/// <summary>
	/// GeneralLOS keeps its current hex here and the next hex in _tto.
	/// </summary>
	private HexCoor _thex = new HexCoor(-1, -1);
	private HexCoor _tto = new HexCoor(-1, -1);
	/// <summary>
	/// When set, any hex with units counts toward unit blocking, not only hexes for which
	/// ForcesInHex is true.
	/// </summary>
	private bool _all_block;
	/// <summary>
	/// Set by GoodLOSI for each check; while false, no helper records _block or _desc.
	/// </summary>
	private bool _explain;

	/// <summary>
	/// Walks straight down one column from the source to just before the target; every Check helper
	/// returns true for a clear view and false for a block. Each hex after the source is tested for
	/// terrain and units. A dike on its lower side (unless the next hex is the target) or its upper
	/// side (unless the previous hex is the source) also blocks, so each boundary is checked from
	/// both neighbours.
	/// </summary>
	private bool DownLOS(int xfrom, int yfrom, int yto, int range, int elevation)
	{
		HexCoor from = new HexCoor(xfrom, yfrom);
		HexCoor hex = new HexCoor(-1, -1);
		for (int y = yfrom; y < yto; y++) {
			hex.Set(xfrom, y);
			if (y != yfrom && !CheckBlocked(from, hex, range, elevation)) {
				return false;
			}
			if (y != yfrom && (y + 1) != yto &&
				 !CheckSideBlocked(from, hex, range, elevation, DirectionValue.DownDir)) {
				return false;
			}
			if (y != yfrom && (y - 1) != yfrom &&
				 !CheckSideBlocked(from, hex, range, elevation, DirectionValue.UpDir)) {
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Mirror of DownLOS for a target higher in the same column, walking y downward.
	/// </summary>
	private bool UpLOS(int xfrom, int yfrom, int yto, int range, int elevation)
	{
		HexCoor from = new HexCoor(xfrom, yfrom);
		HexCoor hex = new HexCoor(-1, -1);
		for (int y = yfrom; y > yto; y--) {
			hex.Set(xfrom, y);
			if (y != yfrom && !CheckBlocked(from, hex, range, elevation)) {
				return false;
			}
			if (y != yfrom && (y - 1) != yto &&
				 !CheckSideBlocked(from, hex, range, elevation, DirectionValue.UpDir)) {
				return false;
			}
			if (y != yfrom && (y + 1) != yfrom &&
				 !CheckSideBlocked(from, hex, range, elevation, DirectionValue.DownDir)) {
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Walks left along the source's row to just before the target. On odd steps the sight line
	/// runs along the edge between the row hex and a partner one row up or down, so there the row
	/// hex blocks only together with its partner; on even steps it blocks alone. Example: from x=6,
	/// x=5 is odd and pairs with row y+1, while x=4 is tested alone.
	/// </summary>
	private bool LeftLOS(int xfrom, int yfrom, int xto, int range, int elevation)
	{
		HexCoor from = new HexCoor(xfrom, yfrom);
		HexCoor hex = new HexCoor(-1, -1);
		for (int x = xfrom; x != xto; x--) {
			hex.Set(x, yfrom);
			bool cur = false;
			if (x != xfrom && !CheckBlocked(from, hex, range, elevation)) {
				cur = true;
			}
			// cur records a blocked row hex; on an odd step it ends the walk only if the partner
			// also blocks.
			if ((xfrom-x)%2==1) {
				int y2;
				if (0==x%2) {
					y2 = yfrom-1;
				}
				else {
					y2 = yfrom+1;
				}
				_hex.Set(x, y2);
				// A partner outside rows 0..Height-1 is skipped, so an odd step with a blocked row
				// hex goes on to the side and corner checks.
				if (0<=y2 && y2<Height) {
					if (cur && !CheckBlocked(from, _hex, range, elevation)) {
						return false;
					}
				}
			}
			else if (cur) {
				return false;
			}
			// On even steps past the source, each pair of left or right hex sides blocks only when
			// both sides hold blocking dikes.
			if (x != xfrom && (xfrom-x)%2==0) {
				if (!CheckSidesBlocked(from, hex, range, elevation,
											 DirectionValue.UpLeftDir, DirectionValue.DownLeftDir)) {
					return false;
				}
				if (!CheckSidesBlocked(from, hex, range, elevation,
											 DirectionValue.UpRightDir, DirectionValue.DownRightDir)) {
					return false;
				}
			}
			// On odd steps the corner checks examine the corners shared with the partner row,
			// skipping the corner next to the source and the one next to the target.
			if ((xfrom-x)%2==1 && (x+1) != xfrom &&
				 !CheckCornerBlocked(from, hex, range, elevation,
											 DirectionValue.UpRightDir, DirectionValue.DownRightDir)) {
				return false;
			}
			if ((xfrom-x)%2==1 && (x-1) != xto &&
				 !CheckCornerBlocked(from, hex, range, elevation,
											 DirectionValue.UpLeftDir, DirectionValue.DownLeftDir)) {
				return false;
			}
		}
		// Partial checks above may have recorded a block that did not end the walk, so a
		// successful explained walk resets it.
		if (_explain) {
			ClearBlock();
		}
		return true;
	}

	/// <summary>
	/// Mirror of LeftLOS walking right. Parity is counted from the source, so (xfrom-x)%2==0 still
	/// means an even step, though the value is zero or negative here.
	/// </summary>
	private bool RightLOS(int xfrom, int yfrom, int xto, int range, int elevation)
	{
		HexCoor from = new HexCoor(xfrom, yfrom);
		HexCoor hex = new HexCoor(-1, -1);
		for (int x = xfrom; x < xto; x++) {
			hex.Set(x, yfrom);
			bool cur = false;
			if (x != xfrom && !CheckBlocked(from, hex, range, elevation)) {
				cur = true;
			}
			if ((x-xfrom)%2==1) {
				int y2;
				if (0==x%2) {
					y2 = yfrom-1;
				}
				else {
					y2 = yfrom+1;
				}
				_hex.Set(x, y2);
				if (0<=y2 && y2<Height) {
					if (cur && !CheckBlocked(from, _hex, range, elevation)) {
						return false;
					}
				}
			}
			else if (cur) {
				return false;
			}
			if (x != xfrom && (xfrom-x)%2==0) {
				if (!CheckSidesBlocked(from, hex, range, elevation,
											 DirectionValue.UpLeftDir, DirectionValue.DownLeftDir)) {
					return false;
				}
				if (!CheckSidesBlocked(from, hex, range, elevation,
											 DirectionValue.UpRightDir, DirectionValue.DownRightDir)) {
					return false;
				}
			}
			if ((x-xfrom)%2==1 && (x-1) != xfrom &&
				 !CheckCornerBlocked(from, hex, range, elevation,
											 DirectionValue.UpLeftDir, DirectionValue.DownLeftDir)) {
				return false;
			}
			if ((x-xfrom)%2==1 && (x+1) != xto &&
				 !CheckCornerBlocked(from, hex, range, elevation,
											 DirectionValue.UpRightDir, DirectionValue.DownRightDir)) {
				return false;
			}
		}
		if (_explain) {
			ClearBlock();
		}
		return true;
	}

	/// <summary>
	/// Walks the column-by-column chain of hexes at y = yfrom - UpDelta(xfrom, x) toward the upper
	/// right. A chain hex between the ends blocks alone. The hex above the chain in one column and
	/// the hex below it in the next column block only as a pair, carried by last. next and prev
	/// carry the dike results of that upper hex in the same way, to be paired with sides of the
	/// lower hex in the next column.
	/// </summary>
	private bool UpRightLOS(int xfrom, int yfrom, int xto, int range, int elevation)
	{
		HexCoor from = new HexCoor(xfrom, yfrom);
		bool last = false;
		bool next = false;
		bool prev = false;
		for (int x = xfrom; x <= xto; x++) {
			int y = yfrom - Misc.UpDelta(xfrom, x);
			// The lower hex of this column pairs with the upper hex of the previous column that
			// set last.
			_hex.Set(x, y+1);
			if (x != xfrom && (y+1) < Height) {
				if (last && !CheckBlocked(from, _hex, range, elevation)) {
					return false;
				}
			}
			_hex.Set(x, y);
			if (x != xfrom && x != xto &&
				 !CheckBlocked(from, _hex, range, elevation)) {
				return false;
			}
			// last is reset in each column, so a pair never spans more than one column step; the
			// target column never sets it.
			last = false;
			_hex.Set(x, y-1);
			if (x != xto && y>0 && !CheckBlocked(from, _hex, range, elevation)) {
				last = true;
			}
			_hex.Set(x, y+1);
			if ((x-1) > xfrom && (y+1) < Height) {
				if (next && !CheckSideBlocked(from, _hex, range, elevation,
											 DirectionValue.DownLeftDir)) {
					return false;
				}
			}
			if (x < xto && (y+1) < Height) {
				if (prev && !CheckSideBlocked(from, _hex, range, elevation,
											 DirectionValue.UpDir)) {
					return false;
				}
			}
			// Interior chain hexes block through a pair of adjacent sides only when both sides
			// hold blocking dikes.
			if (x != xfrom && x != xto) {
				_hex.Set(x, y);
				if (!CheckSidesBlocked(from, _hex, range, elevation,
											 DirectionValue.DownDir, DirectionValue.DownLeftDir)) {
					return false;
				}
				if (!CheckSidesBlocked(from, _hex, range, elevation,
											 DirectionValue.UpDir, DirectionValue.UpRightDir)) {
					return false;
				}
			}
			next = prev = false;
			_hex.Set(x, y-1);
			if (x != xfrom && x != xto && y>0 &&
				 !CheckSideBlocked(from, _hex, range, elevation,
											 DirectionValue.DownDir)) {
				next = true;
			}
			if ((x+1)<xto && y>0 &&
				 !CheckSideBlocked(from, _hex, range, elevation,
										 DirectionValue.UpRightDir)) {
				prev = true;
			}
		}
		if (_explain) {
			ClearBlock();
		}
		return true;
	}

	/// <summary>
	/// Mirror of UpRightLOS for the downward chain y = yfrom + DownDelta(xfrom, x): the hex below
	/// the chain in one column pairs with the hex above it in the next.
	/// </summary>
	private bool DownRightLOS(int xfrom, int yfrom, int xto, int range, int elevation)
	{
		HexCoor from = new HexCoor(xfrom, yfrom);
		bool last = false;
		bool next = false;
		bool prev = false;
		for (int x = xfrom; x <= xto; x++) {
			int y = yfrom + Misc.DownDelta(xfrom, x);
			_hex.Set(x, y-1);
			if (x != xfrom && y>0) {
				if (last && !CheckBlocked(from, _hex, range, elevation)) {
					return false;
				}
			}
			_hex.Set(x, y);
			if (x != xfrom && x != xto &&
				 !CheckBlocked(from, _hex, range, elevation)) {
				return false;
			}
			last = false;
			_hex.Set(x, y+1);
			if (x != xto && (y+1)<Height &&
				 !CheckBlocked(from, _hex, range, elevation)) {
				last = true;
			}
			_hex.Set(x, y-1);
			if ((x-1) > xfrom && y>0) {
				if (next && !CheckSideBlocked(from, _hex, range, elevation,
											 DirectionValue.UpLeftDir)) {
					return false;
				}
			}
			if (x < xto && y>0) {
				if (prev && !CheckSideBlocked(from, _hex, range, elevation,
											 DirectionValue.DownDir)) {
					return false;
				}
			}
			_hex.Set(x, y);
			if (x != xfrom && x != xto) {
				if (!CheckSidesBlocked(from, _hex, range, elevation,
											 DirectionValue.UpDir, DirectionValue.UpLeftDir)) {
					return false;
				}
				if (!CheckSidesBlocked(from, _hex, range, elevation,
											 DirectionValue.DownDir, DirectionValue.DownRightDir)) {
					return false;
				}
			}
			next = prev = false;
			_hex.Set(x, y+1);
			if (x != xfrom && x != xto && (y+1)<Height &&
				 !CheckSideBlocked(from, _hex, range, elevation,
										 DirectionValue.UpDir)) {
				next = true;
			}
			if ((x+1)<xto && (y+1)<Height &&
				 !CheckSideBlocked(from, _hex, range, elevation,
										 DirectionValue.DownRightDir)) {
				prev = true;
			}
		}
		if (_explain) {
			ClearBlock();
		}
		return true;
	}

	/// <summary>
	/// Mirror of UpRightLOS walking left, with x falling to xto and left and right side directions
	/// swapped.
	/// </summary>
	private bool UpLeftLOS(int xfrom, int yfrom, int xto, int range, int elevation)
	{
		HexCoor from = new HexCoor(xfrom, yfrom);
		bool last = false;
		bool next = false;
		bool prev = false;
		for (int x = xfrom; x >= xto; x--) {
			int y = yfrom - Misc.UpDelta(xfrom, x);
			_hex.Set(x, y+1);
			if (x != xfrom && (y+1) < Height) {
				if (last && !CheckBlocked(from, _hex, range, elevation)) {
					return false;
				}
			}
			_hex.Set(x, y);
			if (x != xfrom && x != xto &&
				 !CheckBlocked(from, _hex, range, elevation)) {
				return false;
			}
			last = false;
			_hex.Set(x, y-1);
			if (x != xto && y>0 && !CheckBlocked(from, _hex, range, elevation)) {
				last = true;
			}
			_hex.Set(x, y+1);
			if ((x+1) < xfrom && (y+1) < Height) {
				if (next && !CheckSideBlocked(from, _hex, range, elevation,
											 DirectionValue.DownRightDir)) {
					return false;
				}
			}
			if (x > xto && (y+1) < Height) {
				if (prev && !CheckSideBlocked(from, _hex, range, elevation,
											 DirectionValue.UpDir)) {
					return false;
				}
			}
			if (x != xfrom && x != xto) {
				_hex.Set(x, y);
				if (!CheckSidesBlocked(from, _hex, range, elevation,
											 DirectionValue.DownDir, DirectionValue.DownRightDir)) {
					return false;
				}
				if (!CheckSidesBlocked(from, _hex, range, elevation,
											 DirectionValue.UpDir, DirectionValue.UpLeftDir)) {
					return false;
				}
			}
			next = prev = false;
			_hex.Set(x, y-1);
			if (x != xfrom && x != xto && y>0 &&
				 !CheckSideBlocked(from, _hex, range, elevation,
											 DirectionValue.DownDir)) {
				next = true;
			}
			if ((x-1)>xto && y>0 &&
				 !CheckSideBlocked(from, _hex, range, elevation,
										 DirectionValue.UpLeftDir)) {
				prev = true;
			}
		}
		if (_explain) {
			ClearBlock();
		}
		return true;
	}

	/// <summary>
	/// Mirror of DownRightLOS walking left, with x falling to xto.
	/// </summary>
	private bool DownLeftLOS(int xfrom, int yfrom, int xto, int range, int elevation)
	{
		HexCoor from = new HexCoor(xfrom, yfrom);
		bool last = false;
		bool next = false;
		bool prev = false;
		for (int x = xfrom; x >= xto; x--) {
			int y = yfrom + Misc.DownDelta(xfrom, x);
			_hex.Set(x, y-1);
			if (x != xfrom && y>0) {
				if (last && !CheckBlocked(from, _hex, range, elevation)) {
					return false;
				}
			}
			_hex.Set(x, y);
			if (x != xfrom && x != xto &&
				 !CheckBlocked(from, _hex, range, elevation)) {
				return false;
			}
			last = false;
			_hex.Set(x, y+1);
			if (x != xto && (y+1)<Height &&
				 !CheckBlocked(from, _hex, range, elevation)) {
				last = true;
			}
			_hex.Set(x, y-1);
			if ((x+1) < xfrom && y>0) {
				if (next && !CheckSideBlocked(from, _hex, range, elevation,
											 DirectionValue.UpRightDir)) {
					return false;
				}
			}
			if (x > xto && y>0) {
				if (prev && !CheckSideBlocked(from, _hex, range, elevation,
											 DirectionValue.DownDir)) {
					return false;
				}
			}
			if (x != xfrom && x != xto) {
				_hex.Set(x, y);
				if (!CheckSidesBlocked(from, _hex, range, elevation,
											 DirectionValue.UpDir, DirectionValue.UpRightDir)) {
					return false;
				}
				if (!CheckSidesBlocked(from, _hex, range, elevation,
											 DirectionValue.DownDir, DirectionValue.DownLeftDir)) {
					return false;
				}
			}
			next = prev = false;
			_hex.Set(x, y+1);
			if (x != xfrom && x != xto && (y+1)<Height &&
				 !CheckSideBlocked(from, _hex, range, elevation,
										 DirectionValue.UpDir)) {
				next = true;
			}
			if ((x-1)>xto && (y+1)<Height &&
				 !CheckSideBlocked(from, _hex, range, elevation,
										 DirectionValue.DownLeftDir)) {
				prev = true;
			}
		}
		if (_explain) {
			ClearBlock();
		}
		return true;
	}

	/// <summary>
	/// Returns clear when either side is clear, so the pair blocks only if both dir0 and dir1
	/// block. dir1 is tested only after dir0 blocks, and a block recorded by dir0 stays recorded
	/// even when dir1 is clear.
	/// </summary>
	private bool CheckSidesBlocked(HexCoor from, HexCoor to, int range,
																int elevation, DirectionValue dir0,
																DirectionValue dir1)
	{
		return CheckSideBlocked(from, to, range, elevation, dir0)
			 || CheckSideBlocked(from, to, range, elevation, dir1);
	}

	/// <summary>
	/// A side without a dike never blocks. A dike side blocks when height * range &gt;= elevation *
	/// delta, meaning the hex's height over the source reaches the sight line. Example: range 4,
	/// target 20 m up, hex at distance 2 and 10 m up gives 40 &gt;= 40, so it blocks.
	/// </summary>
	private bool CheckSideBlocked(HexCoor from, HexCoor to, int range,
																int elevation, DirectionValue dir)
	{
		if (!Sides(to, HexSide.XDikeSide).Has(dir)) {
			return true;
		}
		int delta = HexCoor.Range(from,to);
		int height = CheckElevation(from,to);
		if (height*range >= elevation*delta) {
			if (_explain) {
				_block.Set(to);
				_desc = MsgTerrain + WhereHex(to);
			}
			return false;
		}
		return true;
	}

	/// <summary>
	/// Tests the corner of to shared with the hex one row above the source row (even column) or
	/// below it (odd column). The corner blocks only when both sides touching it block, and an
	/// explained clear result resets any block recorded by the first side test.
	/// </summary>
	private bool CheckCornerBlocked(HexCoor from, HexCoor to, int range,
															int elevation, DirectionValue dir0,
															DirectionValue dir1)
	{
		int xto = to.X;
		int yfrom = from.Y;
		if (xto%2==0) {
			int yabove = yfrom-1;
			_hex.Set(xto, yabove);
			if (!CheckSideBlocked(from, to, range, elevation, dir0) &&
				 !CheckSideBlocked(from, _hex, range, elevation, dir1)) {
				return false;
			}
		}
		else {
			int ybelow = yfrom+1;
			_hex.Set(xto, ybelow);
			if (!CheckSideBlocked(from, to, range, elevation, dir1) &&
				 !CheckSideBlocked(from, _hex, range, elevation, dir0)) {
				return false;
			}
		}
		if (_explain) {
			ClearBlock();
		}
		return true;
	}

	/// <summary>
	/// A hex blocks by terrain when its ground height over the source, plus the terrain's own
	/// elevation, rises above the sight line, compared in integers as (height + terrain) * range
	/// &gt; elevation * delta. Example: range 4, target 20 m higher, hex at distance 2 with ground
	/// 8 m up and 5 m of terrain gives 13*4 = 52 &gt; 40, so it blocks.
	/// </summary>
	private bool CheckBlocked(HexCoor from, HexCoor hex, int range, int elevation)
	{
		int delta = HexCoor.Range(from,hex);
		int height = CheckElevation(from,hex);
		Terrain terr = Ground(hex);
		if ((height + _pdata.Elevation(terr))*range > (elevation*delta)) {
			if (_explain) {
				_block.Set(hex);
				_desc = MsgTerrain + WhereHex(hex);
			}
			return false;
		}
		if (ForcesInHex(hex) || _all_block) {
			// Units get no terrain allowance: a stack blocks when its ground height alone is at or
			// above the sight line.
			if (TotalUnits(hex)!=0 && height*range >= elevation*delta) {
				if (_explain) {
					_block.Set(hex);
					_desc = MsgUnits + WhereHex(hex);
				}
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Fallback for direction pairs with no dedicated walker. It gets the slope m and intercept b
	/// of the line through both hexes and steps from hex to hex. It leaves each hex through dir1 if
	/// the line crosses that side, else through the clockwise or counterclockwise neighbour
	/// direction. Every hex after the source is tested for terrain and units. A crossed side
	/// between two interior hexes blocks if a dike on either face blocks. When no side is crossed
	/// or the neighbour is missing, the check fails with MsgFailure.
	/// </summary>
	private bool GeneralLOS(DirectionValue dir1, HexCoor from, HexCoor to,
														 int range, int elevation)
	{
		Direction d1 = new Direction(dir1);
		DirectionValue dir2 = d1.Clockwise();
		DirectionValue dir3 = d1.Counterclock();
		double m;
		double b;
		HexCoor.LineEquation(from, to, out m, out b);
		_thex.Set(from);
		DirectionValue prev = DirectionValue.NoDir;
		while (_thex != to) {
			// prev is still NoDir only on the first pass, which skips testing the source hex.
			if (prev!=DirectionValue.NoDir &&
				 !CheckBlocked(from, _thex, range, elevation)) {
				return false;
			}
			if (Direction.Intersects(dir1, _thex, m, b)) {
				prev = dir1;
			}
			else if (Direction.Intersects(dir2, _thex, m, b)) {
				prev = dir2;
			}
			else if (Direction.Intersects(dir3, _thex, m, b)) {
				prev = dir3;
			}
			else {
				if (_explain) {
					_desc = MsgFailure;
				}
				return false;
			}
			if (!this.IsHex(prev, _thex, ref _tto)) {
				if (_explain) {
					_desc = MsgFailure;
				}
				return false;
			}
			// Sides touching the source or the target are not tested.
			if (_thex != from && _tto != to) {
				if (!CheckSideBlocked(from, _thex, range, elevation, prev)) {
					return false;
				}
				if (!CheckSideBlocked(from, _tto, range, elevation,
											 Direction.Other(prev))) {
					return false;
				}
			}
			// Advances to the next hex; the loop ends when the walk lands on to.
			_thex.Set(_tto);
		}
		return true;
	}

	public Sight(Clash.FileOpener file_open)
		: base(file_open)
	{
		_all_block = false;
	}

	public bool AllBlock
	{
		get {
			return _all_block;
		}

		set {
			_all_block = value;
		}
	}

	/// <summary>
	/// Meaningful only after an explained check has failed; otherwise it is (-1,-1) once cleared.
	/// </summary>
	public HexCoor Block {
		get {
			return _block;
		}
	}

	public void ClearBlock()
	{
		_block.Set(-1,-1);
	}

	/// <summary>
	/// Same or adjacent hexes always see each other, and a range beyond Visibility fails. Otherwise
	/// elevation is the target's height over the source. The same column goes to DownLOS or UpLOS,
	/// six direction pairs from Direction.FromTo go to their own walker, and anything else goes to
	/// GeneralLOS. explain turns on recording of the blocking hex and message.
	/// </summary>
	public bool GoodLOSI(HexCoor from, HexCoor to, bool explain = false)
	{
		_explain = explain;
		if (explain) {
			ClearBlock();
		}
		int range = HexCoor.Range(from,to);
		if (range<=1) {
			return true;
		}
		if (range>Visibility()) {
			if (_explain) {
				// Night is tested first, so a stormy night reports the night message; dawn and
				// dusk come before the general limit.
				if (!IsDaytime()) {
					_desc = MsgNightTurns;
				}
				else if (IsDawn() || IsDusk()) {
					_desc = MsgMaxDusk;
				}
				else {
					_desc = MsgMaxVisible;
				}
			}
			return false;
		}
		int elevation = CheckElevation(from,to);
		int xfrom = from.X;
		int yfrom = from.Y;
		int xto = to.X;
		int yto = to.Y;
		if (xfrom==xto) {
			if (yfrom<yto) {
				return DownLOS(xfrom,yfrom,yto,range,elevation);
			}
			else {
				return UpLOS(xfrom,yfrom,yto,range,elevation);
			}
		}
		DirectionValue dir1;
		DirectionValue dir2;
		// FromTo yields two directions. Only the exact pairs below have dedicated walkers, and
		// dir1 becomes the preferred step for GeneralLOS.
		Direction.FromTo(from, to, out dir1, out dir2);
		if (DirectionValue.UpRightDir == dir1
				&& DirectionValue.DownRightDir == dir2) {
			return RightLOS(xfrom,yfrom,xto,range,elevation);
		}
		else if (DirectionValue.DownLeftDir == dir1
				&& DirectionValue.UpLeftDir == dir2) {
			return LeftLOS(xfrom,yfrom,xto,range,elevation);
		}

		else if (DirectionValue.UpDir == dir1
				&& DirectionValue.UpRightDir == dir2) {
			return UpRightLOS(xfrom,yfrom,xto,range,elevation);
		}
		else if (DirectionValue.DownRightDir == dir1
				&& DirectionValue.DownDir == dir2) {
			return DownRightLOS(xfrom,yfrom,xto,range,elevation);
		}
		else if (DirectionValue.UpLeftDir == dir1
				&& DirectionValue.UpDir == dir2) {
			return UpLeftLOS(xfrom,yfrom,xto,range,elevation);
		}
		else if (DirectionValue.DownDir == dir1
				&& DirectionValue.DownLeftDir == dir2) {
			return DownLeftLOS(xfrom,yfrom,xto,range,elevation);
		}
		return GeneralLOS(dir1, from,to,range, elevation);
	}

	/// <summary>
	/// Positive when to stands higher than from, in the units Meters returns.
	/// </summary>
	public int CheckElevation(HexCoor from, HexCoor to)
	{
		return Meters(to) - Meters(from);
	}

	/// <summary>
	/// Plain check with no recording.
	/// </summary>
	public bool GoodLOS(HexCoor from, HexCoor to)
	{
		return GoodLOSI(from, to);
	}

	/// <summary>
	/// Player-facing check. It refuses when from has no counters or its top side is not the current
	/// side; otherwise it runs an explained check and returns the failure text, or an empty string
	/// when the line is clear.
	/// </summary>
	public string GoodLOSX(HexCoor from, HexCoor to)
	{
		if (Counters(from).Count == 0) {
			return MsgNoUnits;
		}
		if (TopSide(from) != Now.CurrentSide()) {
			return MsgLookOther;
		}
		if(!GoodLOSI(from, to, true)) {
			return _desc;
		}
		return "";
	}

	/// <summary>
	/// Text of the most recent explained failure, which successful checks do not clear.
	/// </summary>
	public string LOSDescription()
	{
		return _desc;
	}

	/// <summary>
	/// Maximum sight range in hexes. Storm and night give 1; dawn and dusk halve the base by
	/// integer division with a floor of 1; full day keeps the base. Example: base 7 at dusk gives
	/// 3, and base 1 gives 1.
	/// </summary>
	public int Visibility()
	{
		int visibility = VisibilityI();
		if (IsStorm) {
			return 1;
		}
		if (IsDawn() || IsDusk()) {
			if (visibility <= 1) {
				return 1;
			}
			return visibility / 2;
		}
		if (!IsDaytime()) {
			return 1;
		}
		return visibility;
	}

	/// <summary>
	/// This and the next two methods clear the recorded block before delegating to the base class,
	/// so a block hex from the previous game or phase is not shown.
	/// </summary>
	public bool New(TextReader istr, int options)
	{
		ClearBlock();
		return base.New(istr, options);
	}

	public bool Read(TextReader istr, bool promote)
	{
		ClearBlock();
		return base.Read(istr, promote);
	}

	public string NewPhase(bool first_hour)
	{
		ClearBlock();
		return base.NewPhase(first_hour);
	}



}
