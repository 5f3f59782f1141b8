using System;
using System.Collections.Generic;

using System.IO;
using Clash;

/// <summary>
/// AI controller for the game.
/// </summary>
public class Control : AIMove
	{
	/// <summary>
	/// Make an AI controller that opens its files with a file opener.
	/// </summary>
	public Control(FileOpener file_open)
		: base(file_open)
		{
		}

	/// <summary>
	/// Read a new scenario from a stream.  Also determine the first orders.
	/// </summary>
	public bool New(TextReader istr, AIControl [] ai, bool [] fow, out String message, int options)
		{
		_ai[0] = ai[0];
		_ai[1] = ai[1];
		_fow[0] = fow[0];
		_fow[1] = fow[1];
		OrderList(SideValue.XAlliedSide).Clear();
		OrderList(SideValue.XAxisSide).Clear();
		// Orders are cleared before the scenario loads, so only preorders and new orders exist
		// afterwards.
		bool scn = New(istr, out message, options);
		SideValue side = Now.CurrentSide();
		if (IsAI(side))
			{
			SetPreOrders(side);
			MakeGradient();
			DetermineOrders();
			}
		// The side not moving only gets its preorders. Its full orders wait for its own start
		// phase.
		SideValue other = Misc.OtherSide(side);
		if (IsAI(other))
			{
			SetPreOrders(other);
			}
		return scn;
		}

	/// <summary>
	/// Update the AI states and then determine new orders.
	/// </summary>
	public String NewPhase()
		{
		String msg = base.NewPhase();
		SideValue side = Now.CurrentSide();
		PhaseValue phase = Now.CurrentPhase();
		// Gradient and boxes are redone only at the start phase. A human side with existing orders
		// still gets them refreshed.
		if (phase == PhaseValue.XMovePhase)
			{
			if (IsAI(side))
				{
				MakeGradient();
				RedoAIBoxes();
				DetermineOrders();
				}
			else if (OrderList(side).Count != 0)
				{
				MakeGradient();
				RedoAIBoxes();
				}
			}
		if (IsAI(side))
			{
			SetPreOrders(side);
			}
		return msg;
		}

	/// <summary>
	/// Read the AI file from a stream.  Also determine new orders.
	/// </summary>
	public bool Read(TextReader istr, bool promote = true)
		{
		// Both AI controls and both fog settings are reset so a failed read does not leave stale
		// values.
		_ai[0] = _ai[1] = _ai[1] = 0;
		_fow[0] = _fow[1] = false;
		OrderList(SideValue.XAlliedSide).Clear();
		OrderList(SideValue.XAxisSide).Clear();
		// The AI settings, then Allied orders and Axis orders, follow the base data in this order;
		// Write must keep the same order.
		if (base.Read(istr, promote))
			{
			int ai;int fi;
			if (!StreamIO.Read(istr, out ai) || !StreamIO.Read(istr, out fi))
				return false;
			_ai[0] = (AIControl)ai;
			_fow[0] = (fi != 0);
			if (!StreamIO.Read(istr, out ai) || !StreamIO.Read(istr, out fi))
				return false;
			_ai[1] = (AIControl)ai;
			_fow[1] = (fi != 0);
			if (!(ReadOrders(istr, SideValue.XAlliedSide)))
				return false;
			if (!(ReadOrders(istr, SideValue.XAxisSide)))
				return false;
			SideValue side = Now.CurrentSide();
			if (IsAI(side))
				{
				MakeGradient();
				InitMove();
				}
			Console.WriteLine("Successful AI.Read");
			return true;
			}
		return false;
		}

	/// <summary>
	/// Write the AI file to a stream.
	/// </summary>
	public bool Write(TextWriter ostr)
		{
		if (base.Write(ostr))
			{
			// Each line holds the control value and 1 or 0 for fog, in the order Read expects.
			ostr.Write((int)_ai[0]); ostr.Write(' '); ostr.Write(_fow[0] ? 1 : 0); ostr.WriteLine();
			ostr.Write((int)_ai[1]); ostr.Write(' '); ostr.Write(_fow[1] ? 1 : 0); ostr.WriteLine();
			WriteOrders(ostr, SideValue.XAlliedSide);
			WriteOrders(ostr, SideValue.XAxisSide);
			Console.WriteLine("Successful AI.Write");
			return true;
			}
		return false;
		}

	/// <summary>
	/// A description of the current state of the game.
	/// </summary>
	public override String NowDesc()
		{
		 String desc =  base.NowDesc();
		 // XNoSide is used here to ask whether any side is under AI control.
		 if (IsAI(SideValue.XNoSide))
			desc += MsgAIControl;
		 return desc;
		}

	private const String  MsgAIControl = " A/I";

	private HexCoor  _thex = new HexCoor(-1, -1);

	// Set orders for a side.  The type of order depends on strategy and process.

	private void  DetermineOrders()
		{
		// _acting is cleared here and set again only by SingleOrder or ActLogic.
		_acting = false;
		List<Assess> assess = new List<Assess>();
		AssessForces(assess);
		List<HexCoor> objectives = new List<HexCoor>();
		ListObjectives(objectives);
		// A friendly exit scenario takes priority over blocking an enemy exit. Only when neither
		// applies is the scenario sized.
		if (FriendlyExit(objectives))
			{
			ExitOrder(assess);
			}
		else if (EnemyExit(objectives))
			{
			BlockOrder(assess);
			}
		else if (SimpleScenario(assess, objectives))
			{
			SingleOrder(assess);
			}
		else
			{
			MultipleOrder(assess, objectives);
			}
		}

	// The side has a turn to control units exiting off one side of the map.

	private bool  FriendlyExit(List<HexCoor> objectives)
		{
		SideValue side = Now.CurrentSide();
		return (ExitScenario(objectives, side));
		}

	// The enemy has a turn to control units exiting off one side of the map.

	private bool  EnemyExit(List<HexCoor> objectives)
		{
		SideValue side = Now.CurrentSide();
		SideValue other = Misc.OtherSide(side);
		return (ExitScenario(objectives, other));
		}

	// One side has a turn to control units exiting off one side of the map.

	private bool  ExitScenario(List<HexCoor> objectives, SideValue side)
		{
		SideValue other = Misc.OtherSide(side);
		bool has_exit_objective = false;
		foreach (HexCoor hex in objectives)
			{
			Objective objective = GetObjective(hex);
			if (objective.Side() == side)
				{
				// Negative objective values mark exit hexes. Any positive objective for either
				// side means this is not a pure exit scenario.
				if (objective.Value < 0)
					{
					has_exit_objective = true;
					}
				else
					{
					return (false);
					}
				}
			else if (objective.Side() == other)
				{
				return (false);
				}
			}
		return (has_exit_objective);
		}

	// If the only decision is which division to direct to a simple objective.
	//
	// Simple scenario: One divisions against easy defense.

	private bool  SimpleScenario(List<Assess> assess, List<HexCoor> objectives)
		{
		// One division or fewer on the map, and at most one own objective, lets a single order to
		// the central objective suffice.
		return (DivisionCount(assess) <= 1 && ObjectiveCount(objectives) <= 1);
		}

	// There are several decisions involved.  Unit subtypes, conditions, strategies, are considered.

	private void  MultipleOrder(List<Assess> assess, List<HexCoor> objectives)
		{
		EvalAssessment(assess);
		if (ShouldAttack(objectives))
			{
			ActLogic(assess, objectives);
			}
		else
			{
			ReactLogic(assess, objectives);
			}
		}

	// Tendency to lead with offense or rely on defense based on:
	// Exit scenario objectives, HQ presence, Amphib reserves, VPoints.

	private bool  ShouldAttack(List<HexCoor> objectives)
		{
		SideValue side = Now.CurrentSide();
		SideValue other = Misc.OtherSide(side);
		// The tests run in priority order: an exit objective, then holding every objective, then
		// the enemy holding them, then amphibious reserves, then the point balance.
		if (HasExitObjective(objectives, side))
			{
			return (true);
			}
		else if (HasAllObjectives(objectives, side))
			{
			return (false);
			}
		else if (HasAllObjectives(objectives, other))
			{
			return (true);
			}
		else if (HasAmphibReinf(side))
			{
			return (true);
			}
		else if (HasAmphibReinf(other))
			{
			return (false);
			}
		return (HasMorePoints());
		}

	// Whether "exit the map" objectives are among the objectives.

	private bool  HasExitObjective(List<HexCoor> objectives, SideValue side)
		{
		foreach (HexCoor hex in objectives)
			{
			Objective objective = GetObjective(hex);
			if (objective.Value < 0 && objective.Side() == side)
				{
				return (true);
				}
			}
		return (false);
		}

	// Whether all the objectives are controlled by one side.

	private bool  HasAllObjectives(List<HexCoor> objectives, SideValue side)
		{
		// An empty list counts as nobody holding all objectives, so ShouldAttack moves on to later
		// tests.
		if (objectives.Count == 0)
			return false;
		foreach (HexCoor hex in objectives)
			{
			Objective objective = GetObjective(hex);
			// Exit objectives (value 0 or less) are ignored when checking control.
			if (objective.Value > 0 && objective.Side() != side)
				{
				return (false);
				}
			}
		return (true);
		}

	// VPoints for strategy.

	private bool  HasMorePoints()
		{
		SideValue side = Now.CurrentSide();
		int points = 0;
		HexCoor hex = new HexCoor(-1, -1);
		for (int x = 0; x < Width; ++x)
			{
			for (int y = 0; y < Height; ++y)
				{
				hex.Set(x, y);
				foreach (Counter counter in Counters(hex))
					{
					UnitItem unit = counter.Unit;
					int unscaled_points = unit.VPoints() * counter.Strength;
					// Counters below full strength weigh ten times their VPoints times strength.
					// Friendly points add and enemy points subtract; a positive total favours
					// attack.
					if (unit.StrengthOf() != StrengthValue.XMenStrength)
						{
						unscaled_points *= 10;
						}
					if (unit.Side() == side)
						{
						points += unscaled_points;
						}
					else
						{
						points -= unscaled_points;
						}
					}
				}
			}
		return (points > 0);
		}

	// Get the objectives from the map.

	private void  ListObjectives(List<HexCoor> objectives)
		{
		HexCoor hex = new HexCoor(-1, -1);
		for (int x = 0; x < Width; ++x)
			{
			for (int y = 0; y < Height; ++y)
				{
				hex.Set(x, y);
				Objective objective = GetObjective(hex);
				if (objective.Side() != SideValue.XNoSide)
					{
					objectives.Add(new HexCoor(hex));
					}
				}
			}
		}

	// Analyze units' defensive value, attack value, entrenchments and locations.

	private void  EvalAssessment(List<Assess> assess)
		{
		SideValue side = Now.CurrentSide();
		List<Item> top = new List<Item>();
		foreach (Item actor in OrderOfBattle.OrgList)
			{
			if (actor.Side() == side)
				top.Add(actor);
			}
			BoundingBox box = new BoundingBox(0, 0, Width - 1, Height - 1);
			EvalAssessment(null,
				 top,
				 assess,
				 box);
		}

	// Go down the org hierarchy to analyze each org.

	private void  EvalAssessment(Item org, List<Item> suborgs, List<Assess> assess, BoundingBox supbox)
		{
		// The org gets an order first, so its box is set before the suborgs are walked with their
		// own boxes.
		if (OrderOrg(org, assess))
			{
			EstablishOrder(org, assess, supbox);
			}
		foreach (Item suborg in suborgs)
			{
			if (!suborg.IsUnit())
				{
				CompoundItem compound = (CompoundItem)suborg;
				Assess suborg_assess = Assess.FindAssess(suborg, assess);
				// Suborgs with no assessment and their subtrees are skipped.
				if (suborg_assess != null)
					{
					EvalAssessment(suborg,
						 compound.OrgList,
						 assess,
						 suborg_assess.Box);
					}
				}
			}
		}

	// The number of divisions on the map.

	private int  DivisionCount(List<Assess> assess)
		{
		int count = 0;
		foreach (Assess assessor in assess)
			{
			Item org = assessor.Org;
			HexCoor hex = assessor.Location;
			if (org.Category == CategoryValue.XDivisionValue && hex.IsValid())
				{
				count++;
				}
			}
		return count;
		}

	// The number of objectives owned by the side's player.

	private int  ObjectiveCount(List<HexCoor> objectives)
		{
		int count = 0;
		SideValue side = Now.CurrentSide();
		foreach (HexCoor hex in objectives)
			{
			Objective objective = GetObjective(hex);
			if (objective.Side() == side)
				{
				count += 1;
				}
			}
		return count;
		}

	// Whether the side has units in an amphibious landing.

	private bool  HasAmphibReinf(SideValue side)
		{
		foreach (Scheduled reinforcement in Schedule)
			{
			if (reinforcement.Side() == side && reinforcement.HasFlag(4u))
				{
				return (true);
				}
			}
		return (false);
		}

	// Secure hexes allowing supply.

	private void  SourceLogic(List<Assess> assess)
		{
		SideValue side = Now.CurrentSide();
		HexCoor hex = new HexCoor(-1, -1);
		for (int x = 0; x < Width; ++x)
			{
			for (int y = 0; y < Height; ++y)
				{
				hex.Set(x, y);
				SupplySource source = Source(hex);
				if (source.Side == side && Danger(hex) < 5 && !HasExistingOrder(hex))
					{
					GetDefender(assess, hex);
					}
				}
			}
		}

	// Select a division close to a hex and give it an order to get there.

	private void  GetDefender(List<Assess> assess, HexCoor hex)
		{
		Item nearest = null;
		int range = 40;
		foreach (Assess assessor in assess)
			{
			Item org = assessor.Org;
			Counter hq = assessor.HQ;
			UnitItem unit = hq.Unit;
			HexCoor location = assessor.Location;
			if (org.Category == CategoryValue.XDivisionValue && location.IsValid())
				{
				Order order = Order.FindOrder(org, OrderList(unit.Side()));
				// Orgs whose order has flag 1 are left alone. Among the rest, the nearest division
				// within 39 hexes that has a complete path wins.
				if (order == null || !order.HasFlag(1u))
					{
					int dist = HexCoor.Range(location, hex);
					if (dist < range)
						{
						List <HexCoor> path = new List<HexCoor>();
						// A return of 0 is taken as a path that reaches hex; nonzero means a
						// partial path.
						if (FastPath(location, hex, unit, path) == 0)
							{
							nearest = org;
							range = dist;
							}
						}
					}
				}
			}
		if (nearest != null)
			{
			AddOrder(nearest, hex);
			}
		}

	// Every org should have an order of some type.  Make one if it's needed.

	private void  EstablishOrder(Item org, List<Assess> assess, BoundingBox supbox)
		{
		SideValue side = org.Side();
		Order order = Order.FindOrder(org, OrderList(side));
		Assess assessment = Assess.FindAssess(org, assess);
		// Orders with no valid destination are rebuilt as well as missing ones.
		if (order == null || !order.Dest().IsValid())
			{
			if (assessment != null && !supbox.IsEmpty())
				{
				HexCoor[] flanks = new HexCoor[2];
				flanks[0] = new HexCoor(-1, -1);
				flanks[1] = new HexCoor(-1, -1);
				HexCoor dest = new HexCoor(-1, -1);
				DetermineLayout(org,
					 supbox,
					 flanks,
					 ref dest);
				Counter hq = assessment.HQ;
				HexCoor location = assessment.Location;
				// A destination on water is swapped for the org's own location so the order stays
				// on land.
				if (Ground(dest) == Terrain.XWaterHex && location.IsValid())
					{
					dest = location;
					}
				Order new_order = new Order(org,
					 dest,
					 supbox,
					 hq,
					 location,
					 0);
				new_order.SetFlanks(flanks);
				AddNewOrder(new_order, true);
				}
			}
		}

	// Determine front lines and a destination hex for an org.

	private void  DetermineLayout(Item org, BoundingBox supbox, HexCoor[] flanks, ref HexCoor dest)
		{
		HexCoor start = FindFrontLine(org, supbox);
		flanks[0].Set(FarFrontLine(org, supbox, start));
		// The first flank is the front-line unit farthest from the start. The second is the one
		// farthest from that, so the pair spans the org's front.
		flanks[1].Set(FarFrontLine(org, supbox, flanks[0]));
		dest.Set(MidFrontLine(org, supbox, flanks));
		}

	// Find a closest friendly unit.

	private HexCoor  FindFrontLine(Item org, BoundingBox supbox)
		{
		HexCoor hex = new HexCoor(-1, -1);
		for (int x = supbox.LowerX; x <= supbox.UpperX; ++x)
			{
			for (int y = supbox.LowerY; y <= supbox.UpperY; ++y)
				{
				hex.Set(x, y);
				foreach (Counter counter in Counters(hex))
					{
					UnitItem unit = counter.Unit;
					if (IsAbove(org, counter) && unit.IsFrontLine())
						{
						return (hex);
						}
					}
				}
			}
		// With no front-line unit of the org in the box, the box centre is used.
		supbox.Center(ref hex);
		return (hex);
		}

	// Find a furthest friendly unit.

	private HexCoor  FarFrontLine(Item org, BoundingBox supbox, HexCoor start)
		{
		HexCoor front = new HexCoor(-1, -1);
		front.Set(start);
		int front_range = 0;
		HexCoor hex = new HexCoor(-1, -1);
		for (int x = supbox.LowerX; x <= supbox.UpperX; ++x)
			{
			for (int y = supbox.LowerY; y <= supbox.UpperY; ++y)
				{
				hex.Set(x, y);
				foreach (Counter counter in Counters(hex))
					{
					UnitItem unit = counter.Unit;
					int range = HexCoor.Range(hex, start);
					if (IsAbove(org, counter) && unit.IsFrontLine())
						{
						if (range > front_range
							|| (range == front_range && Danger(hex) < Danger(front)))
							{
							front.Set(hex);
							front_range = range;
							}
						}
					}
				}
			}
		return (front);
		}

	// Find the closest friendly unit.

	private HexCoor  NearFrontLine(Item org, BoundingBox supbox, HexCoor start)
		{
		HexCoor front = new HexCoor(-1, -1);
		int front_range = Int32.MaxValue;
		HexCoor hex = new HexCoor(-1, -1);
		for (int x = supbox.LowerX; x <= supbox.UpperX; ++x)
			{
			for (int y = supbox.LowerY; y <= supbox.UpperY; ++y)
				{
				hex.Set(x, y);
				foreach (Counter counter in Counters(hex))
					{
					UnitItem unit = counter.Unit;
					int range = HexCoor.Range(hex, start);
					if (IsAbove(org, counter) && unit.IsFrontLine())
						{
						if (range < front_range
							|| (range == front_range && Danger(hex) < Danger(front)))
							{
							front.Set(hex);
							front_range = range;
							}
						}
					}
				}
			}
		return (front);
		}

	// Find a front-line hex near the center.

	private HexCoor  MidFrontLine(Item org, BoundingBox supbox, HexCoor[] flanks)
		{
		HexCoor mid = new HexCoor(flanks[0]);
		int mid_fdiff = HexCoor.Range(flanks[0], flanks[1]);
		HexCoor hex = new HexCoor(-1, -1);
		for (int x = supbox.LowerX; x <= supbox.UpperX; ++x)
			{
			for (int y = supbox.LowerY; y <= supbox.UpperY; ++y)
				{
				hex.Set(x, y);
				foreach (Counter counter in Counters(hex))
					{
					UnitItem unit = counter.Unit;
					int fdiff = Math.Abs(
						HexCoor.Range(hex, flanks[0])
						- HexCoor.Range(hex, flanks[1]));
					if (IsAbove(org, counter) && unit.IsFrontLine())
						{
						// The middle pick is the front-line hex whose distances to the two flanks
						// are most nearly equal. Lower danger breaks ties.
						if (fdiff < mid_fdiff
							|| (fdiff == mid_fdiff && Danger(hex) < Danger(mid)))
							{
							mid.Set(hex);
							mid_fdiff = fdiff;
							}
						}
					}
				}
			}
		MidFixup(org, supbox, flanks, ref mid);
		return (mid);
		}

	// Fixup to approximate an orthogonal approach to the objective.

	private void  MidFixup(Item org, BoundingBox supbox, HexCoor[] flanks, ref HexCoor pick)
		{
		int fdiff = Math.Abs(
						HexCoor.Range(pick, flanks[0])
						- HexCoor.Range(pick, flanks[1]));
		HexCoor hex = new HexCoor(-1, -1);
		for (int x = supbox.LowerX; x <= supbox.UpperX; ++x)
			{
			for (int y = supbox.LowerY; y <= supbox.UpperY; ++y)
				{
				hex.Set(x, y);
				foreach (Counter counter in Counters(hex))
					{
					UnitItem unit = counter.Unit;
					int new_fdiff = Math.Abs(
						HexCoor.Range(hex, flanks[0])
						- HexCoor.Range(hex, flanks[1]));
					if (IsAbove(org, counter) && unit.IsFrontLine()
							&& new_fdiff == fdiff + 1 && Danger(hex) < Danger(pick))
						{
						pick.Set(hex);
						return;
						}
					}
				}
			}
		}

	// Give the top-level compound unit an exit order if it doesn't have an order.

	private void  ExitOrder(List<Assess> assess)
		{
		SideValue side = Now.CurrentSide();
		List<Item> top = new List<Item>();
		foreach (Item actor in OrderOfBattle.OrgList)
			{
			if (actor.Side() == side)
				top.Add(actor);
			}
		ExitOrder(null,
			 top,
			 assess);
		}

	// Go down the org hierarchy to exit orgs off where they are.

	private void  ExitOrder(Item org, List<Item> suborgs, List<Assess> assess)
		{
		if (OrderOrg(org, assess))
			{
			ExitOrder(org, assess);
			}
		foreach (Item suborg in suborgs)
			{
			if (!suborg.IsUnit())
				{
				CompoundItem compound = (CompoundItem)suborg;
				ExitOrder(suborg, compound.OrgList, assess);
				}
			}
		}

	// Give an org an order to leave off where they are..

	private void  ExitOrder(Item org, List<Assess> assess)
		{
		SideValue side = org.Side();
		Order order = Order.FindOrder(org, OrderList(side));
		HexCoor dest;
		if (order == null)
			{
			dest = ExitObjective();
			AdjustDest(org, ref dest, assess);
			AddOrder(org, dest);
			return;
			}
		HexCoor orgdest = order.Dest();
		// An existing order is replaced only when its destination has an engineer bridge, and then
		// with use_slow routing.
		if (orgdest.IsValid() && HasEngBridge(orgdest))
			{
			dest = ExitObjective();
			AdjustDest(org, ref dest, assess, true);
			AddOrder(org, dest);
			}
		}

	// Give the top-level compound unit a block order.

	private void  BlockOrder(List<Assess> assess)
		{
		SideValue side = Now.CurrentSide();
		List<Item> top = new List<Item>();
		foreach (Item actor in OrderOfBattle.OrgList)
			{
			if (actor.Side() == side)
				top.Add(actor);
			}
		BlockOrder(null,
				 top,
				 assess);
		}

	// Go down the org hierarchy to block orgs.

	private void  BlockOrder(Item org, List<Item> suborgs, List<Assess> assess)
		{
		if (OrderOrg(org, assess))
			{
			BlockOrder(org, assess);
			}
		foreach (Item suborg in suborgs)
			{
			if (!suborg.IsUnit())
				{
				CompoundItem compound = (CompoundItem)suborg;
				BlockOrder(suborg, compound.OrgList, assess);
				}
			}
		}

	// Find a hex to block other units enroute to their objective.

	private void  BlockOrder(Item org, List<Assess> assess)
		{
		Assess assessment = Assess.FindAssess(org, assess);
		if (assessment == null)
			{
			return;
			}
		HexCoor org_hex = assessment.Location;
		HexCoor nearexit = NearestExit(org_hex);
		HexCoor nearenemy = NearestEnemy(nearexit);
		// With no enemy on the map, just hold the exit itself.
		if (!nearenemy.IsValid())
			{
			AddOrder(org, nearexit);
			return;
			}
		List<HexCoor> path = new List<HexCoor>();
		FastPath(nearenemy, nearexit, null, 0, path, true, false);
		int point = path.Count;
		// Block at the halfway hex of the path from the nearest enemy to the exit. This assumes
		// FastPath returned at least one hex.
		HexCoor dest = path[point/2];
		AddOrder(org, dest);
		}

	// Find an exit hex nearest to a hex.

	private HexCoor  NearestExit(HexCoor from)
		{
		HexCoor near = new HexCoor(-1, -1);
		Selection select = new Selection();
		SideValue side = Misc.OtherSide(Now.CurrentSide());
		int nearrange = Int32.MaxValue;
		HexCoor hex = new HexCoor(-1, -1);
		for (int x = 0; x < Width; ++x)
			{
			for (int y = 0; y < Height; ++y)
				{
				hex.Set(x, y);
				Objective objective = GetObjective(hex);
				int range = HexCoor.Range(hex, from);
				if (objective.Side() == side && objective.Value < 0)
					{
					if (range < nearrange
						|| (range == nearrange && select.Select()))
						{
						if (range < nearrange)
							{
							nearrange = range;
							select.Reset(2);
							}
						near.Set(hex);
						}
					}
				}
			}
		return (near);
		}

	// Find the closest hex with a unit on it.

	private HexCoor  NearestEnemy(HexCoor from)
		{
		HexCoor near = new HexCoor(-1, -1);
		Selection select = new Selection();
		SideValue side = Misc.OtherSide(Now.CurrentSide());
		int nearrange = Int32.MaxValue;
		HexCoor hex = new HexCoor(-1, -1);
		for (int x = 0; x < Width; ++x)
			{
			for (int y = 0; y < Height; ++y)
				{
				hex.Set(x, y);
				int range = HexCoor.Range(hex, from);
				if (ForcesInHex(hex) && TopSide(hex) == side)
					{
					if (range < nearrange
						|| (range == nearrange && select.Select()))
						{
						if (range < nearrange)
							{
							nearrange = range;
							select.Reset(2);
							}
						near.Set(hex);
						}
					}
				}
			}
		return (near);
		}

	// Find an objective that has exit (negative point) value.

	private HexCoor  ExitObjective()
		{
		HexCoor dest = new HexCoor(-1, -1);
		Selection select = new Selection();
		SideValue side = Now.CurrentSide();
		HexCoor hex = new HexCoor(-1, -1);
		for (int x = 0; x < Width; ++x)
			{
			for (int y = 0; y < Height; ++y)
				{
				hex.Set(x, y);
				Objective objective = GetObjective(hex);
				if (objective.Side() == side && objective.Value < 0)
					{
					// Any exit hex of the side may be chosen, picked through Selection rather than
					// by distance.
					if (select.Select())
						{
						dest.Set(hex);
						}
					}
				}
			}
		return (dest);
		}

	// These orders are used to react to enemy and internal events.

	private void  ReactLogic(List<Assess> assess, List<HexCoor> objectives)
		{
		ReactToProblems(assess);
		SourceLogic(assess);
		ReactReinforce(assess);
		AdvanceReserves(assess);
		}

	// Advance reserve brigades if they are not being used to block opposition.

	private void  AdvanceReserves(List<Assess> assess)
		{
		foreach (Assess assessor in assess)
			{
			AdvanceReserve(assessor);
			}
		}

	// Advance a reserve brigade if it's not already engaged.

	private void  AdvanceReserve(Assess org_assess)
		{
		SideValue side = Now.CurrentSide();
		Item org = org_assess.Org;
		Order order = Order.FindOrder(org, OrderList(side));
		if (ShouldChange(order, org_assess))
			{
			HexCoor dest = order.Dest();
			if (dest.IsValid() && NearDest(org, order, dest))
				{
				AdvanceReserve(org_assess, order, dest);
				}
			}
		}

	// Whether there are any engaged front-line units in range.

	private bool  NearDest(Item org, Order order, HexCoor dest)
		{
		int radius = 20;
		// An org whose order has flag 1 only counts front-line units within 2 hexes of dest; other
		// orgs look out to 20.
		if (order != null && order.HasFlag(1u))
			{
			radius = 2;
			}
		int lowerx; int upperx; int lowery; int uppery;
		MakeBox(dest, radius,
					out lowerx, out upperx,
					out lowery, out uppery);
		HexCoor hex = new HexCoor(-1, -1);
		for (int x = lowerx; x <= upperx; ++x)
			{
			for (int y = lowery; y <= uppery; ++y)
				{
				hex.Set(x, y);
				foreach (Counter counter in Counters(hex))
					{
					UnitItem unit = counter.Unit;
					if (org.Controls(unit) && unit.IsFrontLine())
						{
						return (true);
						}
					}
				}
			}
		return (false);
		}

	// Advance an org in reserve and keep it in place if possible.

	private void  AdvanceReserve(Assess org_assess,
			 Order order,
			 HexCoor dest)
		{
		int max_back = 10;
		if (order != null && order.HasFlag(1u))
			{
			max_back = 30;
			}
		Item org = org_assess.Org;
		// The reserve may sit at danger up to 10 normally, or 30 when its order carries flag 1.
		HexCoor to_forward = AdvanceForward(dest, max_back);
		if (to_forward != dest)
			{
			AdjustDest(org_assess, ref to_forward);
			// AdjustDest can pull the target back onto dest when the path is blocked. In that case
			// try advancing to contact instead.
			if (to_forward != dest)
				{
				AddOrder(org, to_forward);
				return;
				}
			HexCoor to_contact = AdvanceToContact(dest);
			if (to_contact != dest)
				{
				AdjustDest(org_assess, ref to_contact, true);
				AddOrder(org, to_contact);
				}
			}
		}

	// Give every reinforcing organization an order if it doesn't already have one.

	private void  ReactReinforce(List<Assess> assess)
		{
		foreach (Assess assessor in assess)
			{
			Item org = assessor.Org;
			// Only reinforcing orgs with an HQ are handled.
			if (org.HasHQ() && assessor.IsReinf)
				{
				ReactReinforce(assessor);
				}
			}
		}

	// Give a reinformcing unit a destination order if it doesn't have an order with a destination.

	private void  ReactReinforce(Assess org_assess)
		{
		Item org = org_assess.Org;
		SideValue side = org.Side();
		Order order = Order.FindOrder(org, OrderList(side));
		if (order != null && !order.HasFlag(1u))
			{
			HexCoor hex = order.Dest();
			if (hex.IsValid())
				{
				int drnger = Danger(hex);
				// Reinforcements headed into danger above 30 advance as reserves; the rest advance
				// to contact.
				if (drnger > 30)
					{
					AdvanceReserve(org_assess, order, hex);
					}
				else
					{
					AdvanceLogic(org_assess, hex);
					}
				}
			}
		}

	// Assign new orders that attempt to react to problems.

	private void  ReactToProblems(List<Assess> assess)
		{
		List<HexCoor> problems = new List<HexCoor>();
		LookForProblems(problems);
		foreach (HexCoor problem in problems)
			{
			ReactToProblem(problem, assess);
			}
		}

	// Find a set of problem hexes to react against.

	private void  LookForProblems(List<HexCoor> problems)
		{
		Matrix<int> components = new Matrix<int>(Width, Height);
		int x;
		for (x = 0; x < Width; ++x)
			{
			int y;
			for (y = 0; y < Height; ++y)
				{
				components[x,y] = 0;
				}
			}
		int next_component = 1;
		HexCoor hex = new HexCoor(-1, -1);
		for (x = 0; x < Width; ++x)
			{
			int y;
			for (y = 0; y < Height; ++y)
				{
				hex.Set(x, y);
				if (IsProblemHex(hex) && components[x,y] == 0)
					{
					ScanComponent(hex, components, next_component);
					HexCoor center = CenterHex(hex, components, next_component);
					problems.Add(center);
					++next_component;
					}
				}
			}
		}

	// Number a set of adjacent problem hexes.

	private void  ScanComponent(HexCoor hex, Matrix<int> components, int index)
		{
		components[hex.X, hex.Y] = index;
		HexCoor next = new HexCoor(-1, -1);
		for (DirectionValue dir = DirectionValue.UpDir;
					 dir != DirectionValue.NoDir;
					 dir = Direction.Next(dir))
			{
			if (IsHex(dir, hex, ref next)
					&& IsProblemHex(next)
					&& components[next.X, next.Y] == 0
					&& AdjacentTo(hex, next))
				{
				ScanComponent(next, components, index);
				}
			}
		}

	// Return whether one hex is next to the other and is on the frontline to the bypass direction.

	private bool  AdjacentTo(HexCoor from, HexCoor to)
		{
		DirectionValue bypass_dir = Direction.FromTo(from, to);
		DirectionValue bypass_dir_ccw = Direction.Counterclock(bypass_dir);
		HexCoor bypass = new HexCoor(-1, -1);
		// Two problem hexes count as linked only when a hex beside the step between them has zero
		// frontline value, so the component follows a line rather than filling an area.
		if (IsHex(bypass_dir_ccw, from, ref bypass) && Frontline(bypass) == 0.0)
			{
			return (true);
			}
		DirectionValue bypass_dir_cw = Direction.Clockwise(bypass_dir);
		if (IsHex(bypass_dir_cw, from, ref bypass) && Frontline(bypass) == 0.0)
			{
			return (true);
			}
		return (false);
		}

	// Start at a hex and work along the component to the center hex.

	private HexCoor  CenterHex(HexCoor ohex, Matrix<int> components, int index)
		{
		HexCoor hex = new HexCoor(-1, -1);
		hex.Set(ohex);
		HexCoor to = new HexCoor(-1, -1);
		for (DirectionValue dir = DirectionValue.UpDir;
					 dir != DirectionValue.NoDir;
					 dir = Direction.Next(dir))
			{
			if (IsHex(dir, hex, ref to) && components[to.X, to.Y] == index && AdjacentTo(hex, to))
				{
				// Walk to one end of the component first. The cap of 100 steps bounds the walk if
				// the front line loops back on itself.
				for (int points = 1; NextFrontline(ref hex, ref to, components, index); ++points)
					{
					if (points >= 100) {
						break;
					}
					}
				break;
				}
			}
		if (to.IsValid())
			{
			int points = 1;
			while (NextFrontline(ref to, ref hex, components, index))
				{
				if (points >= 100)
					break;
				++points;
				}
			// Having counted the component's length from one end, walk back half that many steps
			// so the returned hex sits near its middle. With 7 links, 3 steps are taken.
			points /= 2;
			while (points-- > 0)
				{
				NextFrontline(ref hex, ref to, components, index);
				}
			}
		return (hex);
		}

	// Find a problem hex adjacent to hex.

	private bool  NextFrontline(ref HexCoor hex, ref HexCoor to, Matrix<int> components, int index)
		{
		for (DirectionValue dir = DirectionValue.UpDir;
					 dir != DirectionValue.NoDir;
					 dir = Direction.Next(dir))
			{
			if (IsHex(dir, to, ref _thex) && components[_thex.X, _thex.Y] == index
					&& _thex != hex && AdjacentTo(to, _thex))
				{
				hex.Set(to);
				to.Set(_thex);
				return (true);
				}
			}
		return (false);
		}

	// Issue one or two orders to react against a problem hex.

	private void  ReactToProblem(HexCoor hex, List<Assess> assess)
		{
		int flank1;
		Order order1 = GetReactFlank(hex, out flank1);
		if (ShouldReact(order1, assess))
			{
			int flank2;
			// The second search looks from the problem hex toward the far flank of the first order
			// for a neighbouring org's flank.
			Order order2 = GetReactFlank(hex, order1.Flank(flank1), out flank2);
			// Getting the same order for the second flank means no other org's flank lies beyond
			// the problem, so that org falls back alone.
			if (order1 == order2)
				{
				ReactFallback(order1, hex);
				}
			else if (ShouldReact(order2, assess))
				{
				ReactMerge(order1, flank1, order2, flank2, hex);
				}
			else
				{
				ReactSlide(order1, flank1, hex);
				}
			}
		}

	// Whether a unit should react or just sit there.

	private bool  ShouldReact(Order order, List<Assess> assess)
		{
		if (order == null)
			return false;
		int turn = Now.CurrentTurn();
		// The chance of reacting regardless of entrenchment grows with the turn: zero on turn 1,
		// one third on turn 2, two thirds on turn 3, and certain from turn 4 on.
		if (Misc.random() < (turn - 1) / 3.0)
			{
			return true;
			}
		Item org = order.Org();
		Assess assessment = Assess.FindAssess(org, assess);
		if (assessment != null && assessment.IsEntrenched)
			{
			return (false);
			}
		return (true);
		}

	// Whether an org should change its destination.

	private bool  ShouldChange(Order order, Assess org_assess)
		{
		if (order == null)
			return false;
		int turn = Now.CurrentTurn();
		// The same turn-based roll as in ShouldReact: from turn 4 on, an order always changes even
		// when the org is entrenched.
		if (Misc.random() < (turn - 1) / 3.0)
			{
			return true;
			}
		if (org_assess.IsEntrenched)
			{
			return (false);
			}
		return (true);
		}

	// Assign an order that pulls back from the location.

	private void  ReactFallback(Order order, HexCoor hex)
		{
		HexCoor dest = new HexCoor(-1, -1);
		dest.Set(order.Dest());
		// Each fall-back step moves dest and both flanks one gradient step back. Half the danger
		// gap sets how many steps are taken: with a danger of 14 at hex and 6 at dest, that is 4
		// steps.
		int ratio = (Danger(hex) - Danger(dest)) / 2;
		if (ratio > 0)
			{
			HexCoor[] flanks = new HexCoor[2];
			flanks[0] = new HexCoor(order.Flank(0));
			flanks[1] = new HexCoor(order.Flank(1));
			while (ratio-- > 0)
				{
				// If any of the three points cannot move back, the loop stops, and all points keep
				// what they reached so far.
				if (!OrderFallback(ref dest)
						|| !OrderFallback(dest, ref flanks[0])
						|| !OrderFallback(dest, ref flanks[1]))
					{
					break;
					}
				}
			order.SetDest(dest);
			order.SetFlanks(flanks);
			}
		}

	// Fall back to destination.

	private bool  OrderFallback(ref HexCoor dest)
		{
		HexCoor new_dest = FallbackHex(dest);
		if (new_dest.IsValid())
			{
			dest.Set(new_dest);
			return (true);
			}
		return (false);
		}

	// Fall back to flank.

	private bool  OrderFallback(HexCoor dest, ref HexCoor flank)
		{
		HexCoor new_flank = FallbackHex(dest, flank);
		if (new_flank.IsValid())
			{
			flank.Set(new_flank);
			return (true);
			}
		return (false);
		}

	// Fall back in a forward direction.

	private HexCoor  FallbackHex(HexCoor from)
		{
		HexCoor back = new HexCoor(-1, -1);
		Selection select = new Selection();
		int mindist = int.MaxValue;

		int left;int right;int bottom;int top;
		MakeBox(from, 20,
						out left, out right,
						out bottom, out top);
		HexCoor hex = new HexCoor(-1, -1);
		for(int x = left; x <= right; ++x )
			{
			for( int y = bottom; y <= top; ++y )
				{
				hex.Set(x, y);
				int dist = HexCoor.Range(hex, from);
				// A fall-back hex must have a higher gradient than from and not be problem ground.
				// The nearest candidate within 20 hexes wins, and equal-distance ties are settled
				// by Selection.
				if (Gradient(hex) > Gradient(from) && !IsProblemGround(hex))
					{
					if (dist < mindist || (dist == mindist && select.Select()))
						{
						if (dist == mindist)
							{
							select.Reset(2);
							}
						mindist = dist;
						back.Set(hex);
						}
					}
				}
			}
		return (back);
		}

	// Fall back in a direction away from one flank towards the other flank.

	private HexCoor  FallbackHex(HexCoor from, HexCoor flank)
		{
		HexCoor back = new HexCoor(-1, -1);
		int fdiff = HexCoor.Range(from, flank);
		Selection select = new Selection();
		int mindist = int.MaxValue;

		int left;int right;int bottom;int top;
		MakeBox(flank, 20,
						out left, out right,
						out bottom, out top);
		HexCoor hex = new HexCoor(-1, -1);
		for(int x = left; x <= right; ++x )
			{
			for( int y = bottom; y <= top; ++y )
				{
				hex.Set(x, y);
				int fdisttoflank = HexCoor.Range(hex, flank);
				if (Gradient(hex) > Gradient(flank) && !IsProblemGround(hex)
						&& HexCoor.Range(hex, from) <= fdiff)
					{
					if (fdisttoflank < mindist || (fdisttoflank == mindist && select.Select()))
						{
						if (fdisttoflank == mindist)
							{
							select.Reset(2);
							}
						mindist = fdisttoflank;
						back.Set(hex);
						}
					}
				}
			}
		return (back);
		}

	// Assign orders to merge two organizations into a single defense.

	private void  ReactMerge(Order order1, int flank1, Order order2, int flank2, HexCoor hex)
		{
		int ratio = (Danger(hex) - Danger(order1.Flank(flank1))) / 2;
		if (ratio > 0)
			{
			HexCoor[] flanks = new HexCoor[2];
			flanks[0] = new HexCoor(order1.Flank(0));
			flanks[1] = new HexCoor(order1.Flank(1));
			while (ratio-- > 0)
				{
				if (!OrderFallback(ref flanks[flank1]))
					{
					break;
					}
				}
			order1.SetFlanks(flanks);
			}
		ratio = (Danger(hex) - Danger(order2.Flank(flank2))) / 2;
		if (ratio > 0)
			{
			HexCoor[] flanks = new HexCoor[2];
			flanks[0] = new HexCoor(order2.Flank(0));
			flanks[1] = new HexCoor(order2.Flank(1));
			while (ratio-- > 0)
				{
				if (!OrderFallback(order1.Flank(flank1), ref flanks[flank2]))
					{
					break;
					}
				}
			order2.SetFlanks(flanks);
			}
		}

	// Assign orders to slide two organizations out of the way of unfriendly units.

	private void  ReactSlide(Order order, int flank, HexCoor hex)
		{
		int ratio = (Danger(hex) - Danger(order.Flank(flank))) / 2;
		if (ratio > 0)
			{
			HexCoor[] flanks = new HexCoor[2];
			flanks[0] = new HexCoor(order.Flank(0));
			flanks[1] = new HexCoor(order.Flank(1));
			HexCoor dest = order.Dest();
			while (ratio-- > 0)
				{
				if (!OrderFallback(hex, ref flanks[flank]))
					{
					break;
					}
				// The dest follows the threatened flank back. The other flank moves only when dest
				// could move.
				if (OrderFallback(hex, ref dest))
					{
					OrderFallback(hex, ref flanks[1 - flank]);
					}
				}
			order.SetDest(dest);
			order.SetFlanks(flanks);
			}
		}

	// Find a flank to react around a hex.

	private Order  GetReactFlank(HexCoor hex, out int flank)
		{
		flank = 0;
		Order react_order = null;
		int react_range = int.MaxValue;
		SideValue side = Now.CurrentSide();
		foreach (Order order in OrderList(side))
			{
			if (order.Flank(0).IsValid())
				{
				int range = HexCoor.Range(order.Flank(0), hex);
				if (range < react_range)
					{
					react_order = order;
					flank = 0;
					react_range = range;
					}
				}
			if (order.Flank(1).IsValid())
				{
				int range = HexCoor.Range(order.Flank(1), hex);
				if (range < react_range)
					{
					react_order = order;
					flank = 1;
					react_range = range;
					}
				}
			}
		return (react_order);
		}

	// Find a flank that's closest to the hex and between the hex and other.

	private Order  GetReactFlank(HexCoor hex, HexCoor other, out int flank)
		{
		flank = 0;
		Order react_order = null;
		int react_range = int.MaxValue;
		int fdiff = HexCoor.Range(hex, other);
		SideValue side = Now.CurrentSide();
		foreach (Order order in OrderList(side))
			{
			if (order.Flank(0).IsValid())
				{
				int range = HexCoor.Range(order.Flank(0), hex);
				int range2 = HexCoor.Range(order.Flank(0), other);
				// A flank qualifies only if its distance to other satisfies range2² >= range² +
				// fdiff², so it lies on the far side of hex from other rather than between them.
				// With fdiff 3 and range 4, range2 must be at least 5.
				if (range2*range2 >= range*range+fdiff*fdiff && range < react_range)
					{
					react_order = order;
					flank = 0;
					react_range = range;
					}
				}
			if (order.Flank(1).IsValid())
				{
				int range = HexCoor.Range(order.Flank(1), hex);
				int range2 = HexCoor.Range(order.Flank(1), other);
				if (range2*range2 >= range*range+fdiff*fdiff && range < react_range)
					{
					react_order = order;
					flank = 1;
					react_range = range;
					}
				}
			}
		return (react_order);
		}

	// Advance forward or skip to better ground.

	private HexCoor  AdvanceForward(HexCoor hex, int max_back)
		{
		if (Danger(hex) > max_back)
			{
			HexCoor advance = AdvanceSkip(hex, max_back);
			if (advance != hex)
				{
				return (advance);
				}
			// Skipping ahead did not move the point, so fall back to the nearest less dangerous
			// ground anywhere on the map.
			return (AdvanceSkipBad(hex));
			}
		return (hex);
		}

	// Advance multiple hexes until reaching safety.

	private HexCoor  AdvanceSkip(HexCoor hex, int max_back)
		{
		int old_danger = Danger(hex);
		while (Danger(hex) > max_back)
			{
			HexCoor dest = AdvanceHex(hex);
			if (!dest.IsValid())
				{
				break;
				}
			hex = dest;
			// Stop once danger has dropped by 30 or more from the start, even if it is still above
			// max_back.
			if (old_danger - Danger(hex) >= 30)
				{
				break;
				}
			}
		return (hex);
		}

	// Advance towards un-dangerous hexes.

	private HexCoor  AdvanceSkipBad(HexCoor from)
		{
		HexCoor further = new HexCoor(-1, -1);
		further.Set(from);
		Selection select = new Selection();
		int farrange = Int32.MaxValue;
		HexCoor hex = new HexCoor(-1, -1);
		for (int x = 0; x < Width; ++x)
			{
			for (int y = 0; y < Height; ++y)
				{
				hex.Set(x, y);
				int range = HexCoor.Range(hex, from);
				// This keeps the nearest non-problem hex that is less dangerous than from. If none
				// exists, from itself comes back, which callers read as "no change".
				if (!IsProblemGround(hex) && Danger(hex) < Danger(from))
					{
					if (range < farrange
						|| (range == farrange && select.Select()))
						{
						if (range < farrange)
							{
							farrange = range;
							select.Reset(2);
							}
						further.Set(hex);
						}
					}
				}
			}
		return (further);
		}

	// Give the top-level compound unit a new order.

	private void  SingleOrder(List<Assess> assess)
		{
		_acting = true;
		SideValue side = Now.CurrentSide();
		List<Item> top = new List<Item>();
		foreach (Item actor in OrderOfBattle.OrgList)
			{
			if (actor.Side() == side)
				top.Add(actor);
			}
		SingleOrder(null,
			 top,
			 assess);
		}

	// Go down the org hierarchy to order orgs.

	private void  SingleOrder(Item org, List<Item> suborgs, List<Assess> assess)
		{
		if (OrderOrg(org, assess))
			{
			SingleOrder(org, assess);
			}
		foreach (Item suborg in suborgs)
			{
			if (!suborg.IsUnit())
				{
				CompoundItem compound = (CompoundItem)suborg;
				SingleOrder(suborg, compound.OrgList, assess);
				}
			}
		}

	// Give an org a new destination order.

	private void  SingleOrder(Item org, List<Assess> assess)
		{
		SideValue side = org.Side();
		Order order = Order.FindOrder(org, OrderList(side));
		HexCoor dest;
		if (order == null)
			{
			dest = SingleObjective();
			AdjustDest(org, ref dest, assess);
			AddOrder(org, dest);
			return;
			}
		HexCoor orgdest = order.Dest();
		if (orgdest.IsValid() && HasEngBridge(orgdest))
			{
			dest = SingleObjective();
			AdjustDest(org, ref dest, assess, true);
			AddOrder(org, dest);
			}
		}

	// Find an objective to go to.

	private HexCoor  SingleObjective()
		{
		HexCoor dest = new HexCoor(-1, -1);
		HexCoor center = new HexCoor(Width/2, Height/2);
		HexCoor hex = new HexCoor(-1, -1);
		for (int x = 0; x < Width; ++x)
			{
			for (int y = 0; y < Height; ++y)
				{
				hex.Set(x, y);
				Objective objective = GetObjective(hex);
				if (objective.Value != 0)
					{
					// The chosen objective is the one with nonzero value nearest the map centre.
					// With none, the centre itself is returned.
					if (!dest.IsValid()
							|| HexCoor.Range(hex, center) < HexCoor.Range(dest, center))
						{
						dest.Set(hex);
						}
					}
				}
			}
		if (dest.IsValid())
			{
			return (dest);
			}
		return (center);
		}

	/// <summary>
	/// Execute an A/I turn.
	/// </summary>
	private void  ActLogic(List<Assess> assess, List<HexCoor> objectives)
		{
		_acting = true;
		ActObjLogic(assess, objectives);
		SourceLogic(assess);
		ActAdvLogic(assess);
		}

	// Let units be assigned to objectives.

	private void  ActObjLogic(List<Assess> assess, List<HexCoor> objectives)
		{
		foreach (HexCoor hex in objectives)
			{
			if (ActDefendObj(hex))
				{
				GetDefender(assess, hex);
				}
			else if (ActAttackObj(hex))
				{
				ActGetAttacker(assess, hex);
				}
			}
		}

	// If there's an objective to defend at a hex, whether to leave its defense to another unit.

	private bool  ActDefendObj(HexCoor hex)
		{
		SideValue side = Now.CurrentSide();
		Objective objective = GetObjective(hex);
		bool has_order = HasExistingOrder(hex);
		if (objective.Side() == side && !has_order)
			{
			int points = objective.Value;
			// Exit objectives (negative value) are always defended.
			if (points < 0)
				{
				return (true);
				}
			// Defend only when the objective is worth at least ten times the hex's danger. For
			// example, 50 points covers a danger of up to 5. Skip it if a neighbouring friendly
			// objective is safer.
			if (points >= Danger(hex) * 10 && !ActBetterDef(hex))
				{
				return (true);
				}
			}
		return (false);
		}

	// Whether another hex is safer to defend from than a hex.

	private bool  ActBetterDef(HexCoor hex)
		{
		SideValue side = Now.CurrentSide();
		for (DirectionValue dir = DirectionValue.UpDir;
					 dir != DirectionValue.NoDir;
					 dir = Direction.Next(dir))
			{
			if (IsHex(dir, hex, ref _thex))
				{
				Objective objective = GetObjective(_thex);
				if (objective.Side() == side && Danger(_thex) < Danger(hex))
					{
					return (true);
					}
				}
			}
		return (false);
		}

	// Whether there's a objective to attack at a hex.

	private bool  ActAttackObj(HexCoor hex)
		{
		SideValue side = Now.CurrentSide();
		SideValue other = Misc.OtherSide(side);
		Objective objective = GetObjective(hex);
		int points = objective.Value;
		bool has_order = HasExistingOrder(hex);
		bool is_objective = (objective.Side() == other && points > 0 );
		if (is_objective && !has_order)
			{
			return (true);
			}
		return (false);
		}

	// Assign a non-busy org to capture an objective.

	private void  ActGetAttacker(List<Assess> assess, HexCoor hex)
		{
		Assess nearest = NearestOrg(assess, hex);
		if (nearest != null)
			{
			Item org = nearest.Org;
			HexCoor org_hex = nearest.Location;
			if (org != null && org_hex.IsValid() && !IsCloserObj(org, org_hex, hex))
				{
				AddOrder(org, hex);
				}
			}
		}

	// Whether another objective is closer to the org.

	private bool  IsCloserObj(Item org, HexCoor location, HexCoor hex)
		{
		SideValue side = org.Side();
		Order order = Order.FindOrder(org, OrderList(side));
		if (order != null)
			{
			if (order.HasFlag(1u))
				{
				return (true);
				}
			HexCoor dest = order.Dest();
			if (dest.IsValid() && TopSide(dest) != side)
				{
				int range = HexCoor.Range(location, hex);
				int other_range = HexCoor.Range(location, dest);
				if (range > other_range)
					{
					return (true);
					}
				}
			}
		return (false);
		}

	// Secure an forward HQ's area in an attack.

	private void  ActAdvLogic(List<Assess> assess)
		{
		SideValue side = Now.CurrentSide();
		foreach (Assess assessor in assess)
			{
			Item org = assessor.Org;
			if (!org.HasHQ())
				continue;
			HexCoor location = assessor.Location;
			HexCoor center_gravity = assessor.CenGravity();
			Order order = Order.FindOrder(org, OrderList(side));
			// With no order, advance from the HQ location, or else from the centre of gravity if
			// that is not problem ground.
			if (order == null && location.IsValid())
				{
				AdvanceLogic(assessor, location);
				}
			else if (order == null && center_gravity.IsValid() && !IsProblemGround(center_gravity))
				{
				AdvanceLogic(assessor, center_gravity);
				}
			else if (order != null)
				{
				HexCoor orgdest = order.Dest();
				// Orders with flag 2 are never advanced.
				if (orgdest.IsValid() && !order.HasFlag(2u) && ShouldAdvance(org, orgdest))
					{
					AdvanceLogic(assessor, orgdest);
					Order neword = Order.FindOrder(org, OrderList(side));
					if (neword != null && location.IsValid())
						{
						HexCoor newdest = neword.Dest();
						// If the advanced destination collides with another org's order, advance
						// from the current location instead.
						if (newdest.IsValid() && HasExistingOrder(newdest, org))
							{
							AdvanceLogic(assessor, location);
							}
						}
					}
				}
			}
		}

	// The org assessment closest to the location.

	private Assess  NearestOrg(List<Assess> assess, HexCoor hex)
		{
		Assess nearest = null;
		int range = 40;
		foreach (Assess assessor in assess)
			{
			Counter hq = assessor.HQ;
			UnitItem unit = hq.Unit;
			HexCoor location = assessor.Location;
			if (location.IsValid())
				{
				int org_range = HexCoor.Range(location, hex);
				if (org_range < range)
					{
					List <HexCoor> path = new List<HexCoor>();
					if (FastPath(location, hex, unit, path) == 0)
						{
						nearest = assessor;
						range = org_range;
						}
					}
				}
			}
		return (nearest);
		}

	// Whether an HQ should advance.

	private bool  ShouldAdvance(Item org, HexCoor dest)
		{
		SideValue side = Now.CurrentSide();
		if (TopSide(dest) == side)
			{
			Objective objective = GetObjective(dest);
			if (objective.Side() == SideValue.XNoSide)
				{
				return (!WantsToCrossRiver(dest));
				}
			else if (ActDefendObj(dest))
				{
				return (IsLandingHex(dest));
				}
			return (true);
			}
		return (false);
		}

	// Whether dest is a landing site not in the control of the other side.

	private bool  IsLandingHex(HexCoor dest)
		{
		List<Reinforce> reinfs = Reinforcements(SideValue.XNoSide);
		foreach (Reinforce reinf in reinfs)
			{
			if (reinf.Location == dest && reinf.HasFlag(4u))
				{
				return (true);
				}
			}
		return (false);
		}

	// Whether there's an order for dest from a different org.

	private bool  HasExistingOrder(HexCoor hex, Item org = null)
		{
		SideValue side = Now.CurrentSide();
		foreach (Order order in OrderList(side))
			{
			if (order.Dest() == hex && order.Org() != org)
				{
				return (true);
				}
			}
		return (false);
		}

	// Find the AI box for an org.

	private void  DetermineBounding(Item org, BoundingBox box, ref Counter hq, HexCoor location)
		{
		MapBounding(org, box, ref hq, location);
		ReinfBounding(org, box, ref hq, location);
		}

	// Find on-map units in an org's box.

	private void  MapBounding(Item org, BoundingBox box, ref Counter hq, HexCoor location)
		{
		HexCoor hex = new HexCoor(-1, -1);
		for (int x = 0; x < Width; ++x)
			{
			for (int y = 0; y < Height; ++y)
				{
				hex.Set(x, y);
				UpdateAIBox(hex, org, box, ref hq, location);
				}
			}
		}

	// Find reinforcing units in an org's box.

	private void  ReinfBounding(Item org, BoundingBox box, ref Counter hq, HexCoor location)
		{
		HexCoor location2;
		UnitItem unit;
		List<Reinforce> reinfs = Reinforcements(SideValue.XNoSide);
		foreach (Reinforce reinf in reinfs)
			{
			location2 = reinf.Location;
			foreach (Counter counter in reinf.UnitList)
				{
				unit = counter.Unit;
				if (IsAbove(org, counter))
					{
					box.Include(location2);
					if (unit.IsHQ() && org == counter.Org())
						{
						hq = counter;
						location.Set(location2);
						}
					}
				}
			}
		}

	// See how far flank points should be from dest.  Choose flank points based on scenario intentions.

	private void  EstablishFlanks(Order order)
		{
		// Flank reach in hexes scales with formation size. Unlisted categories keep 5.
		int range = 5;
		Item org = order.Org();
		switch (org.Category)
			{
			case CategoryValue.XArmyGroupValue: range = 60; break;
			case CategoryValue.XArmyValue: range = 30; break;
			case CategoryValue.XCorpsValue: range = 15; break;
			case CategoryValue.XDivisionValue: range = 7; break;
			case CategoryValue.XBrigadeValue: range = 3; break;
			case CategoryValue.XKampfgruppe: range = 3; break;
			case CategoryValue.XCombatCommand: range = 3; break;
			case CategoryValue.XTaskForce: range = 3; break;
			case CategoryValue.XRegimentValue: range = 2; break;
			case CategoryValue.XBattalionValue: range = 1; break;
			case CategoryValue.XCompanyValue: range = 0; break;
			}
		HexCoor dest = order.Dest();
		if (dest.IsValid())
			{
			DirectionValue dir0;
			DirectionValue dir1;
			GetFlankDirs(dest, out dir0, out dir1);
			HexCoor[] flanks = new HexCoor[2];
			flanks[0] = new HexCoor(-1, -1);
			flanks[1] = new HexCoor(-1, -1);
			flanks[0].Set(dest);
			flanks[1].Set(dest);
			RunFlank(ref flanks[0], dir0, range);
			RunFlank(ref flanks[1], dir1, range);
			order.SetFlanks(flanks);
			}
		}

	// Flank points should follow direction from the destination hex around to the other side.

	private void  GetFlankDirs(HexCoor dest, out DirectionValue dir0, out DirectionValue dir1)
		{
		// A dest with zero danger gets no flank directions, so both flanks stay on dest.
		if (Danger(dest) == 0)
			{
			dir0 = dir1 = DirectionValue.NoDir;
			return;
			}
		dir0 = GetFlankDirection(dest, DirectionValue.NoDir);
		dir1 = GetFlankDirection(dest, dir0);
		}

	// The flank point directions should be toward different river hexsides.

	private DirectionValue  GetFlankDirection(HexCoor hex, DirectionValue dir)
		{
		DirectionValue start = Direction.IntToDirection((int)(Misc.random() * 6));
		DirectionValue search = start;
		// The first pass takes a direction away from dir and both its neighbours, not across a
		// river, not off limits, at equal danger. The second pass accepts a turn off a river
		// hexside toward higher danger. The third pass relaxes the rule about neighbouring
		// directions. The random start spreads ties.
		do
			{
			if (search != dir && Direction.Clockwise(search) != dir && Direction.Counterclock(search) != dir
					 && IsHex(search, hex, ref _thex) && !HasRiver(hex, _thex)
					 && !OffLimits(_thex) && Danger(_thex) == Danger(hex))
				{
				return (search);
				}
			search = Direction.Clockwise(search);
			}
		while (search != start);

		do
			{
			if (search != dir && IsHex(search, hex, ref _thex) && HasRiver(hex, _thex)
					 && Danger(_thex) == Danger(hex))
				{
				DirectionValue dir0 = Direction.Clockwise(search);
				if (IsHex(dir0, hex, ref _thex)
						 && !HasRiver(hex, _thex) && !OffLimits(_thex)
						 && Danger(_thex) > Danger(hex))
					{
					return (dir0);
					}
				DirectionValue dir1 = Direction.Counterclock(search);
				if (IsHex(dir1, hex, ref _thex)
						 && !HasRiver(hex, _thex) && !OffLimits(_thex)
						 && Danger(_thex) > Danger(hex))
					{
					return (dir1);
					}
				}
			search = Direction.Clockwise(search);
			}
		while (search != start);

		do
			{
			if (search != dir && IsHex(search, hex, ref _thex) && !HasRiver(hex, _thex) && !OffLimits(_thex)
					 && Danger(_thex) == Danger(hex))
				{
				return (search);
				}
			search = Direction.Clockwise(search);
			}
		while (search != start);

		return (DirectionValue.NoDir);
		}

	// The flank point moves radius hexes from the destination in the indicated direction.

	private void  RunFlank(ref HexCoor flank, DirectionValue dir, int radius)
		{
		// The loop body is empty; each condition step moves flank one hex in dir (IsHex writes the
		// neighbour back into flank), then picks a new direction that avoids turning straight
		// back. It stops after radius steps, on NoDir, or when the next hex is off the map.
		for( ;
				 dir  != DirectionValue.NoDir && radius-- > 0
					 && IsHex(dir, flank, ref flank); dir = GetFlankDirection(flank, Direction.Other(dir)) )
			{
			}
		}

	/// <summary>
	/// Add a new order for an org to go to the dest.
	/// </summary>
	public void  AddOrder(Item org, HexCoor dest, bool replace = true)
		{
		SideValue side = org.Side();
		// The gradient is built before a side's first order, since later fall-back logic reads it.
		if (OrderList(side).Count == 0)
			{
			MakeGradient();
			}
		BoundingBox box = new BoundingBox(-1, -1, -1, -1);
		Counter hq = new Counter(null);
		HexCoor location = new HexCoor(-1, -1);
		DetermineBounding(org, box, ref hq, location);
		Order order = new Order(org,
					 dest,
					 box,
					 hq,
					 location,
					 0);
		EstablishFlanks(order);
		AddNewOrder(order, replace);
		}

	// Order an org to advance to or toward its destination.

	private void  AdvanceLogic(Assess org_assess, HexCoor dest)
		{
		if (HasEngBridge(dest))
			{
			HexCoor to_across = AdvanceAcrossRiver(dest);
			if (to_across != dest)
				{
				Item org = org_assess.Org;
				AddOrder(org, to_across);
				}
			}
		else
			{
			Item org = org_assess.Org;
			HexCoor to_contact = AdvanceToContact(dest);
			if (to_contact != dest)
				{
				AdjustDest(org_assess, ref to_contact);
				AddOrder(org, to_contact);
				}
			}
		}

	// The org's route to its destination should go around enemy zones of control.

	private void  AdjustDest(Item org, ref HexCoor dest, List<Assess> assess, bool use_slow = false)
		{
		Assess org_assess = Assess.FindAssess(org, assess);
		if (org_assess != null)
			{
			AdjustDest(org_assess, ref dest, use_slow);
			}
		}

	// The org's route to its destination should go around enemy zones of control.

	private void  AdjustDest(Assess org_assess, ref HexCoor dest, bool use_slow = false)
		{
		Counter hq = org_assess.HQ;
		UnitItem unit = hq.Unit;
		HexCoor location = org_assess.Location;
		if (location.IsValid())
			{
			List<HexCoor> path = new List<HexCoor>();
			// When the path does not reach dest, the order is shortened to the last reachable hex
			// of the path.
			if (FastPath(location, dest, unit, path) != 0)
				{
				dest.Set(path[path.Count-1]);
				}
			}
		}

	// Whether an org should receive orders to secure a hex.

	private bool  OrderOrg(Item org, List<Assess> assess)
		{
		if (org == null || !org.HasHQ())
			{
			return false;
			}
		Assess assessor = Assess.FindAssess(org, assess);
		if (assessor == null)
			{
			return (false);
			}
		HexCoor location = assessor.CenGravity();
		if (!location.IsValid())
			{
			return false;
			}
		return (true);
		}

	// Give orders to an org that's waiting for future conditions.

	private void  SetPreOrders(SideValue side)
		{
		int index = 0;
		// The index moves forward only when nothing is removed, so RemoveAt never skips an entry.
		while (index < PreOrders.Count)
			{
			PreOrder preorder = PreOrders[index];
			Item org = preorder.Org;
			int strategy = preorder.Strategy;
			// Only this side's preorders with a negative strategy are handled. They fire once
			// their turn has arrived.
			if (org.Side() == side && strategy < 0)
				{
				int turn = preorder.Turn;
				if (turn <= Now.CurrentTurn())
					{
					HexCoor hex = preorder.Dest;
					SetPreOrder(org, hex, preorder.IsDirect, false);
					// A direct preorder stays queued until another preorder for the same org is
					// due next turn; others are used once.
					if (!preorder.IsDirect || HasOrderOnTurn(org, Now.CurrentTurn()+1))
						{
						PreOrders.RemoveAt(index);
						}
					else
						{
						++index;
						}
					}
				else
					{
					++index;
					}
				}
			else
				{
				++index;
				}
			}
		// Orgs waiting on a preorder that have no order yet receive a placeholder order with an
		// invalid destination. That order is marked flag 2 and flag 8.
		foreach (PreOrder preorder in PreOrders)
			{
			Item org = preorder.Org;
			int strategy = preorder.Strategy;
			if (org.Side() == side && strategy < 0)
				{
				if (Order.FindOrder(org, OrderList(side)) == null)
					{
					SetPreOrder(org, new HexCoor(-1, -1), preorder.IsDirect, true);
					}
				}
			}
		}

	// Whether there's a preorder for this org to do something next turn.
	private bool  HasOrderOnTurn(Item org, int turn)
		{
		foreach (PreOrder preorder in PreOrders)
			{
			Item preorg = preorder.Org;
			if (org == preorg)
				{
				int new_turn = preorder.Turn;
				if (turn == new_turn)
					{
					return true;
					}
				}
			}
		return false;
		}

	// Give an org a preorder.
	private void  SetPreOrder(Item org, HexCoor dest, bool is_direct, bool is_parent)
		{
		SideValue side = org.Side();
		AddOrder(org, dest);
		Order order = Order.FindOrder(org, OrderList(side));
		if (order != null)
			{
			// Flags 1, 2 and 8 are cleared and then set again from dest and is_parent.
			order.DelFlag(11u);
			if (dest.IsValid())
				{
				order.AddFlag(1u);
				}
			else
				{
				order.AddFlag(2u);
				}
			if (is_direct)
				{
				order.AddFlag(4u);
				}
			else
				{
				order.DelFlag(4u);
				}
			if (is_parent)
				{
				order.AddFlag(8u);
				}
			}
		if (!org.IsUnit())
			{
			CompoundItem compound = (CompoundItem)org;
			foreach (Item suborg in compound.OrgList)
				{
				if (suborg.HasHQ())
					{
					Order suborder = Order.FindOrder(suborg, OrderList(side));
					if (suborder == null)
						{
						SetPreOrder(suborg, dest, is_direct, true);
						}
					else if (suborder.HasFlag(8u))
						{
						SetPreOrder(suborg, dest, is_direct, true);
						}
					}
				}
			}
		}

	// Read the orders of a side from a stream.

	private bool  ReadOrders(TextReader istr, SideValue side)
		{
		int count;
		if (!StreamIO.Read(istr, out count))
			return false;
		// A count of zero or less reads no orders.
		while (count-- > 0)
			{
			Order order = new Order();
			if (!order.Read(istr, OrderOfBattle, ScnVersion))
				return false;
			OrderList(side).Add(order);
			}
		return true;
		}

	// Write the orders of a side to a stream.

	private bool  WriteOrders(TextWriter ostr, SideValue side)
		{
		List<Order> orders = OrderList(side);
		int count = orders.Count;
		ostr.WriteLine(count);
		foreach (Order order in orders)
			{
			order.Write(ostr);
			ostr.WriteLine();
			}
		return true;
		}
	}
