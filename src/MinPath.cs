/*
 * Finds movement paths across the scenario's hex grid by growing a tree of PathHex nodes outward
 * from a start hex and reading a route back through each node's Previous link. Each public entry
 * point fills the shared specs first (_from, _to, _counter, _how_many, _how_much, _how_rail,
 * _cost), then clears _searched, then builds the tree. The order matters because the cost
 * functions read those specs. FastPath and SlowPath head for a goal hex and return how close they
 * got. BranchPath grows every cheapest reachable hex within the movement left.
 */
using System;
using System.Collections.Generic;
using Clash;

// Algorithm to find minimum path between two hexes

public class MinPath : Scenario
{
    //
    // Working Areas
    private Matrix<SearchState> _searched = new Matrix<SearchState>(0, 0);
    /// <summary>
    /// Start hex of the current search; it is the root of every tree and the hex whose counters
    /// give the specs.
    /// </summary>
    private HexCoor             _from = new HexCoor(-1, -1);
    /// <summary>
    /// Goal hex for FastPath and SlowPath; MinMoveCost prices entry into it with EmptyCost instead
    /// of MoveCost.
    /// </summary>
    private HexCoor             _to = new HexCoor(-1, -1);
    /// <summary>
    /// Counter whose flags and unit the cost functions price moves for; SetSpecs or MakeSample
    /// replaces it on every search.
    /// </summary>
    private Counter             _counter = new Counter(null);
    private UnitItem            _unit;
    /// <summary>
    /// Selected-stack figures from SetSpecs, passed unchanged to every MoveCost, EmptyCost and
    /// MinReachCost call.
    /// </summary>
    private int                 _how_many;
    private int                 _how_much;
    private int                 _how_rail;
    /// <summary>
    /// Movement left for BranchPath; growth stops at nodes costing more than this.
    /// </summary>
    private int                 _cost;
    private bool                _avoid_mines = true;
    /// <summary>
    /// Tree reused by FastPath and SlowPath; BranchPath fills the caller's list instead.
    /// </summary>
    private List<PathHex>       _tree = new List<PathHex>();
    /// <summary>
    /// Tie breaker between equal-cost candidates, reset before each comparison run.
    /// </summary>
    private Selection           _pick = new Selection();
    /// <summary>
    /// Scratch neighbour coordinate written by IsHex through ref; every search loop overwrites it,
    /// so its value is only good until the next IsHex call.
    /// </summary>
    private HexCoor             _thex = new HexCoor(-1, -1);

    //
    // Allocation and Initialization

    private void AllocateAll()
    {
        // Sizes the per-hex state grid to the map so every HexCoor on the map can index it.
        _searched.Size(Width, Height);
    }

    /// <summary>
    /// Must run before each tree build; states left from an earlier search would hide hexes that
    /// are still reachable.
    /// </summary>
    private void ClearSearched()
    {
        for (int x = 0; x < Width; x++)
        {
            for (int y = 0; y < Height; y++)
            {
                _searched[x, y] = SearchState.NotSearched;
            }
        }
    }

    /// <summary>
    /// NotSearched means not in the tree, IsSearched means in the tree and still open, DoneSearched
    /// means the node has no unsearched neighbours left.
    /// </summary>
    private SearchState Searched(HexCoor hex)
    {
        return _searched[hex.X, hex.Y];
    }

    private void SetSearched(HexCoor hex, SearchState state)
    {
        _searched[hex.X, hex.Y] = state;
    }

    //
    // Specs Manipulation

    private void MakeSample(ClassValue value, TypeValue type)
    {
        _unit = new UnitItem(TopNation(_from), CategoryValue.XPlatoonValue, null);
        _unit.Class = value;
        _unit.Type = type;
        _unit.Speed = 10;

        // A new Counter replaces _counter, so flags from an earlier search do not carry over.
        _counter = new Counter(_unit);
        _counter.AddFlag(XRubbleHex);
        if (_unit.Class == ClassValue.XRailClass)
        {
            _counter.AddFlag(XDemolitionHex);
        }
        try
        {
            // Indexing the first counter throws when _from is empty, and the catch lets the sample
            // keep only its own flags.
            Counter counter = Counters(_from)[0];
            if (counter.HasFlag(XDemolitionHex))
            {
                _counter.AddFlag(XDemolitionHex);
            }
        }
        catch
        {
            // no op: _from may not be stacked with counters
            // done as try catch for speed
        }
    }

    /// <summary>
    /// With number &gt; 0 the real top counter at _from becomes _counter, so the AddFlag calls
    /// below change that live counter, not a copy.
    /// </summary>
    private void SetSpecs(int[] position, int number, bool travel_mode = false)
    {
        _how_many = number;
        _how_much = TotalNonSelected(_from, position, number);
        _how_rail = TotalRailSelected(_from, position, number);

        _cost = 0;
        if (number > 0)
        {
            _counter = Counters(_from)[0];
            UnitItem unit = _counter.Unit;

            // The cost limit is the movement left: the allowance less the movement spent. For
            // example, an allowance of 12 with 5 spent gives 7. Bought bullets then reduce it by
            // BulletCost.
            _cost = Allowance(_counter) - _counter.Movement;
            // Example: 7 points left and a BulletCost of 2 leaves a _cost of 5.
            if (_counter.HasFlag(XRailDamageHex))
            {
                _cost -= BulletCost(_counter);
            }
            // Rail units get a fixed flag set, and other units get the rubble flag only in travel
            // mode.
            if (unit.Class == ClassValue.XRailClass)
            {
                // don't allow demo exits in middle of path
                _counter.AddFlag(524544u);
            }
            else if (travel_mode)
            {
                _counter.AddFlag(XRubbleHex);
            }
        }
        else
        {
            // only default to foot infantry if nothing selected
            MakeSample(ClassValue.XFootClass, TypeValue.XInfantryType);
        }
    }

    //
    // Tree Building

    private int BuildFastTree(List<PathHex> tree)
    {
        // because several paths might get to final hex,
        // pick the node that has already been tested the 
        // minimum number of times AND has lowest adjusted 
        // total cost

        //
        int range = HexCoor.Range(_from, _to);

        // build path
        PathHex hex = new PathHex();

        // The loop takes one greedy step per pass and ends when no candidate remains or the goal
        // is chosen; the last hex is added after the loop so the goal itself ends up in the tree.
        hex.Set(_from);
        while (hex.IsValid() && (HexCoor)hex != _to)
        {
            AddToTree(tree, hex);
            hex = NextFastHex(tree, ref range);
        }
        if (hex.IsValid())
        {
            AddToTree(tree, hex);
        }

        // Returns the smallest goal range reached: 0 if the goal was added, otherwise the distance
        // of the closest hex, or the start range if no step was taken.
        return range;
    }

    private void BuildBranchTree(List<PathHex> tree)
    {
        PathHex branch_hex = new PathHex();

        // start at valid from node
        branch_hex.Set(_from);
        // The start hex is the root; its Previous is what stops BuildPath's walk back.
        AddToTree(tree, branch_hex);

        // expand node until can't advance locally or reach goal
        branch_hex = NextBranchHex(tree);
        // Branch growth stops once the cheapest next hex costs more than _cost. _cost is the
        // movement left, taken from SetSpecs.
        while (branch_hex.IsValid() &&
               branch_hex.Distance <= _cost)
        {
            AddToTree(tree, branch_hex);
            branch_hex = NextBranchHex(tree);
        }

        // expand end nodes once
        PathHex start_hex = tree[0];
        // After the budgeted growth, every unsearched on-map neighbour of _from that MinReachCost
        // prices above zero is added as a child of the root, so a unit allowed to move one hex
        // always gets its adjacent hexes even when they cost more than _cost.
        if (CanMoveOne(_counter))
        {
            for (DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; dir = Direction.Next(dir))
            {
                if (IsHex(dir, _from, ref _thex))
                {
                    if (Searched(_thex) == SearchState.NotSearched)
                    {
                        int enter_cost = MinReachCost(_counter, _from, _thex, _how_many, _how_much, _how_rail);
                        if (enter_cost != 0)
                        {
                            AddToTree(tree, new PathHex(_thex, enter_cost, start_hex));
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Like BuildFastTree, but when no greedy step exists it lets NextSlowHex accept hexes one
    /// range farther from the goal, up to 50 tries per stall.
    /// </summary>
    private int BuildSlowTree(List<PathHex> tree)
    {
        // because several paths might get to final hex,
        // pick the node that has already been tested the 
        // minimum number of times AND has lowest adjusted 
        // total cost

        const int        MAX_NODES = 500;
        // The node cap bounds the work: 500 passes, or 100 when the counter carries XFortHex; slow
        // retries also count toward it.
        int              max_nodes = MAX_NODES;
        if (_counter.HasFlag(XFortHex))
        {
            max_nodes = 100;
        }

        //
        int range = HexCoor.Range(_from, _to);

        // build path
        PathHex hex = new PathHex();

        hex.Set(_from);
        // The cap can end the loop before the goal is reached, and BuildPath then falls back to
        // the nearest node.
        for (int test = 0; hex.IsValid() && (HexCoor)hex != _to && test < max_nodes; ++test)
        {
            AddToTree(tree, hex);
            hex = NextFastHex(tree, ref range);
            if (!hex.IsValid())
            {
                for (int i = 0; i < 50 && !hex.IsValid(); ++i)
                {
                    // Each failed NextSlowHex call widens range by one, so a stall at range 3
                    // allows 4, then 5, until a hex is found or 50 tries are used.
                    hex = NextSlowHex(tree, ref range);
                    ++test;
                }
            }
        }
        if (hex.IsValid())
        {
            AddToTree(tree, hex);
        }

        return range;
    }

    private void AddToTree(List<PathHex> tree, PathHex hex)
    {
        // Marking a node IsSearched here is what keeps it from being offered again as a neighbour.
        tree.Add(hex);
        SetSearched(hex, SearchState.IsSearched);
    }

    /// <summary>
    /// Scans every open tree node's neighbours and returns the cheapest unsearched hex no farther
    /// from the goal than range; it returns an invalid PathHex when none qualifies.
    /// </summary>
    private PathHex NextFastHex(List<PathHex> tree, ref int range)
    {
        // examine nodes closest to the goal first
        int         min_cost = int.MaxValue;
        PathHex     min_hex = new PathHex();
        int         min_range = int.MaxValue;

        foreach (PathHex tree_hex in tree)
        {
            if (Searched(tree_hex) == SearchState.DoneSearched)
            {
                continue;
            }
            // The node is closed first and reopened below only if it still has an unsearched
            // neighbour, so nodes with nothing left to try are skipped on later calls.
            SetSearched(tree_hex, SearchState.DoneSearched);

            _pick.Reset(1);
            for (DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; dir = Direction.Next(dir))
            {
                if (!IsHex(dir, tree_hex, ref _thex))
                {
                    continue;
                }
                if (Searched(_thex) != SearchState.NotSearched)
                {
                    continue;
                }
                SetSearched(tree_hex, SearchState.IsSearched);

                int dist = HexCoor.Range(_thex, _to);
                // Hexes farther from the goal than the best range so far are refused, so the
                // search never backs away: at range 5 a neighbour at 6 is skipped.
                if (dist > range)
                {
                    continue;
                }
                int how_much = MinMoveCost(_counter, tree_hex, _thex, _how_many, _how_much, _how_rail);
                int end_cost = tree_hex.Distance + how_much;
                // A zero cost means the step is not allowed, for example a mined hex while
                // avoiding mines.
                if (how_much == 0)
                {
                    continue;
                }
                // Ties at equal cost are settled by _pick.Select(); a strictly cheaper hex resets
                // the picker.
                if (end_cost < min_cost ||
                    (end_cost == min_cost && _pick.Select()))
                {
                    if (end_cost < min_cost)
                    {
                        min_cost = end_cost;
                        _pick.Reset(2);
                    }
                    min_hex = new PathHex(_thex, end_cost, tree_hex);
                    min_range = dist;
                }
            }
        }
        // range only shrinks here, so the caller's bound tightens as the tree nears the goal.
        if (min_range < range)
        {
            range = min_range;
        }

        return min_hex;
    }

    /// <summary>
    /// Picks the cheapest unsearched neighbour of any open node with no goal and no range limit, as
    /// in a uniform-cost search.
    /// </summary>
    private PathHex NextBranchHex(List<PathHex> tree)
    {
        int         min_cost = int.MaxValue;
        PathHex     min_hex = new PathHex();

        foreach (PathHex tree_hex in tree)
        {
            if (Searched(tree_hex) == SearchState.DoneSearched)
            {
                continue;
            }
            SetSearched(tree_hex, SearchState.DoneSearched);

            for (DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; dir = Direction.Next(dir))
            {
                if (!IsHex(dir, tree_hex, ref _thex))
                {
                    continue;
                }
                if (Searched(_thex) != SearchState.NotSearched)
                {
                    continue;
                }
                SetSearched(tree_hex, SearchState.IsSearched);

                int how_much = MinReachCost(_counter, tree_hex, _thex, _how_many, _how_much, _how_rail);
                int end_cost = tree_hex.Distance + how_much;
                // When the source node is visible, its MineMoveCost is added to the step, so steps
                // out of seen mined hexes cost more.
                if (IsVisibleHex(tree_hex))
                {
                    end_cost += MineMoveCost(_counter, tree_hex);
                }
                if (how_much == 0)
                {
                    continue;
                }
                if (end_cost < min_cost)
                {
                    min_hex = new PathHex(_thex, end_cost, tree_hex);
                    min_cost = end_cost;
                }
            }
        }
        return min_hex;
    }

    private PathHex NextSlowHex(List<PathHex> tree, ref int range)
    {
        int         min_cost = int.MaxValue;
        PathHex     min_hex = new PathHex();
        int         min_range = int.MaxValue;

        foreach (PathHex tree_hex in tree)
        {
            if (Searched(tree_hex) == SearchState.DoneSearched)
            {
                continue;
            }
            SetSearched(tree_hex, SearchState.DoneSearched);

            _pick.Reset(1);
            for (DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; dir = Direction.Next(dir))
            {
                if (!IsHex(dir, tree_hex, ref _thex))
                {
                    continue;
                }
                if (Searched(_thex) != SearchState.NotSearched)
                {
                    continue;
                }
                SetSearched(tree_hex, SearchState.IsSearched);

                int dist = HexCoor.Range(_thex, _to);
                // Allows one hex more than the current range, the extra step that gets around an
                // obstacle.
                if (dist > range + 1)
                {
                    continue;
                }
                int how_much = MinMoveCost(_counter, tree_hex, _thex, _how_many, _how_much, _how_rail);
                int end_cost = tree_hex.Distance + how_much;
                if (how_much == 0)
                {
                    continue;
                }
                if (end_cost < min_cost ||
                    (end_cost == min_cost && _pick.Select()))
                {
                    if (end_cost < min_cost)
                    {
                        min_cost = end_cost;
                        _pick.Reset(2);
                    }
                    min_hex = new PathHex(_thex, end_cost, tree_hex);
                    min_range = dist;
                }
            }
        }
        // On success range becomes the chosen hex's distance, which may be one more than before;
        // on failure it grows by one so the next call searches wider.
        if (min_range != int.MaxValue)
        {
            range = min_range;
        }
        else
        {
            ++range;
        }

        return min_hex;
    }

    /// <summary>
    /// Builds the route from the last tree node, or from the node nearest to `to` when the goal was
    /// not reached. It needs a non-empty tree, which the builders ensure whenever _from is valid.
    /// </summary>
    private void BuildPath(List<HexCoor> path, List<PathHex> tree, HexCoor to)
    {
        int count = tree.Count;
        PathHex end_hex = tree[count - 1];

        if (HexCoor.Range(end_hex, to) != 0)
        {
            end_hex = NearestHex(tree, to);
        }
        for (PathHex try_hex = end_hex; (HexCoor)try_hex != (HexCoor)null; try_hex = try_hex.Previous)
        {
            // Walking back from the end and inserting at the front gives a path ordered from start
            // to end.
            path.Insert(0, new HexCoor(try_hex));
        }
    }

    private PathHex NearestHex(List<PathHex> tree, HexCoor to)
    {
        // keep track of nearest and lowest cost in case of ties

        _pick.Reset(1);
        PathHex line = null;
        int min_range = int.MaxValue;
        int min_cost = int.MaxValue;

        foreach (PathHex try_hex in tree)
        {
            int range = HexCoor.Range(try_hex, to);
            int cost = try_hex.Distance;
            // Since && binds tighter than ||, a smaller range always wins; at equal range a cost
            // below min_cost wins, and a tie on both goes to _pick.Select().
            if (range < min_range || (range == min_range &&
                       cost < min_cost || (range == min_range && cost == min_cost && _pick.Select())))
            {
                if (range < min_range)
                {
                    min_range = range;
                    _pick.Reset(2);
                }
                if (cost < min_cost)
                {
                    min_cost = cost;
                    _pick.Reset(2);
                }
                line = try_hex;
            }
        }
        return line;
    }

    /// <summary>
    /// Finds the first tree node equal to `to` and walks back to `from`; the path stays empty when
    /// `to` is not in the tree or the chain ends without meeting `from`.
    /// </summary>
    private void BuildPath(List<HexCoor> path, List<PathHex> tree, HexCoor from, HexCoor to)
    {
        path.Clear();

        int i;
        for (i = 0; i < tree.Count; i++)
        {
            PathHex try_hex = tree[i];
            if ((HexCoor)try_hex == to)
            {
                break;
            }
        }
        if (i < tree.Count)
        {
            for (PathHex try_hex = tree[i]; (HexCoor)try_hex != (HexCoor)null; try_hex = try_hex.Previous)
            {
                path.Insert(0, new HexCoor(try_hex));
                if ((HexCoor)try_hex == from)
                {
                    return;
                }
            }
            path.Clear();
        }
    }

    //
    // Cost Functions

    private int MinReachCost(Counter counter, HexCoor from, HexCoor to, int how_many, int how_much, int how_rail)
    {
        // find the cost to reach a path hex
        // only used if considering the cost of a single unit

        SideValue side = Now.CurrentSide();

        // check for enemy stacking (always allowed on last hex)
        if (ForcesInHex(to) && TopSide(to) != side)
        {
            // Zero tells the callers to skip this hex, so hexes held by another side are never
            // entered.
            return 0;
        }

        // find normal cost
        BlockVisible = false;
        // BlockVisible is cleared only for the MoveCost call and set back to true afterwards.
        int cost = MoveCost(counter, from, to, how_many, how_much, how_rail);
        BlockVisible = true;
        return cost;
    }

    private int MinMoveCost(Counter counter, HexCoor from, HexCoor to, int how_many, int how_much, int how_rail)
    {
        // find the cost to move to a neighboring hex within the search scope
        // adjusted for rough terrain and exits
        // only used if considering the cost of a single unit

        UnitItem unit = counter.Unit;
        // Entering the goal hex is priced with EmptyCost, so the last step is allowed even where
        // MoveCost would refuse it.
        if (to == _to)
        {
            // last hex - can attack or user is playing solitare
            BlockVisible = false;
            int reach = EmptyCost(counter, from, to, how_many, how_much, how_rail);
            BlockVisible = true;
            return reach;
        }

        BlockVisible = false;
        int cost = MoveCost(counter, from, to, how_many, how_much, how_rail);
        BlockVisible = true;

        // Bad hexes are skipped when avoiding mines. Otherwise their cost is scaled: a cost of 3
        // becomes 6 for the two named nations and 60 for any other.
        if (IsBadMoveHex(to, unit))
        {
            if (_avoid_mines)
            {
                return 0;
            }
            if (unit.Nation == NationValue.XRussiaNation || unit.Nation == NationValue.XNorthKorNation)
            {
                return 2 * cost;
            }
            return 20 * cost;
        }

        return cost;
    }

    private bool IsBadMoveHex(HexCoor to, UnitItem unit)
    {
        SideValue side = Now.CurrentSide();

        // always avoid visible mines and WMD
        if (!IsVisibleHex(to) && IsFOW(side))
        {
            // Under fog of war an unseen hex is never treated as bad, so hazards the side cannot
            // see do not change the route.
            return false;
        }

        // avoid mines if engr else as expensive as possible
        if (HasHexFlag(to, XLandMineFlags) && !unit.HasFlag(2u))
        {
            return true;
        }

        // always avoid WMD
        if (HasHexFlag(to, XWMDFlags))
        {
            return true;
        }

        return false;
    }

    //
    // Public Interface

    public MinPath(FileOpener file_open)
        : base(file_open)
    {
        // The grid is sized at construction so the first search can index it.
        AllocateAll();
    }

    protected override bool ReadModuleData()
    {
        bool ok = base.ReadModuleData();

        // don't lose any counters
        AllocateAll();

        return ok;
    }

    public int FastPath(HexCoor from, HexCoor to, int[] position, int number,
        List<HexCoor> path, bool travel_mode = false, bool avoid_mines = true)
    {
        _from.Set(from);
        _to.Set(to);
        // Each call sets _avoid_mines again, so a value from an earlier search does not carry
        // over.
        _avoid_mines = avoid_mines;
        path.Clear();

        SetSpecs(position, number, travel_mode);

        ClearSearched();
        _tree.Clear();
        int range = BuildFastTree(_tree);
        BuildPath(path, _tree, to);
        // Returns the closest range to the goal reached: 0 if the goal is on the path.
        return range;
    }

    public int FastPath(HexCoor from, HexCoor to, UnitItem unit, List<HexCoor> path)
    {
        _from.Set(from);
        _to.Set(to);
        // Mines are not avoided here, so bad hexes cost more instead of being skipped.
        _avoid_mines = false;
        path.Clear();

        _how_many = 1;
        _how_much = _how_rail = 0;
        // The specs describe one sample unit with no other selected units and no movement limit.
        _cost = 0;
        MakeSample(unit.Class, unit.Type);

        ClearSearched();
        _tree.Clear();
        int range = BuildFastTree(_tree);
        BuildPath(path, _tree, to);
        return range;
    }

    public void BranchPath(HexCoor from, int[] position, int number, List<PathHex> tree)
    {
        tree.Clear();
        // With nothing selected no tree is built, and the caller gets an empty list; _to is not
        // used here.
        if (number == 0)
        {
            return;
        }
        _from.Set(from);
        SetSpecs(position, number);

        ClearSearched();
        BuildBranchTree(tree);
    }

    public int SlowPath(HexCoor from, HexCoor to, int[] position, int number, 
        List<HexCoor> path, bool travel_mode = true, bool avoid_mines = true)
    {
        _from.Set(from);
        _to.Set(to);
        _avoid_mines = avoid_mines;
        path.Clear();

        // travel_mode defaults to true here, while in FastPath it defaults to false.
        SetSpecs(position, number, travel_mode);

        ClearSearched();
        _tree.Clear();
        int range = BuildSlowTree(_tree);
        BuildPath(path, _tree, to);
        return range;
    }

    public int SlowPath(HexCoor from, HexCoor to, UnitItem unit, List<HexCoor> path)
    {
        _from.Set(from);
        _to.Set(to);
        _avoid_mines = false;
        path.Clear();

        _how_many = 1;
        _how_much = _how_rail = 0;
        _cost = 0;
        MakeSample(unit.Class, unit.Type);

        ClearSearched();
        _tree.Clear();
        // Uses the same single-unit specs as the unit overload of FastPath, but with the capped
        // search that can widen its range.
        int range = BuildSlowTree(_tree);
        BuildPath(path, _tree, to);
        return range;
    }
}
