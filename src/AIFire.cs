/*
 * Chooses and carries out fire for the side to move, scanning hexes through the inherited _scan
 * cursor. FireAI tests each counter of each own hex, by index, until one finds a target, and
 * records the firing hex, the counter index, the target hex and the target counter in fields.
 * FireOK reads those fields, so it must follow a successful FireAI. It then chooses mine,
 * non-persistent, persistent, nuclear or normal fire and hands the result to Fire. The mine budget
 * in _mines_fire is set once per final-fire scan and lasts until that scan runs out.
 */
using System;
using System.Collections.Generic;

using Clash;

public class AIFire : AIAssault
{
    HexCoor _from = new HexCoor(-1, -1);
    HexCoor _to = new HexCoor(-1, -1);
    int _firing;
    /// <summary>
    /// Buffer of counter indices passed to Fire; CollectFiring fills it for normal fire, while the
    /// special fire types use only slot 0.
    /// </summary>
    int[] _position = new int[128];
    /// <summary>
    /// Index of the target counter within Counters(_to), or -1 when there is no single target, as
    /// with a mine shot.
    /// </summary>
    int _target;
    /// <summary>
    /// Mine shots still allowed in the current final-fire scan; -1 means CheckMines has not yet set
    /// it.
    /// </summary>
    int _mines_fire = -1;
    Selection _pick = new Selection();
    HexCoor _thex = new HexCoor(-1, -1);
    /// <summary>
    /// Set when TriggerArtyMine picked the target, so that ShouldFireMine spends one unit of the
    /// budget and answers yes.
    /// </summary>
    bool _is_mine;

    private const uint MovementUnitFlag = 1;
    private const uint PreppedCounterFlag = 8;
    private const uint ACIUnitFlag = 128;
    private const uint MinefieldFlags = 240;
    private const uint CoverBlockFlags = 112;
    private const uint MineBlockFlags = 2097407;
    private const int PeripheryOption = 64;

    public AIFire(FileOpener file_open)
        : base(file_open)
    {
    }

    /// <summary>
    /// Executes full dialog of AI sequences for firing.
    /// </summary>
    /// <param name="from">specifies hex to fire from.</param>
    /// <param name="to">specifies hex to fire into.</param>
    /// <param name="firing">specifies which units at hex are being
    /// fired.</param>
    /// <param name="is_flying">specifies if target unit is flying
    /// unit.</param>
    /// <returns>whether a firing was found.</returns>
    public bool FireAI(out HexCoor from, out HexCoor to,
        out int firing, out Boolean is_flying, AIFireMode fire_mode)
    {
        // Cleared on every call so a mine choice from an earlier firing cannot carry over.
        _is_mine = false;
        is_flying = false;
        if (fire_mode == AIFireMode.XFinalFireMode)
            CheckMines();
        // On success the scan is not advanced here; failing hexes are passed by NextScan.
        while (_scan.IsValid())
        {
            if (TriggerFire(_scan, fire_mode))
            {
                _from.Set(_scan);
                from = _from;
                to = _to;
                firing = _firing;
                // Mine targets leave _target at -1 and so skip the flying check.
                if (_target != -1)
                {
                    Counter counter_t = Counters(_to)[_target];
                    is_flying = IsFlying(counter_t);
                }
                return true;
            }
            else
                NextScan();
        }
        // A fully run scan is rewound, and the mine budget is cleared so the next final-fire scan
        // works it out again.
        FirstScan();
        if (fire_mode == AIFireMode.XFinalFireMode)
            _mines_fire = -1;
        from = new HexCoor(-1, -1);
        to = new HexCoor(-1, -1);
        firing = -1;
        return false;
    }
    /// <summary>
    /// The special fire types are tried in a fixed order: mine, non-persistent, persistent,
    /// nuclear, then normal. Each special type fires only the chosen counter, with a count of 1.
    /// </summary>
    public String FireOK(out int firing,
        out HexCoor from, out HexCoor to, out AltFireValue alt_fire)
    {
        firing = _firing;
        from = _from;
        to = _to;
        int count = 1;
        if (ShouldFireMine())
        {
            alt_fire = AltFireValue.XMineFire;
            _position[0] = _firing;
        }
        else if (ShouldFireNonPersist(to))
        {
            alt_fire = AltFireValue.XNonPersistFire;
            _position[0] = _firing;
        }
        else if (ShouldFirePersist(to))
        {
            alt_fire = AltFireValue.XPersistentFire;
            _position[0] = _firing;
        }
        else if (ShouldFireNuke(to))
        {
            alt_fire = AltFireValue.XNukeFire;
            _position[0] = _firing;
        }
        else
        {
            // Normal fire lets CollectFiring add further counters from _from, and its returned
            // count replaces the default of 1.
            count = CollectFiring(_from, _to, _firing, _position);
            alt_fire = AltFireValue.XNormalFire;
        }
        return Fire(_from, _to, _position, count, _target, alt_fire);
    }

    bool TriggerFire(HexCoor from, AIFireMode fire_mode)
    {
        SideValue side = Now.CurrentSide();

        if (TopSide(from) != side)
            return false;
        // _firing counts every counter, including skipped ones, so on success it is the chosen
        // counter's index in Counters(from).
        _firing = 0;
        foreach (Counter counter in Counters(from))
        {
            if (ValidMode(counter, from, fire_mode))
                if (TriggerFire(counter, from))
                    return true;
            ++_firing;
        }
        return false;
    }
    /// <summary>
    /// Filters counters by phase. Indirect mode takes counters whose unit has MovementUnitFlag and
    /// whose counter lacks PreppedCounterFlag. Prep mode takes flagged units or counters with zero
    /// Movement. Every other mode accepts any counter that passed the shared checks.
    /// </summary>
    bool ValidMode(
        Counter counter, HexCoor from, AIFireMode fire_mode)
    {
        UnitItem unit = counter.Unit;

        if (!CanFire(counter, false))
        {
            return false;
        }

        // Counters that can clear mines do not fire from a hex with any MinefieldFlags bit set.
        if (CanMineClear(counter))
            if (HasHexFlag(from, MinefieldFlags))
                return false;

        if (counter.HasPlotted())
            return false;

        switch (fire_mode)
        {
            case AIFireMode.XIndirectFireMode:
                if (unit.HasFlag(MovementUnitFlag))
                    if (!counter.HasFlag(PreppedCounterFlag))
                        return true;
                return false;

            case AIFireMode.XPrepFireMode:
                if (unit.HasFlag(MovementUnitFlag))
                    return true;
                if (counter.Movement == 0)
                    return true;
                return false;

            default:
                return true;
        }
    }
    /// <summary>
    /// Units without MovementUnitFlag go straight to direct fire. The others try, in turn: staying
    /// hidden when cover is found, the closest target when in a zone of control, a mine shot,
    /// periphery fire, fire at their order's destination, and finally any valid target in range.
    /// </summary>
    bool TriggerFire(Counter counter, HexCoor from)
    {
        UnitItem unit = counter.Unit;

        if (!unit.HasFlag(MovementUnitFlag))
            return TriggerDirect(counter, from);

        // if we are near the enemy, 8 out of 10 we try to shoot them first
        SideValue side = unit.Side();

        // A false return means this counter does not fire at all when a qualifying cover hex
        // exists.
        if (Danger(from) == 1 || ArtDanger(from))
            if (FindCover(from))
                return false;

        if (InZOC(from, side))
            if (Misc.random() < 0.8)
                return TriggerClosest(counter, from);

        int max_range = unit.MaxRange();

        if (TriggerArtyMine(counter, from))
            return true;

        // The first pass accepts only hexes marked XSpottedHex, and only when PeripheryOption is
        // on.
        if (TriggerFire(counter, from, from, max_range, true))
            return true;

        if (TriggerIndirect(counter, from))
            return true;

        return TriggerFire(counter, from, from, max_range, false);
    }

    /// <summary>
    /// True when any counter in the hex is not fort-flagged and is not one of the listed support,
    /// air-defence or partisan types; an empty hex gives false.
    /// </summary>
    bool ViableNonSupportUnit(HexCoor from)
    {
        foreach (Counter counter in Counters(from))
        {
            UnitItem unit = counter.Unit;
            if (counter.HasFlag(XFortHex))
                continue;
            TypeValue type = unit.Type;
            if (type == TypeValue.XArtilleryType)
                continue;
            if (type == TypeValue.XHvyArtilleryType)
                continue;
            if (type == TypeValue.XMortarType)
                continue;
            if (type == TypeValue.XAntiAirType)
                continue;
            if (type == TypeValue.XHvyAntiAirType)
                continue;
            if (type == TypeValue.XSiegeGunType)
                continue;
            if (type == TypeValue.XPartisanType)
                continue;
            if (type == TypeValue.XRocketType)
                continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Determine if unit should move to better protected location.
    /// </summary>
    /// <param name="hex">start location.</param>
    /// <returns>if unit should find better place.</returns>
    bool FindCover(HexCoor hex)
    {
        SideValue side = Misc.OtherSide(Now.CurrentSide());

        // Only hexes with a Danger value at least as large as this one's are considered. The start
        // hex itself is at range 0, so it qualifies when it is unspotted, cannot be spotted and
        // carries no CoverBlockFlags.
        int todanger = Danger(hex);
        int min_x;
        int max_x;
        int min_y;
        int max_y;
        MakeBox(hex, 3, out min_x, out max_x, out min_y, out max_y);
        HexCoor to = new HexCoor(-1, -1);
        for (int x = min_x; x <= max_x; x++)
        {
            for (int y = min_y; y <= max_y; y++)
            {
                to.Set(x, y);
                // MakeBox gives a square of coordinates; this range test trims it to a radius of 3
                // hexes.
                if (HexCoor.Range(to, hex) > 3)
                    continue;

                if (Danger(to) < todanger)
                    continue;

                if (IsSpotted(to, side) == SpottedValue.SpottedNo &&
                    !CanBeSpotted(to, side) &&
                    !HasHexFlag(to, CoverBlockFlags))
                    return true;
            }
        }

        return false;
    }
    bool TriggerDirect(Counter counter, HexCoor from)
    {
        UnitItem unit = counter.Unit;

        // A 75% chance of taking the nearest target; otherwise any valid target within maximum
        // range is drawn at random.
        if (Misc.random() < 0.75)
            return TriggerClosest(counter, from);

        int max_range = unit.MaxRange();
        return TriggerFire(counter, from, from, max_range, false);
    }

    /// <summary>
    /// Fires at the destination of the order held by the first unit at or above army category in
    /// the unit's Up chain, but only when that hex has an unbridged river or ditch. The search is
    /// limited to 2 hexes around it.
    /// </summary>
    bool TriggerIndirect(Counter counter, HexCoor from)
    {
        UnitItem unit = counter.Unit;
        if (!unit.HasFlag(MovementUnitFlag))
            return false;

        Item up;
        // find unit on top of stack
        for (up = unit; up != null; up = up.Up)
            if (up.Category <= CategoryValue.XArmyValue)
                break;
        if (up == null)
            return false;
        SideValue side = up.Side();
        Order order = Order.FindOrder(up, OrderList(side));
        if (order == null)
            return false;
        HexCoor prep = order.Dest();
        if (!prep.IsValid())
            return false;

        if (!HasUnbridgedRiverDitch(prep))
            return false;

        return TriggerFire(counter, from, prep, 2, false);
    }

    /// <summary>
    /// Searches hexes within max_range of center, which can differ from the firing hex. Each hex
    /// that passes ShouldFire is offered to _pick, and the last one it accepts becomes _to. The
    /// counter to fire at is then chosen by EstablishTarget.
    /// </summary>
    bool TriggerFire(
        Counter counter, HexCoor from, HexCoor center, int max_range, Boolean spotted_hex)
    {
        if (spotted_hex)
            if (!HasOption(PeripheryOption))
                return false;
        // The picker and _to are reset on each search so an earlier target cannot leak into this
        // one.
        _pick.Reset(1);
        _to.Set(-1, -1);
        int min_x;
        int max_x;
        int min_y;
        int max_y;
        MakeBox(center, max_range, out min_x, out max_x, out min_y, out max_y);
        HexCoor to = new HexCoor(-1, -1);
        for (int x = min_x; x <= max_x; x++)
            for (int y = min_y; y <= max_y; y++)
            {
                to.Set(x, y);
                int range = HexCoor.Range(center, to);
                if (range > max_range)
                    continue;

                if (ShouldFire(counter, from, to, spotted_hex))
                    if (_pick.Select())
                        _to.Set(to);
            }
        if (!_to.IsValid())
            return false;
        return EstablishTarget(counter, from);
    }

    /// <summary>
    /// Like the random search, but it keeps only hexes at the smallest range seen so far.
    /// </summary>
    bool TriggerClosest(Counter counter, HexCoor from)
    {
        UnitItem unit = counter.Unit;
        _pick.Reset(1);
        _to.Set(-1, -1);
        int max_range = unit.MaxRange();
        int min_x;
        int max_x;
        int min_y;
        int max_y;
        MakeBox(from, max_range, out min_x, out max_x, out min_y, out max_y);
        int best_range = Int32.MaxValue;
        HexCoor to = new HexCoor(-1, -1);
        for (int x = min_x; x <= max_x; x++)
            for (int y = min_y; y <= max_y; y++)
            {
                to.Set(x, y);
                int range = HexCoor.Range(from, to);
                if (range > max_range)
                    continue;

                if (!ShouldFire(counter, from, to, false))
                    continue;

                // A strictly closer hex always replaces _to and restarts the picker with 2. A hex
                // at the same range replaces it only when _pick.Select() accepts it. For example,
                // with hexes at ranges 3, 2 and 2, the first 2 always wins its turn and the second
                // 2 depends on Select.
                if (range < best_range || range == best_range)
                    if (range < best_range || _pick.Select())
                    {
                        if (range < best_range)
                        {
                            best_range = range;
                            _pick.Reset(2);
                        }
                        _to.Set(to);
                    }
            }
        if (!_to.IsValid())
            return false;

        return EstablishTarget(counter, from);
    }
    /// <summary>
    /// Checks run from cheapest to costliest. Line of sight is tested last, and only when the
    /// firer's own hex is fully spotted and can be spotted by the enemy.
    /// </summary>
    bool ShouldFire(Counter counter, HexCoor from, HexCoor to, Boolean spotted_hex)
    {
        UnitItem unit = counter.Unit;

        // make sure hex is appropriate to target
        if (!ValidTargetHex(to, spotted_hex))
            return false;

        // check if we even can fire in this direction
        if (!CanFire(
            counter, from, to, AltFireValue.XNormalFire, false))
            return false;

        // don't bother checking LOS if fired by arta
        if (!unit.HasFlag(MovementUnitFlag))
            return true;

        // The target must be spotted, or at least carry XSpottedHex, and must not hold only broken
        // units.
        if (IsSpotted(to) == SpottedValue.SpottedNo &&
            !HasHexFlag(to, XSpottedHex))
            return false;

        if (AllBroken(to))
        {
            return false;
        }

        // When the firer is not fully spotted, or the enemy cannot spot it, fire is allowed
        // without a line-of-sight check.
        if (IsSpotted(from) != SpottedValue.SpottedYes)
            return true;
        SideValue other = Misc.OtherSide(Now.CurrentSide());
        if (!CanBeSpotted(from, other))
            return true;
        if (!GoodLOSI(from, to, false))
        {
            /////////////////////////////////////////////////////////////
            // only really need to contend with blocked flags put
            // in BlockedHex by GoodLOSi().  It is for efficient
            // checking of CanFire() by GoodLOS
            /////////////////////////////////////////////////////////////
            ClearBlock();
            return false;
        }
        return true;
    }

    /// <summary>
    /// The target hex must be topped by the opposing side. Periphery searches need only the
    /// XSpottedHex flag, while normal searches need forces present and full spotting.
    /// </summary>
    bool ValidTargetHex(HexCoor hex, Boolean spotted_hex)
    {
        if (TopSide(hex)
            != Misc.OtherSide(Now.CurrentSide()))
            return false;

        if (spotted_hex)
            return HasHexFlag(hex, XSpottedHex);

        return (ForcesInHex(hex)
            && IsSpotted(hex) == SpottedValue.SpottedYes);
    }
    /// <summary>
    /// Execute AI dialog for establishing target of fire.
    /// </summary>
    /// <returns>valid target?</returns>
    bool EstablishTarget(Counter counter, HexCoor from)
    {
        UnitItem unit = counter.Unit;

        // When spotting of the hex is unknown, a counter is drawn at random; otherwise
        // GetBestTarget compares the stack against the firer.
        if (IsSpotted(_to) == SpottedValue.SpottedUnknown)
        {
            _target = GetRandomTarget(_to);
        }
        else
        {
            _target = GetBestTarget(counter, from, _to);

        }
        if (_target != -1)
        {
            Counter counter_t = Counters(_to)[_target];
            DirectionValue drn_f = counter.Position;
            DirectionValue drn_t = counter_t.Position;
            // The flash is skipped only under Misc.IsOlder() for units with MovementUnitFlag.
            if (!Misc.IsOlder() || !unit.HasFlag(MovementUnitFlag))
                SetFlash(drn_f, from, drn_t, _to);
            return true;
        }
        return false;
    }
    int GetRandomTarget(HexCoor hex)
    {
        // Scales Misc.random() by the stack size and truncates it to get a counter index.
        return (int)(Misc.random() * Counters(hex).Count);
    }

    /// <summary>
    /// Turns the side's mine limit into a per-scan budget: 0 or less gives 0, 1 to 2 gives 1, 3 to
    /// 4 gives 2, 5 to 10 gives 4, and more than 10 gives 5. It runs only while _mines_fire is -1,
    /// so later calls in the same scan keep the reduced budget.
    /// </summary>
    void CheckMines()
    {
        if (_mines_fire != -1)
            return;

        int mines = MineLimit(Now.CurrentSide());
        if (mines <= 0)
        {
            _mines_fire = 0;
            return;
        }
        if (mines <= 2)
        {
            _mines_fire = 1;
            return;
        }
        if (mines <= 4)
        {
            _mines_fire = 2;
            return;
        }
        if (mines <= 10)
        {
            _mines_fire = 4;
            return;
        }
        _mines_fire = 5;
    }
    bool TriggerArtyMine(
        Counter counter, HexCoor from)
    {
        UnitItem unit = counter.Unit;
        SideValue side = unit.Side();
        if (MineLimit(side) == 0)
            return false;

        if (_acting)
            return false;

        HexCoor threat;
        if (!ShouldFireMineFrom(counter, from, out threat))
            return false;

        _pick.Reset(1);
        _to.Set(-1, -1);
        int threat_dist = HexCoor.Range(from, threat);
        int max_range = unit.MaxRange();
        // The search radius is capped by the distance to the nearest threat, so the mine lands no
        // farther out than the threat itself.
        if (max_range > threat_dist)
            max_range = threat_dist;
        // Since each distance is at most max_range, the sum limit matters only when max_range is
        // above 10. With max_range 15 the limit is 25, which rules out a hex 15 from both the
        // firer and the threat, whose sum is 30.
        int max_sum = max_range + 10;
        int min_x;
        int max_x;
        int min_y;
        int max_y;
        MakeBox(from, max_range, out min_x, out max_x, out min_y, out max_y);

        for (int x = min_x; x <= max_x; x++)
            for (int y = min_y; y <= max_y; y++)
            {
                _thex.Set(x, y);
                int dist_from = HexCoor.Range(from, _thex);
                int dist_thrt = HexCoor.Range(threat, _thex);
                int dist_sum = dist_from + dist_thrt;
                if (dist_from > max_range)
                    continue;
                if (dist_thrt > max_range)
                    continue;
                if (dist_sum > max_sum)
                    continue;
                if (ShouldFireArtyMine(counter, from, _thex))
                    if (_pick.Select())
                        _to.Set(_thex);
            }
        if (!_to.IsValid())
            return false;

        String name = unit.Name;
        int danger = Danger(_to);
        // Both ends of the flash use the firer's own position, since no target counter exists.
        DirectionValue drn_f = counter.Position;
        if (!Misc.IsOlder() || !unit.HasFlag(MovementUnitFlag))
            SetFlash(drn_f, from, drn_f, _to);
        // _target is set to -1 because a mine shot aims at an empty hex; FireOK relies on
        // _is_mine.
        _is_mine = true;
        _target = -1;
        return true;
    }

    /// <summary>
    /// Finds the nearest enemy hex within 23 that IsMineThreat accepts. The unit must have
    /// MovementUnitFlag, the side must have mines, the budget must be positive and Danger(from)
    /// must be at most 23.
    /// </summary>
    bool ShouldFireMineFrom(
        Counter counter, HexCoor from, out HexCoor threat)
    {
        bool found = false;
        int threat_dist = 23;
        threat = new HexCoor(-1, -1);
        UnitItem unit = counter.Unit;
        SideValue me = unit.Side();
        SideValue other = Misc.OtherSide(me);

        if (!unit.HasFlag(MovementUnitFlag))
            return false;

        if (MineLimit(me) == 0)
            return false;

        if (_mines_fire <= 0)
            return false;

        if (Danger(from) > threat_dist)
            return false;

        int min_x;
        int max_x;
        int min_y;
        int max_y;
        MakeBox(from, threat_dist, out min_x, out max_x, out min_y, out max_y);

        for (int x = min_x; x <= max_x; x++)
            for (int y = min_y; y <= max_y; y++)
            {
                _thex.Set(x, y);
                int range = HexCoor.Range(from, _thex);
                // threat_dist shrinks with each find, and the strict comparison keeps the first
                // hex found among those at equal range.
                if (range < threat_dist)
                    if (IsMineThreat(other, _thex))
                    {
                        threat_dist = range;
                        threat.Set(_thex);
                        found = true;
                    }
            }
        return found;
    }
    /// <summary>
    /// True when the enemy-topped hex holds at least one counter that is not fort-flagged, not
    /// vacated and not one of the listed airborne, air, naval, partisan, supply or guided types.
    /// </summary>
    bool IsMineThreat(SideValue other, HexCoor hex)
    {
        if (TopSide(hex) != other)
            return false;

        foreach (Counter counter in Counters(hex))
        {
            UnitItem unit = counter.Unit;
            if (counter.HasFlag(XFortHex))
                continue;
            if (unit.HasFlag(XVacatedHex))
                continue;
            TypeValue type = unit.Type;
            if (type == TypeValue.XParatroopType)
                continue;
            if (type == TypeValue.XCommandoType)
                continue;
            if (type == TypeValue.XFighterType)
                continue;
            if (type == TypeValue.XBomberType)
                continue;
            if (type == TypeValue.XHvyBomberType)
                continue;
            if (type == TypeValue.XReconAirType)
                continue;
            if (type == TypeValue.XPartisanType)
                continue;
            if (type == TypeValue.XDestroyerType)
                continue;
            if (type == TypeValue.XBattleshipType)
                continue;
            if (type == TypeValue.XSupplyType)
                continue;
            if (type == TypeValue.XGuidedType)
                continue;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Accepts only empty, unflagged clear hexes with a road or rail. Their Danger must be between
    /// 4 and 20 and below that of the firing hex.
    /// </summary>
    bool ShouldFireArtyMine(
        Counter counter, HexCoor from, HexCoor to)
    {
        if (HasHexFlag(to, MineBlockFlags))
            return false;
        if (TopSide(to) != SideValue.XNoSide)
            return false;
        if (Danger(from) <= Danger(to))
            return false;
        if (Danger(to) < 4)
            return false;
        if (Danger(to) > 20)
            return false;
        // confirm at least 3 of six directions are hills
        int hills = 0;
        HexCoor next = new HexCoor(-1, -1);
        for (DirectionValue direc = DirectionValue.UpDir; direc != DirectionValue.NoDir;
            direc = Direction.Next(direc))
            if (IsHex(direc, to, ref next))
                if (Ground(next) != Terrain.XClearHex)
                    ++hills;
        // The neighbour count includes any ground other than clear, and neighbours off the board
        // are not counted.
        if (Ground(to) == Terrain.XClearHex)
            if (HasRoad(to) || HasRail(to))
                if (hills >= 3)
                    return true;
        return false;
    }

    /// <summary>
    /// Reads the firing counter through _from and _firing, so it depends on state left by FireAI.
    /// While _acting, the target needs a positive objective or a road or rail, which is the reverse
    /// of the persistent and nuclear checks.
    /// </summary>
    bool ShouldFireNonPersist(HexCoor to)
    {
        double probability = 0.5;
        Counter counter = Counters(_from)[_firing];
        UnitItem unit = counter.Unit;
        SideValue side = unit.Side();
        if (NonPersistLimit(side) == 0)
            return false;
        if (!unit.HasFlag(ACIUnitFlag))
            return false;
        if (Ground(to) == Terrain.XWaterHex)
            return false;
        if (HasHexFlag(to,
            XWMDFlags))
            return false;
        if (_acting)
        {
            Objective obj = GetObjective(to);
            if (obj.Value <= 0)
                if (!HasRoad(to) && !HasRail(to))
                    return false;
        }
        // _use_wmd skips the turn and chance gate below.
        if (_use_wmd)
            return true;
        else
        {
            int max_turns = Now.MaximumTurn() - Now.CurrentTurn();
            // Fires only when half the remaining limit covers the turns left. With a limit of 4
            // and 3 turns left, 2 < 3 refuses; with 1 turn left, the coin flip decides.
            if (probability * NonPersistLimit(side) < max_turns)
                return false;
            return Misc.random() < probability;
        }
    }
    /// <summary>
    /// Same gate as non-persistent fire, except that while _acting it refuses targets with a
    /// positive objective or a road or rail.
    /// </summary>
    bool ShouldFirePersist(HexCoor to)
    {
        Counter counter = Counters(_from)[_firing];
        UnitItem unit = counter.Unit;
        SideValue side = unit.Side();

        if (PersistentLimit(side) == 0)
        {
            return false;
        }

        if (!unit.HasFlag(ACIUnitFlag))
        {
            return false;
        }

        if (Ground(to) == Terrain.XWaterHex)
        {
            return false;
        }

        if (HasHexFlag(to, XWMDFlags))
        {
            return false;
        }

        if (_acting)
        {
            Objective obj = GetObjective(to);
            if (obj.Value > 0)
            {
                return false;
            }

            if (HasRoad(to) || HasRail(to))
            {
                return false;
            }
        }

        if (_use_wmd)
            return true;
        else
        {
            int max_turns = Now.MaximumTurn() - Now.CurrentTurn();
            if (0.5 * PersistentLimit(side) < max_turns)
                return false;
            return Misc.random() < 0.5;
        }
    }
    bool ShouldFireNuke(HexCoor to)
    {
        double probability = 0.5;
        Counter counter = Counters(_from)[_firing];
        UnitItem unit = counter.Unit;
        SideValue side = unit.Side();
        if (NuclearLimit(side) == 0)
            return false;
        if (!unit.HasFlag(ACIUnitFlag))
            return false;
        if (Ground(to) == Terrain.XWaterHex)
            return false;
        if (HasHexFlag(to,
            XWMDFlags))
            return false;
        if (_acting)
        {
            Objective obj = GetObjective(to);
            if (obj.Value > 0)
                return false;
            if (HasRoad(to) || HasRail(to))
                return false;
        }
        if (_use_wmd)
            return true;
        else
        {
            int max_turns = Now.MaximumTurn() - Now.CurrentTurn();
            if (probability * NuclearLimit(side) < max_turns)
                return false;
            return Misc.random() < probability;
        }
    }
    /// <summary>
    /// Needs mines, a positive budget and a unit with MovementUnitFlag. A target found by
    /// TriggerArtyMine is always accepted and uses up one unit of the budget.
    /// </summary>
    bool ShouldFireMine()
    {
        double probability = 0.5;
        Counter counter = Counters(_from)[_firing];
        UnitItem unit = counter.Unit;
        SideValue side = unit.Side();
        if (MineLimit(side) == 0)
            return false;
        if (_mines_fire <= 0)
            return false;
        if (!unit.HasFlag(MovementUnitFlag))
            return false;
        int max_turns = Now.MaximumTurn() - Now.CurrentTurn();
        if (_is_mine)
        {
            --_mines_fire;
            return true;
        }
        // With a mine limit of 6, half is 3: this refuses with 5 turns left, but with 2 turns left
        // a 50% draw decides.
        if (probability * MineLimit(side) < max_turns)
            return false;
        return Misc.random() < probability;
    }

    /// <summary>
    /// Measures nearby danger from spotting and artillery.
    /// </summary>
    /// <returns>artillery danger is asserted?</returns>
    protected bool ArtDanger(HexCoor from)
    {
        if (Danger(from) > 3)
            return false;
        // Only hexes with Danger of 3 or less and no viable non-support counter can be in
        // artillery danger.
        if (ViableNonSupportUnit(from))
            return false;

        SideValue ai = Now.CurrentSide();
        SideValue other = Misc.OtherSide(ai);

        int min_x;
        int max_x;
        int min_y;
        int max_y;
        MakeBox(from, 3, out min_x, out max_x, out min_y, out max_y);
        List<HexCoor> ai_hexes = new List<HexCoor>();
        List<HexCoor> enemy_hexes = new List<HexCoor>();
        HexCoor to = new HexCoor(-1, -1);
        for (int x = min_x; x <= max_x; x++)
        {
            for (int y = min_y; y <= max_y; y++)
            {
                to.Set(x, y);
                if (HexCoor.Range(from, to) > 3)
                    continue;

                if (!ViableNonSupportUnit(to))
                    continue;

                // Only hexes within 3 that hold a viable non-support counter are sorted, by top
                // side, into own and enemy lists.
                if (TopSide(to) == ai)
                    ai_hexes.Add(to);
                else if (TopSide(to) == other)
                    enemy_hexes.Add(to);
            }
        }
        int enemies = enemy_hexes.Count;
        int allies = ai_hexes.Count;
        // Danger exists when some enemy hex has no own hex at least as close to it as the firing
        // hex is. For example, an enemy 2 away with its nearest ally 3 away counts as danger.
        for (int i = 0; i < enemies; i++)
        {
            bool danger = true;
            HexCoor enemy = enemy_hexes[i];
            int ene_range = HexCoor.Range(from, enemy);
            for (int j = 0; j < allies; j++)
            {
                HexCoor ally = ai_hexes[j];
                int ally_range = HexCoor.Range(enemy, ally);

                if (ally_range <= ene_range)
                {
                    danger = false;
                    break;
                }
            }
            if (danger)
                return true;
        }
        return false;
    }
}
