/*
 * Works out which hexes of the side to move are in supply and marks the units that are cut off.
 * IsolationCheck runs its stages in a fixed order. It caches per-hex communication for the current
 * side in _comm_hex and zeroes _supply_value. It then spreads supply outward in best-first rounds
 * from the side's sources, or from map-edge hexes when the side has none, and lets ferry engineers
 * hand supply to adjacent own hexes. Finally it marks or unmarks units and returns a report, while
 * _supply_value stays readable through LocalSupply.
 */
using System.Collections.Generic;

public class Isolation : TripFire
{
	private const string MsgIsolated = "*** The following units are isolated ***\n";
	/// <summary>
	/// Supply is stored multiplied by this so truck costs can be subtracted in small steps; a
	/// source of value 3 starts at 300.
	/// </summary>
	private const int XSupplyScale = 100;

	/// <summary>
	/// Per-hex supply for the current side, scaled by XSupplyScale; zero means no supply reached
	/// the hex.
	/// </summary>
	private Clash.Matrix<int> _supply_value = new Clash.Matrix<int>(0, 0);
	/// <summary>
	/// Per-hex result of IsCommunicationHex, filled by CommunicationSet before any traversal reads
	/// it through CommunicationHex.
	/// </summary>
	private Clash.Matrix<bool> _comm_hex = new Clash.Matrix<bool>(0, 0);
	/// <summary>
	/// Reference counter whose movement cost stands in for a supply truck in TruckCost.
	/// </summary>
	private Counter _counter;

	private LinkedList<HexCoor> _sources = new LinkedList<HexCoor>();
	private LinkedList<HexCoor> _hexes = new LinkedList<HexCoor>();
	/// <summary>
	/// Holds nodes of the frontier list itself, so UpdateBestList can unlink them directly.
	/// </summary>
	private List<LinkedListNode<HexCoor>> _found = new List<LinkedListNode<HexCoor>>();
	/// <summary>
	/// Scratch neighbour coordinate overwritten by every IsHex call; anything that keeps it must
	/// copy it, as AddUnique does.
	/// </summary>
	private HexCoor _thex = new HexCoor(-1, -1);

	public Isolation(Clash.FileOpener file_open)
	: base(file_open)
	{
		AllocateAll();
		UnitItem unit = new UnitItem(NationValue.XNoNation, CategoryValue.XPlatoonValue, null);
		unit.Class = ClassValue.XMotorizedClass;
		unit.Type = TypeValue.XInfantryType;
		unit.Speed = 10;
		_counter = new Counter(unit);
		_counter.AddFlag(XRubbleHex);
	}

	/// <summary>
	/// Converts the scaled value back to whole supply: 0 stays 0, any value from 1 to 99 becomes 1
	/// so a reached hex never reads as unsupplied, and larger values truncate, so 250 gives 2.
	/// </summary>
	public int LocalSupply(HexCoor hex)
	{
		int value = _supply_value[hex.X, hex.Y];
		if (value != 0 && value < XSupplyScale)
		{
			return 1;
		}
		return _supply_value[hex.X, hex.Y]/XSupplyScale;
	}

	public string IsolationCheck()
	{
		// Communication must be cached first because the traversal reads _comm_hex; IsolationSet
		// must run last because it reads the final values and zeroes hexes the side does not top.
		CommunicationSet();
		IsolationClear();
		IsolationPass();
		IsolationFerry();
		return IsolationSet();
	}

	private void AllocateAll()
	{
		_supply_value.Size(Width, Height);
		_comm_hex.Size(Width, Height);
		IsolationClear();
	}

	/// <summary>
	/// An uncleared, unpenetrated minefield blocks even own hexes; a hex the side tops passes;
	/// otherwise a zone of control, or an enemy stack for which AllFlyingOrVehHelicopters is false,
	/// blocks.
	/// </summary>
	public bool IsCommunicationHex(HexCoor hex, SideValue side)
	{
		SideValue other = Misc.OtherSide(side);
		if (HasHexFlag(hex, XLandMineFlags) && !HasMineClearing(hex) && !HasHexFlag(hex, XPenetratedHex))
		{
			return false;
		}
		if (TopSide(hex) == side)
		{
			return true;
		}
		if (InZOC(hex, side) || (TopSide(hex) == other && !AllFlyingOrVehHelicopters(hex)))
		{
			return false;
		}
		return true;
	}

	private void CommunicationSet()
	{
		SideValue side = Now.CurrentSide();
		HexCoor hex = new HexCoor(-1, -1);

		for (int r = 0; r < Width; r++)
		{
			for (int c = 0; c < Height; c++)
			{
				hex.Set(r, c);
				_comm_hex[r, c] = IsCommunicationHex(hex, side);
			}
		}
	}

	private void IsolationClear()
	{
		for (int r = 0; r < Width; r++)
		{
			for (int c = 0; c < Height; c++)
			{
				_supply_value[r, c] = 0;
			}
		}
	}

	private void IsolationPass()
	{
		_sources.Clear();
		GetSources(_sources);
		// With no sources, supply comes from communicating boundary hexes; otherwise truck cost
		// applies only under the XOptVirtualSup option, and boundary hexes add nothing because
		// use_sources is true.
		if (_sources.Count == 0)
		{
			IsolationAll();
		}
		else
		{
			IsolationTraverse(_sources, HasOption(XOptVirtualSup), true);
		}
	}

	private void IsolationFerry()
	{
		SideValue side = Now.CurrentSide();
		HexCoor hex = new HexCoor(-1, -1);

		for (int r = 0; r < Width; r++)
		{
			for (int c = 0; c < Height; c++)
			{
				hex.Set(r, c);
				// Runs after traversal, so a ferry only hands on supply already found.
				if (HasFerryEng(hex, side) && _supply_value[hex.X, hex.Y] != 0)
				{
					IsolationFerry(hex);
				}
			}
		}
	}

	private void IsolationFerry(HexCoor hex)
	{
		SideValue side = Now.CurrentSide();
		int value = _supply_value[hex.X, hex.Y];
		for (DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; dir = Direction.Next(dir))
		{
			// The neighbour gets the full value with no truck cost, and only if the side tops it
			// and it has none yet.
			if (IsHex(dir, hex, ref _thex) && (TopSide(_thex) == side) && (_supply_value[_thex.X, _thex.Y] == 0))
			{
				_supply_value[_thex.X, _thex.Y] = value;
			}
		}
	}

	private void GetSources(LinkedList<HexCoor> sources)
	{
		SideValue side = Now.CurrentSide();
		HexCoor hex = new HexCoor(-1, -1);
		for (int r = 0; r < Width; r++)
		{
			for (int c = 0; c < Height; c++)
			{
				hex.Set(r, c);
				if (Source(hex).Side == side)
				{
					sources.AddLast(new HexCoor(hex.X, hex.Y));
				}
			}
		}
	}

	private void IsolationAll()
	{
		HexCoor from = new HexCoor(-1, -1);
		_hexes.Clear();
		for (int r = 0; r < Width; r++)
		{
			for (int c = 0; c < Height; c++)
			{
				from.Set(r, c);
				if (IsBoundaryHex(from) && CommunicationHex(from))
				{
					_hexes.AddLast(new HexCoor(from.X, from.Y));
				}
			}
		}
		// Costs are ignored here, so every hex reached gets the same boundary value that BestValue
		// derives from Supply(side).
		IsolationTraverse(_hexes, false, false);
	}

	/// <summary>
	/// Works like a shortest-path search run for maximum supply. Each round values every frontier
	/// hex and settles all hexes tied at the highest value. It then removes them and queues their
	/// unsupplied neighbours, so an assigned value is final. Hexes still queued when the best value
	/// is zero stay at zero, that is isolated.
	/// </summary>
	private void IsolationTraverse(LinkedList<HexCoor> hexes, bool use_cost, bool use_sources)
	{
		while (hexes.Count != 0)
		{
			_found.Clear();
			int max_value = MakeBestList(hexes, _found, use_cost, use_sources);
			if (max_value == 0)
			{
				// no supply remains
				return;
			}
			AssignBestList(_found, max_value);
			UpdateBestList(hexes, _found);
		}
	}

	/// <summary>
	/// A strictly higher value restarts the list and an equal one joins it; with the maximum still
	/// 0, zero-valued nodes are collected too, but the caller stops on a zero result.
	/// </summary>
	private int MakeBestList(LinkedList<HexCoor> hexes, List<LinkedListNode<HexCoor>> found, bool use_cost, bool use_sources)
	{
		int max_value = 0;

		for (LinkedListNode<HexCoor> node = hexes.First; node != null; node = node.Next)
		{
			HexCoor hex = node.Value;
			int value = BestValue(hex, use_cost, use_sources);
			if (value >= max_value)
			{
				if (value == max_value)
				{
					found.Add(node);
				}
				else
				{
					max_value = value;
					found.Clear();
					found.Add(node);
				}
			}
		}
		return max_value;
	}

	private void AssignBestList(List<LinkedListNode<HexCoor>> found, int max_value)
	{
		foreach (LinkedListNode<HexCoor> node in found)
		{
			HexCoor hex = node.Value;
			_supply_value[hex.X, hex.Y] = max_value;
		}
	}

	/// <summary>
	/// Neighbours are queued only when CanCommunicate, _comm_hex and a zero value all allow it,
	/// which keeps settled hexes out.
	/// </summary>
	private void UpdateBestList(LinkedList<HexCoor> hexes, List<LinkedListNode<HexCoor>> found)
	{
		for (int a = 0; a < found.Count; a++)
		{
			LinkedListNode<HexCoor> node = found[a];
			HexCoor hex = node.Value;
			for (DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; dir = Direction.Next(dir))
			{
				if (IsHex(dir, hex, ref _thex) && CanCommunicate(hex, _thex) && CommunicationHex(_thex))
				{
					if (_supply_value[_thex.X, _thex.Y] == 0)
					{
						AddUnique(hexes, _thex);
					}
				}
			}
			hexes.Remove(node);
		}
	}

	/// <summary>
	/// Linear scan on each insert; the entry is copied because to is usually the shared _thex.
	/// </summary>
	private void AddUnique(LinkedList<HexCoor> hexes, HexCoor to)
	{
		foreach (HexCoor check in hexes)
		{
			if (check == to)
			{
				return;
			}
		}
		hexes.AddLast(new HexCoor(to.X, to.Y));
	}

	/// <summary>
	/// Starts from the hex's own source value, or the boundary supply when traversing from the
	/// edge, then raises it to the best communicating neighbour, minus truck cost under use_cost
	/// but never below 1: a neighbour at 300 with unloaded cost 4 gives 292.
	/// </summary>
	private int BestValue(HexCoor hex, bool use_cost, bool use_sources)
	{
		SideValue side = Now.CurrentSide();
		int value = 0;
		SupplySource source = Source(hex);
		if (source.Side == side)
		{
			value = XSupplyScale * source.Value;
		}
		else if (!use_sources && IsBoundaryHex(hex) && CommunicationHex(hex))
		{
			value = XSupplyScale * Supply(side);
		}
		for (DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; dir = Direction.Next(dir))
		{
			if (IsHex(dir, hex, ref _thex) && CanCommunicate(hex, _thex) && CommunicationHex(_thex))
			{
				int supply = _supply_value[_thex.X, _thex.Y];
				if (supply > 0)
				{
					// Temporary counter is used only to compute cost of supply truck.
					// Trucks must have a finite cost or we won't stop at the first hex.
					if (use_cost)
					{
						supply = supply - TruckCost(hex, _thex);
						if (supply < 1)
						{
							supply = 1;
						}
					}
					if (supply > value)
					{
						value = supply;
					}
				}
			}
		}
		return value;
	}

	/// <summary>
	/// Doubles the reference counter's single-step cost; a zero cost becomes 50 and so 100.
	/// </summary>
	private int TruckCost(HexCoor from, HexCoor to)
	{
		int cost = EmptyCost(_counter, from, to, 1, 0, 0);  // "unloaded" cost
		if (cost == 0)
		{
			cost = 50; // impassible terrain
		}
		return 2 * cost; // "loaded" cost
	}

	private string IsolationSet()
	{
		string text = "";

		HexCoor coor = new HexCoor(-1, -1);
		for (int r = 0; r < Width; r++)
		{
			for (int c = 0; c < Height; c++)
			{
				coor.Set(r, c);
				// Only hexes the current side tops report; all others are zeroed so LocalSupply
				// gives 0 there.
				if (TopSide(coor) == Now.CurrentSide())
				{
					text += IsolationSet(coor);
				}
				else
				{
					_supply_value[r, c] = 0;
				}
			}
		}
		if (text != "")
		{
			text = MsgIsolated + text;
		}

		return text;
	}

	private string IsolationSet(HexCoor hex)
	{
		string text = "";

		// XVacatedHex on a counter serves as the isolation mark: supplied hexes clear it,
		// unsupplied ones set it on each counter CanIsolate accepts and list that unit.
		foreach (Counter counter in Counters(hex))
		{
			if (_supply_value[hex.X, hex.Y] != 0)
			{
				DelIsolated(counter);
			}
			else if (CanIsolate(counter))
			{
				text += AddIsolated(counter, hex);
			}
		}
		return text;
	}

	/// <summary>
	/// Naval, partisan, commando and flying units are never marked isolated.
	/// </summary>
	private bool CanIsolate(Counter counter)
	{
		UnitItem unit = counter.Unit;
		if (unit.Class == ClassValue.XNavalClass)
		{
			return false;
		}

		if (unit.Type == TypeValue.XPartisanType)
		{
			return false;
		}

		if (unit.Type == TypeValue.XCommandoType)
		{
			return false;
		}

		if (IsFlying(counter))
		{
			return false;
		}

		return true;
	}

	private string AddIsolated(Counter counter, HexCoor hex)
	{
		UnitItem unit = counter.Unit;
		counter.AddFlag(XVacatedHex);
		return "    " + unit.Name + WhereHex(hex) + "\n";
	}

	private void DelIsolated(Counter counter)
	{
		counter.DelFlag(XVacatedHex);
	}

	private bool CommunicationHex(HexCoor hex)
	{
		return _comm_hex[hex.X, hex.Y];
	}

	protected override bool ReadModuleData()
	{
		bool write_file = base.ReadModuleData();

		// Reallocates after a load so both grids match the map size just read.
		AllocateAll();

		return write_file;
	}

	/// <summary>
	/// Tests one step into an adjacent hex. Wired bridges block only the side WiredSide names.
	/// Entering or leaving water needs a pontoon, an undamaged big bridge in that direction, or a
	/// big ferry. A river edge needs a bridge or a ferry in that direction.
	/// </summary>
	protected bool CanCommunicate(HexCoor hex, HexCoor to)
	{
		DirectionValue into = Direction.FromTo(hex, to);
		if (into == DirectionValue.NoDir)
		{
			return false;
		}
		if (HasBigBridge(hex) && HasHexFlag(hex, XWiredBridgeHex) && Now.CurrentSide() == _pdata.WiredSide())
		{
			return false;
		}
		if (HasRiver(hex, to) && WiredBridge(hex).Has(into) && Now.CurrentSide() == _pdata.WiredSide())
		{
			return false;
		}
		if (Ground(to) == Terrain.XWaterHex && !HasPontoonBridge(hex, to))
		{
			if (!HasBigBridge(to, into) || HasHexFlag(to, XBridgeDamageHex))
			{
				if (!HasBigFerry(to, into))
				{
					return false;
				}
			}
		}
		if (Ground(hex) == Terrain.XWaterHex && !HasPontoonBridge(to, hex))
		{
			if (!HasBigBridge(hex, into) || HasHexFlag(hex, XBridgeDamageHex))
			{
				if (!HasBigFerry(hex, into))
				{
					return false;
				}
			}
		}
		if (Ground(to) == Terrain.XImpassHex || HasHexFlag(to, XImpassibleHex))
		{
			return false;
		}
		return !HasRiver(hex, to) || HasBridge(hex, to) || FerryHas(hex).Has(into);
	}
}
