/// <summary>
/// Decides whether enemy units near a hex react with fire, picks the firing counter and its target,
/// and resolves that fire later; an anti-aircraft variant works the same way against air units, and
/// wired bridges are checked and blown. TripWire or TripAAWire scans a MakeBox box around the
/// target hex. Each leaves the chosen hex in _from, the target hex in _to and counter indexes in
/// _f_position and _t_position. TrippedFire, ResolveTripFire, ResolveTripAA and TripIsFlying read
/// that state, so they expect a prior successful trip call.
/// </summary>
public class TripFire : Assault
{
	private const int MaxTrip = 20;

	private HexCoor _from = new HexCoor(-1, -1);
	private HexCoor _to = new HexCoor(-1, -1);
	private HexCoor _trip = new HexCoor(-1, -1);
	private int _f_position;
	private int _t_position;
	/// <summary>
	/// Buffer that CollectFiring fills with the positions of counters joining the fire.
	/// </summary>
	private int[] _position = new int[128];
	/// <summary>
	/// Shared chooser reset by each scan; among candidates whose Select() returns true, the last
	/// one wins.
	/// </summary>
	private Clash.Selection _pick = new Clash.Selection();
	/// <summary>
	/// Divides the trip probability; it grows after each trip in a row and returns to 1 whenever a
	/// scan ends without a trip.
	/// </summary>
	private int _factor;
	private double _trip_base;

	public TripFire(Clash.FileOpener file_open)
	: base(file_open)
	{
		_factor = 1;
		_trip_base = 1.0;
	}

	public HexCoor TripFrom
	{
		get { return _from; }
	}

	public HexCoor TripTo
	{
		get { return _to; }
	}

	public int TripFiring
	{
		get { return _f_position; }
	}

/***************************************************************************\
*
\***************************************************************************/

	public bool TripWire(HexCoor to, bool is_moving = false)
	{
		_from.Set(-1, -1);
		_to.Set(to);

		// Nothing trips on a hex that VisibleLocation rejects for XNoSide.
		if (!VisibleLocation(to, SideValue.XNoSide))
		{
			return false;
		}
		_pick.Reset(1);

		int from_lrow, from_hrow, from_lcol, from_hcol;
		MakeBox(to, MaxTrip, out from_lrow, out from_hrow, out from_lcol, out from_hcol);
		for (int from_row = from_lrow; from_row <= from_hrow; from_row++)
		{
			for (int from_col = from_lcol; from_col <= from_hcol; from_col++)
			{
				_trip.Set(from_row, from_col);
				int distance = HexCoor.Range(_trip, to);
				// Closer firers are likelier: with _trip_base 1.0, distance 3 and _factor 2 the
				// chance is 1/4/2 = 0.125.
				double trip_prob = _trip_base / (distance + 1.0);

				// The firing test runs first, so the random draw and the selection happen only for
				// eligible hexes.
				if (TripWire(_trip, to, is_moving) &&
					(Misc.random() < trip_prob/_factor) && _pick.Select())
				{
					_from.Set(_trip);
				}
			}
		}
		if (_from.IsValid())
		{
			// Raised before the firer is chosen; reset below if that fails.
			_factor++;

			// _from gets set to invalid if no tripping positions were chosen
			if (PickPositions(is_moving))
			{
				return true;
			}
		}
		_factor = 1;
		return false;
	}

	/// <summary>
	/// A hex qualifies when its top side is the opponent of the target hex's top side and one of
	/// its counters can fire.
	/// </summary>
	private bool TripWire(HexCoor from, HexCoor to, bool is_moving)
	{
		if (TopSide(from) == Misc.OtherSide(TopSide(to)))
		{
			foreach (Counter counter in Counters(from))
			{
				if (TripWire(counter, from, to, is_moving))
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Naval units and siege guns never trip; units with unit flag 1u trip only at range 1 against
	/// a moving target and never when Misc.IsOlder() holds.
	/// </summary>
	private bool TripWire(Counter firing, HexCoor from, HexCoor to, bool is_moving)
	{
		UnitItem unit = firing.Unit;
		if (unit.Class == ClassValue.XNavalClass)
		{
			return false;
		}
		if (unit.Type == TypeValue.XSiegeGunType)
		{
			return false;
		}
		if (is_moving && unit.HasFlag(1u))
		{
			if (HexCoor.Range(from, to) > 1)
			{
				return false;
			}
		}
		if (Misc.IsOlder() && unit.HasFlag(1u))
		{
			return false;
		}

		return CanFire(firing, from, to, AltFireValue.XNormalFire, false);
	}

	/// <summary>
	/// Chooses one eligible counter in _from; with none, _from is invalidated.
	/// </summary>
	private bool PickPositions(bool is_moving)
	{
		_pick.Reset(1);
		_f_position = -1;
		for (int p = 0; p < Counters(_from).Count; p++)
		{
			Counter counter = Counters(_from)[p];
			if (TripWire(counter, _from, _to, is_moving) && _pick.Select())
			{
				_f_position = p;
			}
		}
		if (_f_position != -1)
		{
			// pick the best target for the first counter
			return PickTargetPosition();
		}
		_from.Set(-1, -1);
		return false;
	}

	/// <summary>
	/// The protected GetBestTarget returns -1 only for an empty target hex. On success the firing
	/// hex is spotted for the target's side when line of sight is good, and the firer flashes and
	/// turns to the target.
	/// </summary>
	private bool PickTargetPosition()
	{
		Counter counter = Counters(_from)[_f_position];
		_t_position = GetBestTarget(counter, _from, _to);
		if (_t_position != -1)
		{
			Counter target = Counters(_to)[_t_position];
			if (GoodLOS(_from, _to))
			{
				SpotSet(_from, TopSide(_to), SpottedValue.SpottedYes, true);
			}
			SetFlash(counter.Position, _from, target.Position, _to);
			FaceTowards(counter, _from, _to);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Units that should fire at hard targets try hard targets first, then any target.
	/// </summary>
	private int GetBestTarget(Counter firing, HexCoor from, HexCoor to, bool get_attacking, bool get_undisrupted)
	{
		UnitItem unit = firing.Unit;
		bool get_hard = unit.ShouldFireHard();
		int target = GetBestTarget(firing, from, to, get_attacking, get_undisrupted, get_hard);

		if (get_hard && target == -1)
		{
			target = GetBestTarget(firing, from, to, get_attacking, get_undisrupted, false);
		}
		return target;
	}

	private int GetBestTarget(Counter firing, HexCoor from, HexCoor to, bool get_attacking, bool get_undisrupted, bool get_hard)
	{
		_pick.Reset(1);
		int target = -1;
		for (int t = 0; t < Counters(to).Count; t++)
		{
			Counter counter = Counters(to)[t];
			if (GoodTarget(firing, from, counter, to, get_attacking, get_undisrupted, get_hard))
			{
				if (_pick.Select())
				{
					target = t;
				}
			}
		}
		return target;
	}

	/// <summary>
	/// Each filter applies only when requested: get_attacking needs scratch 1u, get_undisrupted
	/// needs flag 2097154u absent, get_hard needs a hard target; survivors must still pass CanFire.
	/// </summary>
	private bool GoodTarget(Counter firing, HexCoor from, Counter counter, HexCoor to, bool get_attacking, bool get_undisrupted, bool get_hard)
	{
		if (counter.HasScratch(1u) || !get_attacking)
		{
			if (!counter.HasFlag(2097154u) || !get_undisrupted)
			{
				if (IsHardTarget(counter, to) || !get_hard)
				{
					if (CanFire(firing, from, counter, to, false))
					{
						return true;    // a reasonable attack
					}
				}
			}
		}
		return false;
	}

/***************************************************************************\
*
\***************************************************************************/

	public bool TrippedFire()
	{
		return _from.IsValid();
	}

	/// <summary>
	/// Gathers the counters joining the firer into _position and fires at the chosen target;
	/// clearing _from means the same trip is resolved only once.
	/// </summary>
	public string ResolveTripFire()
	{
		if (_from.IsValid() && _to.IsValid())
		{
			int n_firing = CollectFiring(_from, _to, _f_position, _position);
			string msg = Fire(_from, _to, _position, n_firing, _t_position, AltFireValue.XNormalFire);
			_from.Set(-1, -1);
			return msg;
		}
		return "";
	}

	public bool TripIsFlying()
	{
		// Reads _t_position from the last ground trip, so TripWire must have chosen a target.
		Counter counter = Counters(_to)[_t_position];
		return IsFlying(counter);
	}

/***************************************************************************\
*
\***************************************************************************/

	public bool TripAAWire(HexCoor to, bool high_level)
	{
		// Unlike TripWire there is no visibility test, random draw or _factor; any eligible hex
		// may be selected.
		_from.Set(-1, -1);
		_to.Set(to);

		_pick.Reset(1);

		int from_lrow, from_hrow, from_lcol, from_hcol;
		MakeBox(to, MaxTrip, out from_lrow, out from_hrow, out from_lcol, out from_hcol);
		for (int from_row = from_lrow; from_row <= from_hrow; from_row++)
		{
			for (int from_col = from_lcol; from_col <= from_hcol; from_col++)
			{
				_trip.Set(from_row, from_col);

				if (TripAAWire(_trip, to, high_level) && _pick.Select())
				{
					_from.Set(_trip);
				}
			}
		}
		return _from.IsValid() && PickAAPositions(high_level);
	}

	/// <summary>
	/// Clears scratch 8u, the has-fired-AA mark, from every counter in the box around to, so those
	/// guns may fire again.
	/// </summary>
	public void ClearHasFiredAA(HexCoor to)
	{
		int from_lrow, from_hrow, from_lcol, from_hcol;
		MakeBox(to, MaxTrip, out from_lrow, out from_hrow, out from_lcol, out from_hcol);
		for (int from_row = from_lrow; from_row <= from_hrow; from_row++)
		{
			for (int from_col = from_lcol; from_col <= from_hcol; from_col++)
			{
				_trip.Set(from_row, from_col);

				foreach (Counter counter in Counters(_trip))
				{
					counter.DelScratch(8u);
				}
			}
		}
	}

	public string ResolveTripAA(Counter air_counter)
	{
		if (_from.IsValid() && _to.IsValid())
		{
			return AAFire(_from, _to, _f_position, air_counter);
		}
		return "";
	}

	/// <summary>
	/// Firers must belong to the opponent of the side to move, not of the target hex's top side.
	/// </summary>
	private bool TripAAWire(HexCoor from, HexCoor to, bool high_level)
	{
		SideValue other = Misc.OtherSide(Now.CurrentSide());
		if (TopSide(from) == other)
		{
			foreach (Counter counter in Counters(from))
			{
				if (TripAAWire(counter, from, to, high_level))
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Filters in order: an AA attack, no XFortHex flag, no scratch 8u, distance from AAMin to
	/// AARange and within Visibility(). Low-level flights face any such gun; high-level ones face
	/// only heavy AA and battleships.
	/// </summary>
	private bool TripAAWire(Counter firing, HexCoor from, HexCoor to, bool high_level)
	{
		UnitItem unit = firing.Unit;
		int distance = HexCoor.Range(from, to);

		if (unit.AAAttack == 0)
		{
			return false;
		}
		// broken artillery can't fire
		if (firing.HasFlag(XFortHex))
		{
			return false;
		}
		// artillery that has fired AA this hex can't fire again
		if (firing.HasScratch(8u))
		{
			return false;
		}
		if (distance > unit.AARange || distance < unit.AAMin)
		{
			return false;
		}
		if (distance > Visibility())
		{
			return false;
		}
		if (!high_level)
		{
			return true; // emergency AA
		}
		return unit.Type == TypeValue.XHvyAntiAirType
			|| unit.Type == TypeValue.XBattleshipType;
	}

	/// <summary>
	/// No target is picked, so the flash has no direction; the counter turns to face unless it has
	/// flag 196608u.
	/// </summary>
	private bool PickAAPositions(bool high_level)
	{
		_pick.Reset(1);
		_f_position = -1;
		for (int p = 0; p < Counters(_from).Count; p++)
		{
			Counter counter = Counters(_from)[p];
			if (TripAAWire(counter, _from, _to, high_level) && _pick.Select())
			{
				_f_position = p;
			}
		}
		if (_f_position != -1)
		{
			Counter counter = Counters(_from)[_f_position];
			SetFlash(counter.Position, _from, DirectionValue.NoDir, _to);
			if (!counter.HasFlag(196608u))
			{
				FaceTowards(counter, _from, _to);
			}
			return true;
		}
		_from.Set(-1, -1);
		return false;
	}

	/// <summary>
	/// Tries attacking targets, then undisrupted ones, then any; if none qualify but the hex holds
	/// counters, index 0 is returned.
	/// </summary>
	protected int GetBestTarget(Counter firing, HexCoor from, HexCoor to)
	{
		int target = GetBestTarget(firing, from, to, true, false);
		if (target == -1)
		{
			target = GetBestTarget(firing, from, to, false, true);
		}
		if (target == -1)
		{
			target = GetBestTarget(firing, from, to, false, false);
		}
		if (target == -1 && Counters(to).Count != 0)
		{
			return 0;
		}
		return target;
	}

	// external (gui) version of GetBestTarget()
	public int GetBestTarget(int idx, HexCoor from, HexCoor to)
	{
		Counter firing = Counters(from)[idx];
		return GetBestTarget(firing, from, to);
	}

	/// <summary>
	/// True when the wired side tops the hex and it has a big wired bridge or any wired
	/// small-bridge direction.
	/// </summary>
	public bool IsWired(HexCoor hex)
	{
		if (TopSide(hex) != _pdata.WiredSide())
		{
			return false;
		}
		if (HasHexFlag(hex, XWiredBridgeHex))
		{
			return true;
		}
		DirectionSet wired = WiredBridge(hex);
		if (!wired.IsEmpty())
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Rolls each wired bridge once, with BigWired and SmallWired as percentages, so 30 becomes 0.3
	/// against Misc.random(). All wiring is removed whether or not it blows. rdir keeps the last
	/// small direction damaged in direction order, and the result tells whether anything was
	/// damaged.
	/// </summary>
	public bool CheckWired(HexCoor hex, out DirectionValue rdir)
	{
		rdir = DirectionValue.NoDir;

		if (TopSide(hex) != _pdata.WiredSide())
		{
			return false;
		}
		bool flag = false;

		// 1. check big wired bridge
		if (HasHexFlag(hex, XWiredBridgeHex))
		{
			if (Misc.random() < _pdata.BigWired() / 100.0)
			{
				// A blown big bridge is marked damaged and EliminateNF is applied to the hex.
				AddHexFlag(hex, XBridgeDamageHex);
				EliminateNF(hex);
				flag = true;
			}
			DelHexFlag(hex, XWiredBridgeHex);
		}

		// 2. check small wired bridges
		DirectionSet wired = WiredBridge(hex);
		if (!wired.IsEmpty())
		{
			for (DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; dir = Direction.Next(dir))
			{
				if (wired.Has(dir))
				{
					// perform a test for each direction that is wired
					if (Misc.random() < _pdata.SmallWired() / 100.0)
					{
						DirectionSet damage = BridgeDamage(hex);
						// The damage set is read, extended and written back so earlier damage is
						// kept.
						damage.Add(dir);
						SetBridgeDamage(hex, damage);
						rdir = dir;
						flag = true;
					}
				}
			}
			SetWiredBridge(hex, new DirectionSet(0));
		}
		return flag;
	}
}
