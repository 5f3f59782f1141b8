/// <summary>
/// Builds per-hex maps that steer the computer-controlled side, and answers movement, ordering and
/// air-mission queries from them. MakeGradient clears the maps and then runs breadth-first searches
/// in a fixed order. Danger counts hex steps from visible enemy forces. Frontline and baseline
/// spread outward from own units. Gradient counts steps from frontline hexes, rising into the rear
/// and falling toward the enemy. The Advance methods walk down the danger map toward contact, the
/// AssessForces and AIBoxes methods gather own counters per organisation, _thex is a shared scratch
/// neighbour filled by IsHex, and AIAir's AirAI stores a craft and target that AirOK later flies.
/// </summary>
public class AI : MinPath {
	public const int NumberProcDir = 8;
	/// <summary>
	/// Fewest steps from a hex holding other-side forces or other-side scheduled arrivals, filled
	/// by MakeDanger; int.MaxValue marks hexes no search reached.
	/// </summary>
	private Clash.Matrix<int> _danger = new Clash.Matrix<int>(0, 0);
	/// <summary>
	/// Fractional distance spread outward from own units by WorkFrontlineQueue; 0 marks hexes it
	/// never reached, which IsRearArea and IsFrontline rely on.
	/// </summary>
	private Clash.Matrix<double> _frontline = new Clash.Matrix<double>(0, 0);
	/// <summary>
	/// The seed danger each frontline entry was spread from, so Frontline/Baseline measures how far
	/// a hex has grown past its source unit.
	/// </summary>
	private Clash.Matrix<double> _baseline = new Clash.Matrix<double>(0, 0);
	/// <summary>
	/// Signed step count from the nearest frontline hex: positive toward the rear, negative
	/// elsewhere, int.MaxValue where the search never reached.
	/// </summary>
	private Clash.Matrix<int> _gradient = new Clash.Matrix<int>(0, 0);
	private Clash.Selection _pick = new Clash.Selection();
	/// <summary>
	/// Sets _use_wmd when any hex on the map carries XWMDFlags; MakeGradient recomputes it on each
	/// run.
	/// </summary>
	private void AssessWMD () {
		_use_wmd = false;
		HexCoor hex = new HexCoor (-1, -1);
		for (int here_x = 0; here_x < Width; here_x++)
		for (int here_y = 0; here_y < Height; here_y++) {
			hex.Set (here_x, here_y);
			if (HasHexFlag (hex, XWMDFlags))
				_use_wmd = true;
		}
	}
	/// <summary>
	/// Multi-source breadth-first search: every seed starts at 0, so the first time a hex is
	/// reached gives its fewest steps from any seed.
	/// </summary>
	private void MakeDanger () {
		System.Collections.Generic.Queue<HexCoor> danger_que;
		danger_que = new System.Collections.Generic.Queue<HexCoor> ();
		PrimeDangerQueue (danger_que);
		WorkDangerQueue (danger_que);
	}
	/// <summary>
	/// Resets every map to its unreached marker. WorkDangerQueue and WorkGradientQueue only write
	/// cells still at int.MaxValue, and WorkFrontlineQueue only writes cells still at 0, so stale
	/// values from a previous run would block the searches.
	/// </summary>
	private void ClearGradient () {
		for (int here_x = 0; here_x < Width; here_x++)
		for (int here_y = 0; here_y < Height; here_y++) {
			_danger[here_x, here_y] = int.MaxValue;
			_frontline[here_x, here_y] = 0;
			_baseline[here_x, here_y] = 0;
			_gradient[here_x, here_y] = int.MaxValue;
		}
	}
	/// <summary>
	/// Seeds are hexes topped by the other side where ForcesInHex holds, which under fog of war
	/// leaves out stacks the other side has not spotted.
	/// </summary>
	private void PrimeDangerQueue (System.Collections.Generic.Queue<HexCoor> danger_que) {
		SideValue that_side = Misc.OtherSide (Now.CurrentSide ());
		HexCoor hex = new HexCoor (-1, -1);
		for (int here_x = 0; here_x < Width; here_x++)
		for (int here_y = 0; here_y < Height; here_y++) {
			hex.Set (here_x, here_y);
			if (TopSide(hex) == that_side && ForcesInHex(hex)) {
				_danger[here_x, here_y] = 0;
				danger_que.Enqueue (new HexCoor (hex));
			}
		}
		// Scheduled arrivals of the other side become danger sources only when IsFOW is false for
		// that side; a hex seeded twice only repeats its neighbour checks.
		if (!IsFOW (that_side))
		foreach (Scheduled sched in Schedule) {
			HexCoor loc = sched.Location;
			if (sched.Side () == that_side) {
				_danger[loc.X, loc.Y] = 0;
				danger_que.Enqueue (new HexCoor (loc));
			}
		}
	}
	private void WorkDangerQueue (System.Collections.Generic.Queue<HexCoor> danger_que) {
		while (danger_que.Count != 0) {
			HexCoor hex = danger_que.Dequeue ();
			// Neighbours get the dequeued hex's value plus one, e.g. enemy hex 0, its neighbours
			// 1, theirs 2. A neighbour is set only while still int.MaxValue and only if
			// CanTraverse allows the step, so water cut off by a blocked crossing stays unreached.
			int danger = _danger[hex.X, hex.Y] + 1;
			for (DirectionValue n_dir = DirectionValue.UpDir;
				n_dir != DirectionValue.NoDir;
				n_dir = Direction.Next (n_dir)) {
				if (this.IsHex(n_dir, hex, ref _thex)
					&& CanTraverse (hex, _thex)
					&& _danger[_thex.X, _thex.Y] == int.MaxValue) {
					_danger[_thex.X, _thex.Y] = danger;
					danger_que.Enqueue (new HexCoor (_thex));
				}
			}
		}
	}
	/// <summary>
	/// A step is refused when either end is water, unless a pontoon bridge joins the pair or that
	/// water hex has a big bridge in the step's direction without XBridgeDamageHex. It is also
	/// refused into XImpassHex terrain or into a hex flagged XImpassibleHex; only the destination
	/// is checked for impassability.
	/// </summary>
	private bool CanTraverse (HexCoor from, HexCoor to) {
		DirectionValue dir = Direction.FromTo (from, to);
		if (Ground(to) == Terrain.XWaterHex
			&& !HasPontoonBridge (from, to)
			&& (!HasBigBridge (to, dir) || HasHexFlag (to, XBridgeDamageHex)))
			return false;
		if (Ground(from) == Terrain.XWaterHex
			&& !HasPontoonBridge (to, from)
			&& (!HasBigBridge (from, dir) || HasHexFlag (from, XBridgeDamageHex)))
			return false;
		if (Ground(to) == Terrain.XImpassHex)
			return false;
		if (HasHexFlag (to, XImpassibleHex))
			return false;
		return true;
	}
	/// <summary>
	/// The frontline spread must finish before the gradient is primed, because PrimeGradientQueue
	/// picks its seeds with IsFrontline, which reads _frontline.
	/// </summary>
	private void MakeFrontline () {
		System.Collections.Generic.Queue<HexCoor> frontline_que;
		System.Collections.Generic.Queue<HexCoor> gradient_que;
		frontline_que = new System.Collections.Generic.Queue<HexCoor> ();
		PrimeFrontlineQueue (frontline_que);
		WorkFrontlineQueue (frontline_que);
		gradient_que = new System.Collections.Generic.Queue<HexCoor> ();
		PrimeGradientQueue (gradient_que);
		WorkGradientQueue (gradient_que);
	}
	/// <summary>
	/// Every hex topped by the current side starts with frontline and baseline both equal to its
	/// danger; a seed whose danger is 0 keeps frontline 0 and so still looks unreached to the
	/// spread and to IsRearArea.
	/// </summary>
	private void PrimeFrontlineQueue (System.Collections.Generic.Queue<HexCoor> frontline_que) {
		SideValue this_side = Now.CurrentSide ();
		HexCoor hex = new HexCoor (-1, -1);
		for (int here_x = 0; here_x < Width; here_x++)
		for (int here_y = 0; here_y < Height; here_y++) {
			hex.Set (here_x, here_y);
			if (TopSide(hex) == this_side) {
				_frontline[here_x, here_y] = _baseline[here_x, here_y] = Danger(hex);
				frontline_que.Enqueue (new HexCoor (hex));
			}
		}
	}
	private void WorkFrontlineQueue (System.Collections.Generic.Queue<HexCoor> frontline_que) {
		const double opt_base = 0.5;
		while (frontline_que.Count != 0) {
			HexCoor hex = frontline_que.Dequeue ();
			double frontline = _frontline[hex.X, hex.Y];
			double baseline = _baseline[hex.X, hex.Y];
			// Each step adds 1 - 0.5*baseline/frontline, which is less than a full step near the
			// source and nearer 1 farther out. From a seed with danger 4: 4 + 1 - 0.5*4/4 = 4.5,
			// then 4.5 + 1 - 2/4.5 ≈ 5.06.
			frontline += 1 - opt_base * baseline / frontline;
			for (DirectionValue n_dir = DirectionValue.UpDir;
				n_dir != DirectionValue.NoDir;
				n_dir = Direction.Next (n_dir)) {
				// A neighbour is claimed only while its frontline is still 0 and its danger is at
				// least the new value, so the spread moves away from the enemy; hexes the danger
				// search never reached hold int.MaxValue and pass the danger test.
				if (this.IsHex(n_dir, hex, ref _thex)
					&& _frontline[_thex.X, _thex.Y] == 0
					&& Danger(_thex) >= frontline) {
					_frontline[_thex.X, _thex.Y] = frontline;
					_baseline[_thex.X, _thex.Y] = baseline;
					frontline_que.Enqueue (new HexCoor (_thex));
				}
			}
		}
	}
	/// <summary>
	/// Every hex for which IsFrontline holds becomes a zero seed; if there are none, the gradient
	/// stays at int.MaxValue everywhere.
	/// </summary>
	private void PrimeGradientQueue (System.Collections.Generic.Queue<HexCoor> gradient_que) {
		HexCoor hex = new HexCoor (-1, -1);
		for (int here_x = 0; here_x < Width; here_x++)
		for (int here_y = 0; here_y < Height; here_y++) {
			hex.Set (here_x, here_y);
			if (IsFrontline (hex)) {
				_gradient[here_x, here_y] = 0;
				gradient_que.Enqueue (new HexCoor (hex));
			}
		}
	}
	private void WorkGradientQueue (System.Collections.Generic.Queue<HexCoor> gradient_que) {
		while (gradient_que.Count != 0) {
			HexCoor hex = gradient_que.Dequeue ();
			int gradient = _gradient[hex.X, hex.Y];
			for (DirectionValue n_dir = DirectionValue.UpDir;
				n_dir != DirectionValue.NoDir;
				n_dir = Direction.Next (n_dir)) {
				if (this.IsHex(n_dir, hex, ref _thex)
					&& _gradient[_thex.X, _thex.Y] == int.MaxValue) {
					// A hex inside the spread area (IsRearArea) takes its parent's value plus one,
					// and any other hex takes the parent's value minus one. For example, a
					// frontline hex at 0 gives rear neighbours 1 and outer neighbours -1.
					// Whichever parent reaches a hex first fixes its value.
					_gradient[_thex.X, _thex.Y] = IsRearArea (_thex) ? gradient + 1 : gradient - 1;
					gradient_que.Enqueue (new HexCoor (_thex));
				}
			}
		}
	}
	/// <summary>
	/// Grows the order boxes from every map hex topped by the current side.
	/// </summary>
	private void MapAIBoxes () {
		SideValue this_side = Now.CurrentSide ();
		HexCoor hex = new HexCoor (-1, -1);
		for (int here_x = 0; here_x < Width; here_x++)
		for (int here_y = 0; here_y < Height; here_y++) {
			hex.Set (here_x, here_y);
			if (TopSide(hex) == this_side)
				UpdateAIBoxes (hex);
		}
	}
	/// <summary>
	/// Passes reinforcement counters of every side at their arrival hexes; UpdateAIBoxes itself
	/// only touches the current side's orders.
	/// </summary>
	private void ReinfAIBoxes () {
		foreach (Reinforce reinf in Reinforcements(SideValue.XNoSide)) {
			HexCoor hex = reinf.Location;
			foreach (Counter counter in reinf.UnitList)
				UpdateAIBoxes (counter, hex);
		}
	}
	/// <summary>
	/// Resets each current-side order's box to (-1,-1,-1,-1) and its HQ to an empty counter at
	/// (-1,-1), the marker the rest of the file treats as no hex.
	/// </summary>
	private void ClearAIBoxes () {
		SideValue this_side = Now.CurrentSide ();
		foreach (Order order in OrderList(this_side)) {
			BoundingBox box = order.Box ();
			box.Set (new BoundingBox (-1, -1, -1, -1));
			order.UpdateHQ (new Counter(null), new HexCoor (-1, -1));
		}
	}
	/// <summary>
	/// Every current-side order whose organisation IsAbove the counter includes the hex in its box.
	/// When the counter is an HQ of exactly that organisation, the order also records the counter
	/// and the hex as its HQ.
	/// </summary>
	private void UpdateAIBoxes (Counter counter, HexCoor hex) {
		UnitItem unit = counter.Unit;
		SideValue this_side = Now.CurrentSide ();
		foreach (Order order in OrderList(this_side)) {
			Item org = order.Org ();
			if (IsAbove (org, counter)) {
				BoundingBox box = order.Box ();
				box.Include (hex);
				if (unit.IsHQ () && org == counter.Org ())
					order.UpdateHQ (counter, hex);
			}
		}
	}
	/// <summary>
	/// Scans the whole map for the nearest hex topped by the other side that is not problem ground.
	/// A strictly closer hex resets _pick with 2 and replaces the choice; an equally close one
	/// replaces it only when _pick.Select() agrees. With no such hex the result is a copy of from.
	/// </summary>
	private HexCoor AdvancePastBad (HexCoor from) {
		HexCoor to = new HexCoor (from);
		SideValue that_side = Misc.OtherSide (Now.CurrentSide ());
		int range = int.MaxValue;
		HexCoor hex = new HexCoor (-1, -1);
		for (int here_x = 0; here_x < Width; here_x++)
		for (int here_y = 0; here_y < Height; here_y++) {
			hex.Set (here_x, here_y);
			int here_range = HexCoor.Range (hex, from);
			if (TopSide(hex) == that_side
				&& !IsProblemGround (hex)
				&& (here_range < range || (here_range == range && _pick.Select ()))) {
					if (here_range < range)
					_pick.Reset (2);
						range = here_range;
						to.Set (hex);
			}
		}
		return to;
	}
	/// <summary>
	/// Own map stacks are assessed as in place, not as reinforcements, and as entrenched when the
	/// hex carries XFortifications.
	/// </summary>
	private void MapAssessForces (System.Collections.Generic.List<Assess> assess) {
		SideValue this_side = Now.CurrentSide ();
		HexCoor loc = new HexCoor (-1, -1);
		for (int here_x = 0; here_x < Width; here_x++)
		for (int here_y = 0; here_y < Height; here_y++) {
			loc.Set (here_x, here_y);
			bool is_entr = HasHexFlag (loc, XFortifications);
			if (TopSide(loc) == this_side)
				AssessForces (assess, Counters(loc), loc, false, is_entr);
		}
	}
	/// <summary>
	/// Reinforcements of the current side are assessed as reinforcements and never as entrenched.
	/// </summary>
	private void ReinfAssessForces (System.Collections.Generic.List<Assess> assess) {
		SideValue this_side = Now.CurrentSide ();
		foreach (Reinforce reinf in Reinforcements(SideValue.XNoSide)) {
			HexCoor loc = reinf.Location;
			if (reinf.Side () == this_side)
				AssessForces (assess, reinf.UnitList, loc, true, false);
		}
	}
	private void SchedAssessForces (System.Collections.Generic.List<Assess> assess) {
		SideValue this_side = Now.CurrentSide ();
		foreach (Scheduled sched in Schedule) {
			HexCoor loc = sched.Location;
			if (sched.Side () == this_side)
				AssessForces (assess, sched.UnitList, loc, true, false);
		}
	}
	private void AssessForces (System.Collections.Generic.List<Assess> assess,
		System.Collections.Generic.List<Counter> list, HexCoor hex, bool is_reinf, bool is_entrenched) {
		foreach (Counter counter in list)
			AssessForces (assess, counter, hex, is_reinf, is_entrenched);
	}
	/// <summary>
	/// Credits the counter to each organisation from its own up the Up chain to the top, so one
	/// counter counts in every echelon above it. The Assess list is searched linearly for that
	/// organisation, and a new entry is appended when none matches. A counter flagged XIsRelieved
	/// adds nothing, since the loop test fails before the first pass.
	/// </summary>
	private void AssessForces (System.Collections.Generic.List<Assess> assess,
		Counter counter, HexCoor hex, bool is_reinf, bool is_entrenched) {
		const uint XIsRelieved = 0x40000000;
		for (Item org = counter.Org (); org != null && ! counter.HasFlag (XIsRelieved); org = org.Up) {
			bool have = false;
			foreach (Assess pain in assess) {
				Item seen = pain.Org;
				if (seen == org) {
					pain.Include (counter, hex, is_reinf, is_entrenched);
					have = true;
					break;
				}
			}
			if (! have) {
				Assess pain = new Assess (org);
				pain.Include (counter, hex, is_reinf, is_entrenched);
				assess.Add (pain);
			}
		}
	}
	/// <summary>
	/// True when any counter in the hex has the XClearedHex flag; an empty hex gives false.
	/// </summary>
	private bool HasBuilding (HexCoor dest) {
		foreach (Counter counter in Counters(dest)) {
			if (counter.HasFlag (XClearedHex))
				return true;
		}
		return false;
	}
	/// <summary>
	/// Offers _pick each neighbour joined to dest by an engineer bridge of any side whose danger is
	/// no higher than dest's, keeping the last one accepted; (-1,-1) comes back when none is.
	/// </summary>
	private HexCoor CrossRiver (HexCoor dest) {
		HexCoor to = new HexCoor (-1, -1);
		_pick.Reset (1);
		for (DirectionValue n_dir = DirectionValue.UpDir;
			n_dir != DirectionValue.NoDir;
			n_dir = Direction.Next (n_dir)) {
			if (this.IsHex(n_dir, dest, ref _thex)
				&& HasEngBridge (dest, _thex, SideValue.XNoSide)
				&& Danger(_thex) <= Danger(dest) && _pick.Select ()) {
				to.Set (_thex);
			}
		}
		return to;
	}
	/// <summary>
	/// One dry step toward the enemy: the neighbour must not be across a river, must not be in a
	/// direction that dest's TankDitch blocks, and must have strictly lower danger; the choice goes
	/// through _pick, and (-1,-1) comes back when none passes.
	/// </summary>
	private HexCoor AdvanceGround (HexCoor dest) {
		HexCoor to = new HexCoor (-1, -1);
		_pick.Reset (1);
		for (DirectionValue n_dir = DirectionValue.UpDir;
			n_dir != DirectionValue.NoDir;
			n_dir = Direction.Next (n_dir)) {
			if (this.IsHex(n_dir, dest, ref _thex)
				&& !HasRiver (dest, _thex)
				&& !TankDitch (dest).Has (n_dir)
				&& Danger(_thex) < Danger(dest)
				&& _pick.Select ()) {
				to.Set (_thex);
			}
		}
		return to;
	}
	/// <summary>
	/// Crosses an engineer bridge next to dest, then steps by AdvanceGround until danger reaches 0
	/// or no step is found. Each step strictly lowers danger, so the loop ends. If CrossRiver finds
	/// no bridge neighbour, dest is returned unchanged.
	/// </summary>
	protected HexCoor AdvanceAcrossRiver (HexCoor dest) {
		HexCoor from = CrossRiver (dest);
		if (! from.IsValid ())
			return dest;
		while (Danger(from) > 0) {
			HexCoor to = AdvanceGround (from);
			if (! to.IsValid ())
				break;
			from.Set (to);
		}
		return from;
	}
	/// <summary>
	/// One step toward the enemy: a neighbour with strictly lower danger that is not problem
	/// ground, chosen through _pick, or (-1,-1) when none qualifies.
	/// </summary>
	protected HexCoor AdvanceHex (HexCoor from) {
		HexCoor to = new HexCoor (-1, -1);
		_pick.Reset (1);
		for (DirectionValue n_dir = DirectionValue.UpDir;
			n_dir != DirectionValue.NoDir;
			n_dir = Direction.Next (n_dir)) {
			if (this.IsHex(n_dir, from, ref _thex)
				&& Danger(_thex) < Danger(from)
				&& !IsProblemGround (_thex)
				&& _pick.Select ()) {
				to.Set (_thex);
			}
		}
		return to;
	}
	/// <summary>
	/// Repeats AdvanceHex from a copy of hex until danger reaches 0 or no step is possible;
	/// starting at danger 3 it takes at most three steps.
	/// </summary>
	protected HexCoor AdvanceToGood (HexCoor hex) {
		HexCoor next = new HexCoor (hex);
		while (Danger(next) > 0) {
			HexCoor here = AdvanceHex (next);
			if (! here.IsValid ())
				break;
			next.Set (here);
		}
		return next;
	}
	/// <summary>
	/// Only a hex with an unbridged river or ditch and no engineer bridge qualifies. Among those, a
	/// hex holding an XClearedHex counter always does; otherwise some neighbour across an unbridged
	/// river or ditch must have higher danger than dest, so dest is the side fewer steps from the
	/// enemy.
	/// </summary>
	protected bool WantsToCrossRiver (HexCoor dest) {
		if (! HasUnbridgedRiverDitch (dest))
			return false;
		if (HasEngBridge (dest))
			return false;
		if (HasBuilding (dest))
			return true;
		for (DirectionValue n_dir = DirectionValue.UpDir;
			n_dir != DirectionValue.NoDir;
			n_dir = Direction.Next (n_dir))
			if (this.IsHex(n_dir, dest, ref _thex)
				&& HasUnbridgedRiverDitch (dest, _thex)
				&& Danger(dest) < Danger(_thex))
				return true;
		return false;
	}
	/// <summary>
	/// Fills one Assess list from map stacks, then scheduled arrivals, then reinforcements; the
	/// list is not cleared here, so entries already in it keep accumulating.
	/// </summary>
	protected void AssessForces (System.Collections.Generic.List<Assess> assess) {
		MapAssessForces (assess);
		SchedAssessForces (assess);
		ReinfAssessForces (assess);
	}
	/// <summary>
	/// Removes every order in the side's list whose organisation equals org; the index only
	/// advances when nothing was removed, so adjacent matches are not skipped.
	/// </summary>
	protected void DelOrder (Item org) {
		SideValue side = org.Side ();
		for (int index = 0; index < OrderList(side).Count; ) {
			Order order = OrderList(side)[index];
			if (order.Org () == org)
				OrderList(side).RemoveAt (index);
			else
				++ index;
		}
	}
	/// <summary>
	/// Counts hexes in the radius-2 box from MakeBox that lie exactly two hexes from center with
	/// danger 3 or more, and returns true only when there are none.
	/// </summary>
	protected bool SurroundDanger (HexCoor center) {
		int danger = 0;
		int lower_x, upper_x, lower_y, upper_y;
		MakeBox (center, 2, out lower_x, out upper_x, out lower_y, out upper_y);
		HexCoor hex = new HexCoor (-1, -1);
		for (int here_x = lower_x; here_x <= upper_x; here_x++)
		for (int here_y = lower_y; here_y <= upper_y; here_y++) {
			hex.Set (here_x, here_y);
			if (HexCoor.Range (center, hex) == 2
				&& Danger(hex) >= 3)
				danger++;
		}
		return danger == 0;
	}
	/// <summary>
	/// True when hex0 comes no later than hex1 in the walk NextScan makes for dir, with equal hexes
	/// counting as true. XTopLeft walks rows of rising Y with X rising inside each row, so (5,2)
	/// precedes (1,3). An unlisted dir gives true.
	/// </summary>
	protected bool InScanOrder (HexCoor hex0, HexCoor hex1, ProcDir dir) {
		switch (dir) {
		case ProcDir.XTopLeft:
			return hex0.Y < hex1.Y || (hex0.Y == hex1.Y && hex0.X <= hex1.X);
		case ProcDir.XLeftTop:
			return hex0.X < hex1.X || (hex0.X == hex1.X && hex0.Y <= hex1.Y);
		case ProcDir.XTopRight:
			return hex0.Y < hex1.Y || (hex0.Y == hex1.Y && hex0.X >= hex1.X);
		case ProcDir.XRightTop:
			return hex0.X > hex1.X ||(hex0.X == hex1.X && hex0.Y <= hex1.Y);
		case ProcDir.XBottomLeft:
			return hex0.Y > hex1.Y || (hex0.Y == hex1.Y && hex0.X <= hex1.X);
		case ProcDir.XLeftBottom:
			return hex0.X < hex1.X || (hex0.X == hex1.X && hex0.Y >= hex1.Y);
		case ProcDir.XBottomRight:
			return hex0.Y > hex1.Y || (hex0.Y == hex1.Y && hex0.X >= hex1.X);
		case ProcDir.XRightBottom:
			return hex0.X > hex1.X || (hex0.X == hex1.X && hex0.Y >= hex1.Y);
		}
		return true;
	}
	public System.Collections.Generic.List<Order> OrderList(SideValue side) {
		return _orders.OrderList (side);
	}
	/// <summary>
	/// Passes the order's organisation, box, HQ and HQ location to the five-argument UpdateAIBox,
	/// then writes the possibly changed HQ back through UpdateHQ.
	/// </summary>
	protected void UpdateAIBox (HexCoor hex, Order order) {
		Item org = order.Org ();
		BoundingBox box = order.Box ();
		Counter hq = order.HQ ();
		HexCoor location = order.Location ();
		UpdateAIBox (hex, org, box, ref hq, location);
		order.UpdateHQ (hq, location);
	}
	/// <summary>
	/// Prefers walking down the danger map; only when AdvanceToGood's result is the same as hex
	/// does it fall back to the nearest enemy hex on good ground from AdvancePastBad.
	/// </summary>
	protected HexCoor AdvanceToContact (HexCoor hex) {
		HexCoor dest = AdvanceToGood (hex);
		if (dest != hex)
			return dest;
		dest = AdvancePastBad (hex);
		return dest;
	}
	/// <summary>
	/// Covers water, marsh, swamp, XImpassHex terrain and the XImpassibleHex flag, which is broader
	/// than OffLimits, since OffLimits ignores marsh and swamp.
	/// </summary>
	protected bool IsProblemGround (HexCoor hex) {
		if (HasHexFlag (hex, XImpassibleHex))
			return true;
		switch (Ground(hex)) {
		case Terrain.XWaterHex:
		case Terrain.XMarshHex:
		case Terrain.XSwampHex:
		case Terrain.XImpassHex:
			return true;
		}
		return false;
	}
	public int Danger (HexCoor hex) {
		return _danger[hex.X, hex.Y];
	}
	protected void UpdateAIBoxes (HexCoor hex) {
		System.Collections.Generic.List<Counter> list = Counters (hex);
		foreach (Counter counter in list)
			UpdateAIBoxes (counter, hex);
	}
	protected double Frontline (HexCoor hex) {
		return _frontline[hex.X, hex.Y];
	}
	protected double Baseline (HexCoor hex) {
		return _baseline[hex.X, hex.Y];
	}
	protected double Gradient (HexCoor hex) {
		return _gradient[hex.X, hex.Y];
	}
	/// <summary>
	/// A hex reached by the frontline spread and not off limits counts as frontline when some
	/// on-map neighbour that is not off limits was never reached, i.e. it lies on the edge of the
	/// spread area.
	/// </summary>
	public bool IsFrontline (HexCoor hex) {
		if (Frontline(hex) == 0 || OffLimits (hex))
			return false;
		for (DirectionValue n_dir = DirectionValue.UpDir;
			n_dir != DirectionValue.NoDir;
			n_dir = Direction.Next (n_dir))
			if (this.IsHex(n_dir, hex, ref _thex) && !OffLimits(_thex) && Frontline(_thex) == 0)
				return true;
		return false;
	}
	public bool IsRearArea (HexCoor hex) {
		return Frontline(hex) != 0;
	}
	/// <summary>
	/// Flags frontline hexes whose frontline value has grown beyond twice the danger of the seed it
	/// spread from; baseline 3 with frontline 7 gives 2.33 and qualifies.
	/// </summary>
	public bool IsProblemHex (HexCoor hex) {
		return IsFrontline (hex) && Frontline(hex) / Baseline(hex) > 2;
	}
	/// <summary>
	/// Per-side AI control, indexed by (int) SideValue, so only two side values fit.
	/// </summary>
	protected AIControl[] _ai = new AIControl [2];
	protected bool[] _fow = new bool [2];
	protected void FirstScan () {
		// The random factor scaled by NumberProcDir is truncated to pick a scan direction; a draw
		// of 0.3 gives 2.4 and so direction 2.
		_scan_dir = (ProcDir) (int) (Misc.random () * (double) NumberProcDir);
		BoundingBox box = new BoundingBox (0, 0, Width - 1, Height - 1);
		FirstScan (ref _scan, _scan_dir, box);
	}
	/// <summary>
	/// Places scan at the box corner its direction starts from; the two directions sharing a corner
	/// differ only in whether NextScan moves along rows or columns first.
	/// </summary>
	protected void FirstScan (ref HexCoor scan, ProcDir dir, BoundingBox box) {
		switch (dir) {
		case ProcDir.XTopLeft:
		case ProcDir.XLeftTop:
			box.UpperLeft (ref scan);
			break;
		case ProcDir.XTopRight:
		case ProcDir.XRightTop:
			box.UpperRight (ref scan);
			break;
		case ProcDir.XBottomLeft:
		case ProcDir.XLeftBottom:
			box.LowerLeft (ref scan);
			break;
		case ProcDir.XBottomRight:
		case ProcDir.XRightBottom:
			box.LowerRight (ref scan);
			break;
		}
	}
	protected void NextScan () {
		BoundingBox box = new BoundingBox (0, 0, Width - 1, Height - 1);
		NextScan (ref _scan, _scan_dir, box);
	}
	/// <summary>
	/// Steps scan one hex along its fast axis, wraps to the next line at the far edge, and sets
	/// (-1,-1) after the last hex. For XTopLeft on a box spanning 0..9 by 0..4, (9,2) becomes (0,3)
	/// and (9,4) becomes (-1,-1).
	/// </summary>
	protected void NextScan (ref HexCoor scan, ProcDir dir, BoundingBox box) {
		switch (dir) {
		case ProcDir.XTopLeft:
			scan.Set (scan.X + 1, scan.Y);
			if (scan.X > box.UpperX)
				scan.Set (box.LowerX, scan.Y + 1);
			if (scan.Y > box.UpperY)
				scan.Set (-1, -1);
			break;
		case ProcDir.XLeftTop:
			scan.Set (scan.X, scan.Y + 1);
			if (scan.Y > box.UpperY)
				scan.Set (scan.X + 1, box.LowerY);
			if (scan.X > box.UpperX)
				scan.Set (-1, -1);
			break;
		case ProcDir.XTopRight:
			scan.Set (scan.X - 1, scan.Y);
			if (scan.X < box.LowerX)
				scan.Set (box.UpperX, scan.Y + 1);
			if (scan.Y > box.UpperY)
				scan.Set (-1, -1);
			break;
		case ProcDir.XRightTop:
			scan.Set (scan.X, scan.Y + 1);
			if (scan.Y > box.UpperY)
				scan.Set (scan.X - 1, box.LowerY);
			if (scan.X < box.LowerX)
				scan.Set (-1, -1);
			break;
		case ProcDir.XBottomLeft:
			scan.Set (scan.X + 1, scan.Y);
			if (scan.X > box.UpperX)
				scan.Set (box.LowerX, scan.Y - 1);
			if (scan.Y < box.LowerY)
				scan.Set (-1, -1);
			break;
		case ProcDir.XLeftBottom:
			scan.Set (scan.X, scan.Y - 1);
			if (scan.Y < box.LowerY)
				scan.Set (scan.X + 1, box.UpperY);
			if (scan.X > box.UpperX)
				scan.Set (-1, -1);
			break;
		case ProcDir.XBottomRight:
			scan.Set (scan.X - 1, scan.Y);
			if (scan.X < box.LowerX)
				scan.Set (box.UpperX, scan.Y - 1);
			if (scan.Y < box.LowerY)
				scan.Set (-1, -1);
			break;
		case ProcDir.XRightBottom:
			scan.Set (scan.X, scan.Y - 1);
			if (scan.Y < box.LowerY)
				scan.Set (scan.X - 1, box.UpperY);
			if (scan.X < box.LowerX)
				scan.Set (-1, -1);
                        break;
		}
	}
	/// <summary>
	/// Sizes all four maps to the current Width and Height and fills them with unreached markers;
	/// it runs from the constructor and again after ReadModuleData.
	/// </summary>
	private void AllocateAll () {
		_danger.Size (Width, Height);
		_frontline.Size (Width, Height);
		_baseline.Size (Width, Height);
		_gradient.Size (Width, Height);
		ClearGradient ();
	}
	protected override bool ReadModuleData () {
		bool good = base.ReadModuleData ();
		AllocateAll ();
		return good;
	}
	/// <summary>
	/// Order matters: the danger map feeds the frontline test, and the frontline feeds the gradient
	/// seeds.
	/// </summary>
	protected void MakeGradient () {
		ClearGradient ();
		MakeDanger ();
		MakeFrontline ();
		AssessWMD ();
	}
	/// <summary>
	/// Any counter in hex that org IsAbove extends box; an HQ counter of exactly org replaces hq
	/// and moves location to hex, so with several such counters the last one in the list wins.
	/// </summary>
	protected void UpdateAIBox(HexCoor hex, Item org, BoundingBox box, ref Counter hq, HexCoor location) {
		foreach (Counter counter in Counters(hex)) {
			UnitItem unit = counter.Unit;
			if (IsAbove(org, counter)) {
				box.Include (hex);
				if (unit.IsHQ () && org == counter.Org ()) {
					hq = counter;
					location.Set (hex);
				}
			}
		}
	}
	protected bool OffLimits (HexCoor hex) {
		return Ground(hex) == Terrain.XWaterHex
			|| Ground(hex) == Terrain.XImpassHex
			|| HasHexFlag (hex, XImpassibleHex);
	}
	protected AIData _ai_data = new AIData ();
	/// <summary>
	/// Keeps one order per organisation. An existing order for the same organisation is overwritten
	/// only when replace is set. Flag 8 carries over whenever the old order had it, and flag 2
	/// carries over when the old order had it without a valid destination, unless the new order has
	/// flag 1. Otherwise the new order goes in front of the first order whose organisation IsAbove
	/// its own, or at the end.
	/// </summary>
	protected void AddNewOrder (Order order, bool replace) {
		Item org = order.Org ();
		SideValue side = org.Side ();
		for (int i = 0; i < OrderList(side).Count; i++) {
			Order scan = OrderList(side)[i];
			Item item = scan.Org ();
			if (item == org) {
				if (replace) {
					bool not_loc = ! scan.Dest().IsValid() && scan.HasFlag(2u);
					bool is_cons = scan.HasFlag(8u);
					scan.Set (order);
					if (not_loc && !order.HasFlag(1u))
						scan.AddFlag (2u);
					if (is_cons)
						scan.AddFlag (8u);
				}
				return;
			} else if (item.IsAbove(org)) {
				OrderList(side).Insert (i, order);
				return;
			}
		}
		OrderList(side).Add (order);
	}
	/// <summary>
	/// Clearing first resets every box and HQ, so the later Include and UpdateHQ calls reflect only
	/// current positions.
	/// </summary>
	protected void RedoAIBoxes () {
		ClearAIBoxes ();
		MapAIBoxes ();
		ReinfAIBoxes ();
	}
	/// <summary>
	/// Both sides start with AI control value 0 and fog of war off, and the scan walk starts in a
	/// random corner of the whole map.
	/// </summary>
	public AI (Clash.FileOpener file_open) : base (file_open) {
		_ai[0] = _ai[1] = (AIControl) 0;
		_fow[0] = _fow[1] = false;
		FirstScan ();
		AllocateAll ();
		_acting = false;
	}
	public void Clear () {
		base.Clear();
		FirstScan ();
	}
	public bool New (System.IO.TextReader istr, out string message, int options) {
		bool good = base.New (istr, out message, options);
		FirstScan ();
		return good;
	}
	public bool Read (System.IO.TextReader istr, bool promote) {
		bool good = base.Read (istr, promote);
		FirstScan ();
		return good;
	}
	public string NewPhase () {
		string message = base.NewPhase ();
		FirstScan ();
		return message;
	}
	/// <summary>
	/// XNoSide stands for the current side.
	/// </summary>
	public override bool IsFOW(SideValue side) {
		if (side == SideValue.XNoSide)
			side = Now.CurrentSide();
		return _fow[(int) side];
	}
	public override void SetFOW(SideValue side, bool is_fow) {
		_fow[(int) side] = is_fow;
	}
	public virtual void SetFOW(bool is_fow) {
		SideValue side = Now.CurrentSide ();
		_fow[(int) side] = is_fow;
	}
	public override bool IsAI (SideValue side = SideValue.XNoSide) {
		if (side == SideValue.XNoSide)
			side = Now.CurrentSide();
		return _ai[(int) side] == AIControl.XAIAuto;
	}
	public override void SetAI (SideValue side, bool is_ai) {
		_ai[(int) side] = (AIControl) (is_ai ? 1 : 0);
	}
	/// <summary>
	/// When fog of war is set for the hex's top side, its forces count only if IsSpotted with the
	/// other side gives SpottedYes; this keeps unspotted stacks out of the danger seeds.
	/// </summary>
	public override bool ForcesInHex(HexCoor hex) {
		if (base.ForcesInHex(hex)) {
			SideValue side = TopSide(hex);
			SideValue that_side = Misc.OtherSide (side);
			if (_fow[(int) side] && IsSpotted(hex, that_side) != SpottedValue.SpottedYes)
				return false;
			return true;
		}
		return false;
	}
	public override bool ForcesInHexTS(HexCoor hex) {
		if (base.ForcesInHexTS(hex)) {
			SideValue side = TopSide(hex);
			SideValue that_side = Misc.OtherSide (side);
			if (_fow[(int) side] && IsSpottedTS(hex, that_side) != SpottedValue.SpottedYes)
				return false;
			return true;
		}
		return false;
	}
	/// <summary>
	/// Under fog of war for the current side, only on-map hexes for which IsSpotted with the other
	/// side gives SpottedYes are reported.
	/// </summary>
	public bool ReportAI (HexCoor hex) {
		SideValue this_side = Now.CurrentSide ();
		SideValue that_side = Misc.OtherSide (this_side);
		if (_fow[(int) this_side])
			return OnMap(hex) && IsSpotted(hex, that_side) == SpottedValue.SpottedYes;
		return true;
	}
	protected HexCoor _scan = new HexCoor (-1, -1);
	private HexCoor _thex = new HexCoor (-1, -1);
	protected OrderSet _orders = new OrderSet ();
	protected bool _acting;
	protected bool _use_wmd;
	protected ProcDir _scan_dir;
}
/// <summary>
/// Chooses and carries out air missions for the computer side. AirAI must run first, because it
/// stores the chosen craft index and target hex in _air and _hex, which AirOK then reads.
/// </summary>
public class AIAir : AI {
	const string MsgAirMission = "Air mission";
	const string MsgAirReconS = "Air Recon";
	const string MsgNoAirRecon = "Air recon mission cancelled";
	const string MsgNoAirStrike = "Air strike mission cancelled";
	private HexCoor _hex = new HexCoor (-1, -1);
	private int _air;
	private bool _is_carpet;
	/// <summary>
	/// A separate chooser from the private _pick in AI.
	/// </summary>
	private Clash.Selection _pick = new Clash.Selection ();
	/// <summary>
	/// Offers each current-side craft that CanAirMission allows to _pick and keeps the last one
	/// accepted, noting whether it is recon or heavy bomber. The pick is then dropped with
	/// threshold 1/(n_pick+1); with 3 accepted craft, a draw below 0.25 sets _air to -1.
	/// </summary>
	private bool AirPickAI () {
		bool is_recon = false;
		_air = 0;
		int n_pick = 0;
		SideValue this_side = Now.CurrentSide ();
		_is_carpet = false;
		_pick.Reset (1);
		for (int n_air = 0; n_air < AirSupport.Count; n_air++) {
			Counter air_counter = AirSupport[n_air];
			UnitItem unit = air_counter.Unit;
			if (unit.Side () == this_side
				&& CanAirMission (air_counter)
				&& _pick.Select ()) {
				_air = n_air;
				is_recon = (unit.Type == TypeValue.XReconAirType);
				_is_carpet = (unit.Type == TypeValue.XHvyBomberType);
				n_pick++;
			}
		}
		if (Misc.random() < (1.0 / (n_pick + 1)))
			_air = -1;
		return is_recon;
	}
	/// <summary>
	/// Scans the whole map for hexes IsGoodAirHex accepts for the chosen craft, keeping the last
	/// one _pick accepts; when none is kept, _air becomes -1.
	/// </summary>
	private bool AirMissionAI (bool is_recon) {
		_hex.Set (-1, -1);
		_pick.Reset (1);
		Counter air_counter = AirSupport[_air];
		HexCoor hex = new HexCoor (-1, -1);
		for (int here_x = 0; here_x < Width; here_x++)
		for (int here_y = 0; here_y < Height; here_y++) {
			hex.Set (here_x, here_y);
			if (IsGoodAirHex(air_counter, hex, is_recon)
				&& _pick.Select()) {
				_hex.Set (hex);
			}
		}
		if (_hex.IsValid ())
			return true;
		_air = -1;
		return false;
	}
	/// <summary>
	/// Recon accepts any hex whose objective belongs to the other side. A strike needs an
	/// enemy-topped hex that is not only flying helicopters and that CanAirStrike allows. For a
	/// heavy bomber, NearForces must also find no own forces within CarpetScatter(). The hex must
	/// be spotted or flagged XSpottedHex.
	/// </summary>
	private bool IsGoodAirHex (Counter air_counter, HexCoor hex, bool is_recon) {
		SideValue this_side = Now.CurrentSide ();
		SideValue that_side = Misc.OtherSide (this_side);
		if (is_recon) {
			Objective obj = GetObjective (hex);
			return obj.Side () == that_side;
		} else {
			if (TopSide(hex) != that_side)
				return false;
			if (AllFlyingHelicopters (hex))
				return false;
			if (! CanAirStrike (air_counter, hex))
				return false;
			if (_is_carpet && NearForces (hex, CarpetScatter (), this_side))
				return false;
			return IsSpotted (hex) != 0 || HasHexFlag (hex, XSpottedHex);
		}
	}
	private string AirReconAI () {
		Counter air_counter = AirSupport[_air];
		if (air_counter.Strength != 0) {
			AirRecon (air_counter, _hex);
			return MsgAirReconS;
		} else {
			return MsgNoAirRecon;
		}
	}
	/// <summary>
	/// The unit index is drawn before the strength check; a zero-strength craft cancels the
	/// mission, and otherwise Bomb receives that index.
	/// </summary>
	private string AirStrikeAI () {
		int select = AIAirStrikeSelect ();
		Counter air_counter = AirSupport[_air];
		if (air_counter.Strength != 0)
			return Bomb (air_counter, _hex, select);
		else
			return MsgNoAirStrike;
	}
	/// <summary>
	/// Scales the random factor by the hex's unit count and truncates; with 3 units a draw of 0.7
	/// gives 2.1 and so index 2.
	/// </summary>
	private int AIAirStrikeSelect () {
		int n_count = TotalUnits (_hex);
		return (int) (Misc.random () * (double) n_count);
	}
	public AIAir (Clash.FileOpener file_open) : base (file_open) {
		_air = 0;
		_is_carpet = false;
	}
	/// <summary>
	/// Returns false with air -1 when CanAirMissionI(false) refuses. A found target of a heavy
	/// bomber, or of any craft when Misc.IsOlder holds, is scattered by CarpetScatter() before it
	/// is handed back. The final hex and index stay in _hex and _air for AirOK.
	/// </summary>
	public bool AirAI (out HexCoor hex, out int air) {
		air = -1;
		if (! CanAirMissionI (false)) {
			hex = new HexCoor (-1, -1);
			return false;
		}
		bool is_recon = AirPickAI ();
		if (_air != -1) {
			bool found = AirMissionAI (is_recon);
			if (_is_carpet || Misc.IsOlder ()) {
				if (_hex.IsValid ())
					ScatterCarpet (ref _hex, CarpetScatter ());
			}
			hex = _hex;
			air = _air;
			return found;
		}
		hex = new HexCoor (-1, -1);
		return false;
	}
	/// <summary>
	/// Flies the mission stored by AirAI as recon or strike according to the craft's type; it
	/// indexes AirSupport with _air, so it belongs after AirAI returned true.
	/// </summary>
	public string AirOK(out HexCoor hex, out int air) {
		hex = _hex;
		air = _air;
		Counter air_counter = AirSupport[_air];
		UnitItem unit = air_counter.Unit;
		if (unit.Type == TypeValue.XReconAirType)
			return AirReconAI ();
		else
			return AirStrikeAI ();
	}
}
