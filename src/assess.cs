/// <summary>
/// Accumulates a summary of one organization's counters. Include folds in each counter's hex, flags
/// and any HQ, Add merges totals and position sums from another summary, and CenGravity averages
/// the positions.
/// </summary>
public class Assess
{
	public Assess(Item org)
	{
		_org = org;
		_box = new BoundingBox(-1, -1, -1, -1);
		_ltotal = _stotal = _lgood = _sgood = _x_moment = _y_moment = _number = 0;
		_is_reinf = false;
		_is_fixed = true;
		_is_entrenched = false;
		_hq = new Counter(null);
		_location = new HexCoor(-1, -1);
	}

	public Item Org { get { return _org; } }
	public BoundingBox Box { get { return _box; } }
	public int Total { get { return _ltotal + _stotal; } }
	public int Good { get { return _lgood + _sgood; } }
	public Counter HQ { get { return _hq; } }
	public HexCoor Location { get { return _location; } }
	public bool IsReinf { get { return _is_reinf; } }
	public bool IsFixed { get { return _is_fixed; } }
	public bool IsEntrenched { get { return _is_entrenched; } }

	public void Include(Counter counter, HexCoor hex,
		bool is_reinf, bool is_entrenched)
	{
		UnitItem unit = counter.Unit;

		_box.Include(hex);

		// Overwritten on every call, so the last included counter decides it, unlike the sticky
		// entrenched and fixed flags.
		_is_reinf = is_reinf;
		if (!counter.HasFlag(64u))
			_is_fixed = false;

		if (is_entrenched)
			_is_entrenched = true;

		if (unit.IsHQ()) {
			// The first HQ seen claims the location as a fallback. An HQ belonging to this
			// organization replaces it, and later HQs from other organizations do not.
			if (counter.Org() == _org || !_location.IsValid()) {
				_hq = counter;
				_location.Set(hex);
			}
		}

		++_number;
		_x_moment += hex.X;
		_y_moment += hex.Y;
	}

	public void Add(Assess assess)
	{
		// Folds the other summary's own totals into this one's secondary totals; its box and HQ
		// are not merged.
		_stotal += assess._ltotal;
		_sgood += assess._lgood;
		_x_moment += assess._x_moment;
		_y_moment += assess._y_moment;
		_number += assess._number;
		if (!assess._is_fixed)
			_is_fixed = false;
		if (assess._is_entrenched)
			_is_entrenched = true;
	}

	public HexCoor CenGravity()
	{
		if (_number == 0)
			return new HexCoor(-1, -1);

		// Integer division truncates: an x moment of 7 over 3 hexes gives column 2.
		int x = _x_moment / _number;
		int y = _y_moment / _number;

		return new HexCoor(x, y);
	}

	public static Assess FindAssess(Item org, System.Collections.Generic.List<Assess> assess)
	{
		foreach (Assess a in assess) {
			if (a.Org == org)
				return a;
		}
		return null;
	}

	private Item _org;
	private BoundingBox _box;
	private int _ltotal;
	private int _stotal;
	private int _lgood;
	private int _sgood;
	private int _x_moment;
	private int _y_moment;
	private int _number;
	private bool _is_reinf;
	private bool _is_fixed;
	private bool _is_entrenched;
	private Counter _hq;
	private HexCoor _location;
}
