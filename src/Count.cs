using System;
using System.Text;
using Clash;

public class Count : Units
    {
    private const string MsgUnknown = "Unknown";

    public const int XNumAltFire = 5;        // alternate fire limit

    private const int XOptHalving = 1;                  // option: slower moves, halved costs
    private const int XOptRestful = 128;                // option: faster fatigue recovery

    private const uint XMovBit = 1u;                    // unit has movement allowance ('+')
    private const uint XMineClearBits = 2050u;          // unit can clear mines

    private const uint XTravelModes = 524544u;          // travel or rail mode
    private const uint XAdvancedModes = 2097154u;       // has advanced or retreated
    private const uint XPreparedModes = 42008576u;      // prepared
    private const uint XOnFootMode = 2147483648u;       // on foot
    private const uint XFacingMode = 134217728u;        // zoc only to the front
    private const uint XBoatingMode = 268435456u;       // boating
    private const uint XOffboardModes = 73728u;         // not available for eng ops
    private const uint XNeedSupplyModes = 32896u;       // needs supply
    private const uint XNoSetupModes = 2097314u;        // cannot set up
    private const uint XNoBridgeModes = 2621442u;       // cannot be forced over a bridge
    private const uint XPatrolXFlag = 1u;               // patrolling
    private const uint XReinforceGroupFlag = 4u;        // reinforce group flag

    private const uint XEntrenchedHexFlag = 2u;
    private const uint XPillboxHexFlag = 4u;
    private const uint XBunkerHexFlag = 8u;
    private const uint XObstacleHexFlag = 128u;
    private const uint XDamagedWorksHexes = 524800u;
    private const uint XConcealHexes = 2097164u;
    private const uint XChemicalHexes = 16908288u;

    protected override bool ReadModuleData()
        {
        bool success = base.ReadModuleData();
        
        // An empty data file name skips the read and keeps the base result. A failed open or read
        // turns the result false, but the base result is never raised to true.
        if (PdtFile.Length != 0)          // should have one!
            {
            string pdt_path = "Pdt/" + PdtFile;
            var file = _file_open(pdt_path);
            if (file == null)
                {
                success = false;
                }
            else if (!_pdata.Read(file))
                {
                success = false;
                }
            Console.WriteLine("Pdt.Read");
            }

        return success;
        }

    //
    // Preferences
    //

    private bool _block_visible = true;
    public bool BlockVisible
        {
        get { return _block_visible; }
        set { _block_visible = value; }
        }

    //
    // Tooling
    //

    private StringBuilder _builder = new StringBuilder();
    private HexCoor _thex = new HexCoor(-1, -1);
    private HexCoor _thex0 = new HexCoor(-1, -1);
    private HexCoor _thex1 = new HexCoor(-1, -1);
    protected Pdata _pdata = new Pdata();

    //
    // Construction/destruction
    //

    public Count(Clash.FileOpener file_open)
        : base(file_open)
        {
        }

    //
    // Speed/hexes by day, by counter.
    //
    public int Allowance(Counter counter)
        {
        UnitItem unit = counter.Unit;
        var side = unit.Side();

        // A demolition counter ignores speed and quality. It always gets twice the rail allowance,
        // and the frozen factor is not applied to it.
        if (counter.HasFlag(XDemolitionHex))    // demolition counter,
            return 2 * _pdata.RailAllow();       // only if mounted on train
        
        int allowance = 2 * Speed(counter);        // hexsides per day

        // Every later step uses integer division, so each percentage truncates in turn. The order
        // of the quality, advance, alpine and frozen steps therefore changes the result by a point
        // or two.
        allowance = allowance * ((HasOption(XOptHalving)) ? 2 : 3);

        switch (unit.Quality)                   // by quality
            {
            case MeValue.XVeteranQual:
                allowance = (unit.IsVehicle() ? 120 * allowance / 100 : 110 * allowance / 100);
                break;

            case MeValue.XRegularQual:
                allowance = 110 * allowance / 100;
                break;

            case MeValue.XRabbleQual:
                allowance = 90 * allowance / 100;
                break;

            case MeValue.XConscriptQual:
                allowance = (unit.IsVehicle() ? 80 * allowance / 100 : 90 * allowance / 100);
                break;

            case MeValue.XMilitiaQual:
                allowance = (unit.IsVehicle() ? 70 * allowance / 100 : 80 * allowance / 100);
                break;
            }

        if (counter.HasFlag(XAdvancedModes))  // has advanced
            allowance /= 2;                            // or retreated

        if (counter.HasFlag(XImpassibleHex) && !IsOnFoot(counter))  // alpine unit that can't carry out terrain
            allowance /= 2;

        // Any frozen penalty
        allowance = (int)((double)allowance * FrozenFactor(side, IsVehicle(counter)));

        return allowance;
        }

    //
    // Allowances/costs by firing, by counter.
    //
    public int FiringAllowance(Counter counter)          // how much spend to qualify for firing
        {
        UnitItem unit = counter.Unit;

        // Siege guns qualify with a single point, and FiringCost charges them all of it.
        if (unit.Type == TypeValue.XSiegeGunType)    // siege gun fires w one movement pt
            return 1;

        int allowance = Allowance(counter);
        // Immobile units still need a nonzero budget so that FiringCost and HasFiringCost work.
        // Units with '+' get 2 and others get 3.
        if (allowance == 0)                    // is immobile
            allowance = (unit.HasFlag(XMovBit) ? 2 : 3);        // mobile type guns get 2 free points

        return allowance;
        }

    /// <summary>
    /// Under the halving option firing is always affordable. Otherwise the spent movement plus one
    /// firing cost must fit inside the firing allowance.
    /// </summary>
    public bool HasFiringCost(Counter counter)          // is there enough to fire
        {
        return (HasOption(XOptHalving) || counter.Movement + FiringCost(counter) <= FiringAllowance(counter));
        }

    //
    // Speed, footsloggers.
    //
    public int Speed(Counter counter)
        {
        UnitItem unit = counter.Unit;
        int speed = unit.Speed;
        if (IsOnFoot(counter))                 // dismounted units get infantry speed
            speed = _pdata.FootSpeed();

        return speed;
        }

    //
    // Footsloggers
    //
    public bool IsOnFoot(Counter counter)
        {
        UnitItem unit = counter.Unit;
        if (IsDismounted(counter))
            return true;

        switch (unit.Type)
            {
            case TypeValue.XMortarType:
            case TypeValue.XMachineGunType:
                // heavy weapons that are not vehicle sl and not rail towed are always considered on foot
                return (unit.StrengthOf() != StrengthValue.XVehicleStrength && !counter.HasFlag(XTravelModes));

            default:
                return false;
            }
        }

    public bool IsDismounted(Counter counter)
        {
        UnitItem unit = counter.Unit;
        return (unit.StrengthOf() == StrengthValue.XMenStrength && unit.Class != ClassValue.XHelicopterClass && 
               !counter.HasFlag(XTravelModes) || counter.HasFlag(XOnFootMode));
        }

    //
    // Firing properties
    //
    public bool FiringUnit(Counter counter)
        {
        UnitItem unit = counter.Unit;
        return (unit.HardAttack != 0 || unit.SoftAttack != 0 || unit.AAAttack != 0);
        }

    //
    // Frozen factor
    //
    public double FrozenFactor(SideValue side)
        {
        if (side == SideValue.XNoSide)
            side = Now.CurrentSide();

        int frozen_penalty = _pdata.FrozenPenalty(side);

        if (Condition != ConditionValue.XFrozenCond || frozen_penalty == 0)
            return 1.0;

        frozen_penalty /= 2;

        return (100 - frozen_penalty) / 100.0;
        }

    /// <summary>
    /// On clear ground the full penalty applies and elsewhere only half. Penalty 30 gives 0.70 on
    /// clear ground and 0.85 elsewhere.
    /// </summary>
    public double FrozenFactor(SideValue side, HexCoor hex)
        {
        if (side == SideValue.XNoSide)
            side = Now.CurrentSide();

        int frozen_penalty = _pdata.FrozenPenalty(side);

        if (Condition != ConditionValue.XFrozenCond || frozen_penalty == 0)
            return 1.0;

        if (Ground(hex) != Terrain.XClearHex)
            frozen_penalty /= 2;

        return (100 - frozen_penalty) / 100.0;
        }

    /// <summary>
    /// Penalty 30 gives a vehicle 0.40. A penalty of 50 or more clamps to 100 and returns 0.0, not
    /// a negative factor.
    /// </summary>
    public double FrozenFactor(SideValue side, bool is_vehicle)
        {
        if (side == SideValue.XNoSide)
            side = Now.CurrentSide();

        int frozen_penalty = _pdata.FrozenPenalty(side);

        if (Condition != ConditionValue.XFrozenCond || frozen_penalty == 0
            || is_vehicle == false)
            return 1.0;

        frozen_penalty *= 2;

        if (frozen_penalty > 100)
            frozen_penalty = 100;

        return (100 - frozen_penalty) / 100.0;
        }

    //
    // Are vehicles.
    //
    public bool IsVehicle(Counter counter)
        {
        UnitItem unit = counter.Unit;
        return unit.IsVehicle() && !IsDismounted(counter);
        }

    //
    // Components of firing costs.
    //
    public int FiringCost(Counter counter)          // cost to fire once
        {
        UnitItem unit = counter.Unit;
        if (unit.Type == TypeValue.XSiegeGunType)    // cannot move,
            return FiringAllowance(counter);            // so pay all to qualify

        int cost = FiringAllowance(counter) / 3;
        // With an allowance of 8, a third truncates to 2. A counter that has spent 3 or less is
        // charged 3 instead.
        if (FiringAllowance(counter) == 8 && counter.Movement <= 3)
            cost = 3;

        if (HasOption(XOptHalving) || unit.HasFlag(XMovBit))     // has '+' or option
            cost = FiringAllowance(counter) / 2;        // special formula

        // && binds tighter than ||, so any naval unit pays everything. A big gun pays everything
        // only under the IF resolution option.
        if (unit.Class == ClassValue.XNavalClass || HasOption(XOptIFResolution) && BigGun(counter))     // must expend all, big guns or specific naval units
            cost = FiringAllowance(counter);

        if (cost == 0)
            cost = 1;

        return cost;
        }

    //
    // Qualification.
    //
    public bool BigGun(Counter counter)
        {
        UnitItem unit = counter.Unit;

        if (unit.Type == TypeValue.XSiegeGunType)
            return true;

        return (unit.HasFlag(XMovBit)                     // big gun if it has movement allowance
                && (unit.Type != TypeValue.XMortarType) && (unit.Type != TypeValue.XHeavyWeaponType) && (unit.Type != TypeValue.XMachineGunType)     // not a weapon
                && !unit.IsAirUnit());                              // nor air
        }

    //
    // Morale (fatigue) levels.
    //
    public FatigueValue FatigueLevel(Counter counter)
        {
        int fatigue = counter.Fatigue;
        if (fatigue < 100)
            return FatigueValue.XLowFatigue;
        else if (fatigue < 200)
            return FatigueValue.XMedFatigue;
        else
            return FatigueValue.XHighFatigue;
        }

     /// <summary>
     /// Ad hoc groups get " +++". When the group holds all but one of its parent org's subunits it
     /// takes the org's name.
     /// </summary>
     public string CounterName(Counter counter)    // name of counter
        {
        UnitItem unit = counter.Unit;
        string name = unit.Name;
        CompoundItem up = (CompoundItem)unit.Up;
        if (counter.HasFlag(XNonPersistHex))
            {
            if ((up != null)
                && (up.OrgList.Count == counter.SubUnits.Count + 1))        // just got unsubordinated, and is last sub, show org name
                name = up.Name;

            name += " +++";             // indicate ad hoc group
            }

        return name;
        }

    // 
    // ZOC
    //
    public bool InZOC(HexCoor hex, SideValue side)   // unit is in enemy zoc
        {
        SideValue other_side = Misc.OtherSide(side);

        // The loop walks all hexsides from UpDir until Direction.Next yields NoDir. Off-map
        // neighbours are skipped by IsHex.
        for (DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; dir = Direction.Next(dir))
            {
            if (IsHex(dir, hex, ref _thex)              // exists and
                && TopSide(_thex) == other_side         // it's the other side
                && ExertsZOC(_thex, Direction.Other(dir)))       // and exerts zoc
                return true;                            // show in zoc
            }

        return false;
        }

    public bool InSpottedZOC(HexCoor hex, SideValue side)   // unit is in spotted enemy zoc
        {
        SideValue other_side = Misc.OtherSide(side);

        for (DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; dir = Direction.Next(dir))
            {
            if (IsHex(dir, hex, ref _thex)              // exists and
                && TopSide(_thex) == other_side         // it's the other side
                && IsSpotted(_thex) == SpottedValue.SpottedYes          // and spotted
                && ExertsZOC(_thex, Direction.Other(dir)))       // and exerts zoc
                return true;                            // show in zoc
            }

        return false;
        }

    /// <summary>
    /// True if any counter in the hex exerts ZOC across that hexside. An empty hex never does.
    /// </summary>
    public bool ExertsZOC(HexCoor hex, DirectionValue dir)
        {
        foreach (var counter in Counters(hex))
            {
            if (ExertsZOC(counter, dir))
                return true;
            }

        return false;
        }

    public bool ExertsZOC(Counter counter, DirectionValue dir)
        {
        UnitItem unit = counter.Unit;
        if (unit.IsHQ())
            return false;

        // In the modern era a platoon counter with no subunits exerts no ZOC.
        if (Misc.IsModern() && unit.Category == CategoryValue.XPlatoonValue && counter.SubUnits.Count == 0)
            return false;

        if (unit.Type == TypeValue.XSupplyType || unit.Type == TypeValue.XPartisanType)
            return false;

        if (unit.IsTowedAT() || unit.IsHeavyAA())
            return false;

        if (Misc.IsOlder() && unit.Type == TypeValue.XArtilleryType
            && !unit.HasFlag(XMovBit))
            return false;

        if (counter.HasFlag(XFortHex))
            return false;

        // A helicopter exerts ZOC only when landed and rated as infantry strength.
        if (unit.Class == ClassValue.XHelicopterClass)
            {
            if (IsFlying(counter) || unit.StrengthOf() != StrengthValue.XMenStrength)
                return false;
            }

        // Facing counters project ZOC only through their front hexside and the two next to it, so
        // three of the six sides.
        if (counter.HasFlag(XFacingMode))
            {
            DirectionValue counter_dir = counter.Facing;

            if (counter_dir == dir || Direction.Clockwise(counter_dir) == dir || Direction.Counterclock(counter_dir) == dir)
                return true;
            else
                return false;
            }

        return true;
        }

    public bool IsFlying(Counter counter)
        {
        UnitItem unit = counter.Unit;
        return (unit.Class == ClassValue.XHelicopterClass && counter.HasFlag(XRubbleHex));
        }

    //
    // Where the pontoons are.
    //
    public bool HasPontoonBridge(HexCoor from)           // there is a pontoon bridge from this hex
        {
        for (DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; dir = Direction.Next(dir))
            {
            if (IsHex(dir, from, ref _thex0) && HasPontoonBridge(_thex0, from))
                return true;
            }

        return false;
        }

    public bool HasPontoonBridge(HexCoor from, DirectionValue dir)          // from this hex in this direction 
        {
        return (IsHex(dir, from, ref _thex0) && HasPontoonBridge(_thex0, from));
        }

    /// <summary>
    /// Needs land at from and water at to. A bridging counter facing along the crossing on either
    /// bank, or one facing back in the water hex, counts. If the far side of the water is also
    /// water, "to" is treated as an island and there is no crossing.
    /// </summary>
    public bool HasPontoonBridge(HexCoor from, HexCoor to)           // there is a pontoon bridge (or usable bridge counter)
        {
        DirectionValue dir = Direction.FromTo(from, to);
        DirectionValue other_dir = Direction.Other(dir);

        if (Ground(from) == Terrain.XWaterHex || Ground(to) != Terrain.XWaterHex) // from must be land, to must be water
            return false;

        if (HasBridgeEng(from, dir) || HasBridgeEng(to, dir) || HasBridgeEng(to, other_dir))      // usable bridge
            return true;

        if (!IsHex(dir, to, ref _thex1))          // nothing on far side
            return false;

        if (Ground(_thex1) == Terrain.XWaterHex)    // "to" is on an island
            return false;

        return HasBridgeEng(to, other_dir);         // bridge on near side
        }

    public bool HasEngBridge(HexCoor from)           //  there is a bridge (or usable bridge counter) at all of this hex
        {
        for (DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; dir = Direction.Next(dir))
            {
            if (IsHex(dir, from, ref _thex0) && HasEngBridge(from, _thex0))
                return true;
            }

        return false;
        }

    /// <summary>
    /// A bridge exists if either end has a bridging counter facing the other. The side filter
    /// applies to the hex holding the counter.
    /// </summary>
    public bool HasEngBridge(HexCoor from, HexCoor to, SideValue side = SideValue.XNoSide)     // there is a bridge (or usable bridge counter)
        {
        DirectionValue dir = Direction.FromTo(from, to);
        DirectionValue other_dir = Direction.Other(dir);

        return (HasEngBridge(from, dir, side) || HasEngBridge(to, other_dir, side));
        }

    /// <summary>
    /// Both the hex and its neighbour in that direction must be land. A bridging counter pointed at
    /// or from water does not make an engineer bridge.
    /// </summary>
    public bool HasEngBridge(HexCoor hex, DirectionValue dir, SideValue side = SideValue.XNoSide)      // there is a bridge on this side 
        {
        return (HasBridgeEng(hex, dir, side) && Ground(hex) != Terrain.XWaterHex && IsHex(dir, hex, ref _thex1) && Ground(_thex1) != Terrain.XWaterHex);
        }

    /// <summary>
    /// With a side given, only a hex whose top side matches counts. XNoSide accepts either side.
    /// </summary>
    public bool HasBridgeEng(HexCoor hex, DirectionValue dir, SideValue side = SideValue.XNoSide)   // there is a bridging eng on this side, and correct side specified
        {
        if (side != SideValue.XNoSide && TopSide(hex) != side)
            return false;

        foreach (var counter in Counters(hex))
            {
            if (counter.HasFlag(XPersistentHex) && counter.Facing == dir)
                return true;
            }

        return false;
        }

    //
    // Improved pos, bunker, pillbox.
    //
    public int ImprovedMod(HexCoor hex)          // defensive mod, residents
        {
        int multiplier = _pdata.ImprovedMod();

        if (HasHexFlag(hex, XVacatedHex))                 // be not here
            return multiplier/2;

        return multiplier;
        }

    public int TrenchMod(HexCoor hex)          // defensive mod, residents
        {
        int multiplier = _pdata.TrenchMod();

        if (HasHexFlag(hex, XVacatedHex))                 // be not here
            return multiplier/2;

        return multiplier;
        }

    public int BunkerMod(HexCoor hex)          // defensive mod, residents
        {
        int multiplier = _pdata.BunkerMod();

        if (HasHexFlag(hex, XVacatedHex))                 // be not here
            return multiplier/2;

        return multiplier;
        }

    public int PillboxMod(HexCoor hex)          // defensive mod, residents
        {
        int multiplier = _pdata.PillboxMod();

        if (HasHexFlag(hex, XVacatedHex))                // be not here
            return multiplier/2;

        return multiplier;
        }

    /// <summary>
    /// Forts are worth 1.5 times a pillbox. For example, 5 gives 3 * 5 / 2 = 7 after truncation,
    /// halved to 3 when the hex is vacated.
    /// </summary>
    public int FortMod(HexCoor hex)          // defensive mod, residents
        {
        int multiplier = 3 * _pdata.PillboxMod() / 2;

        if (HasHexFlag(hex, XVacatedHex))                // be not here
            return multiplier/2;

        return multiplier;
        }

    /// <summary>
    /// The two halvings stack, so a vacated demolition hex keeps a quarter.
    /// </summary>
    public int BunkerDF(HexCoor hex)            // additional defense factor here
        {
        int df = _pdata.BunkerDF();
        if (HasHexFlag(hex, XVacatedHex))
            df /= 2;
        if (HasHexFlag(hex, XDemolitionHex))
            df /= 2;

        return df;
        }

    public int PillboxDF(HexCoor hex)            // additional defense factor here
        {
        int df = _pdata.PillboxDF();
        if (HasHexFlag(hex, XDamagedWorksHexes))
            df /= 2;

        return df;
        }

    public int FortDF(HexCoor hex)            // additional defense factor here
        {
        int df = 3 * _pdata.PillboxDF() / 2;
        if (HasHexFlag(hex, XDamagedWorksHexes))
            df /= 2;

        return df;
        }

    /// <summary>
    /// An empty hex returns true.
    /// </summary>
    public bool AllBroken(HexCoor hex)    // all unsilenced forts in hex are broken
        {
        foreach (var counter in Counters(hex))
            {
            if (!counter.HasFlag(XFortHex))
                return false;
            }

        return true;
        }

    /// <summary>
    /// position holds indices into the hex's counter list. Only the first count entries are read,
    /// so the array must hold at least count valid indices.
    /// </summary>
    public bool AllBroken(HexCoor hex, int[] position, int count)    // all unsilenced forts in hex are broken
        {
        for (int i = 0; i < count; ++i)
            {
            var counter = Counters(hex)[position[i]];
            if (!counter.HasFlag(XFortHex))
                return false;
            }

        return true;
        }

    //
    // Defensive strength.
    //
    public int Defense(Counter counter)
        {
        UnitItem unit = counter.Unit;
        if (!IsDismounted(counter))
            return unit.Defense;

        return _pdata.InfantryDF();
        }

    public int Defense(Counter counter, HexCoor hex)
        {
        UnitItem unit = counter.Unit;
        var side = unit.Side();

        int df = Defense(counter);
        // Fortification bonuses apply only to counters that can conceal, meaning non-vehicles or
        // must-travel units out of travel mode.
        if (CanConceal(counter))
            {
            if (HasHexFlag(hex, XBunkerHexFlag))          // df bonus
                df += BunkerDF(hex);

            if (HasHexFlag(hex, XPillboxHexFlag))         // df bonus
                df += PillboxDF(hex);

            if (HasHexFlag(hex, XFortHex))         // df bonus
                df += FortDF(hex);
            }
        // Any frozen penalty
        double factor = FrozenFactor(side, hex);
        df = (int)(df * factor);

        // Every counter keeps a defence of at least 1 after the frozen scaling truncates.
        if (df == 0)    // any unit should have some def. factor
            df = 1;     // else its a device, etc.

        return df;
        }

    // 
    // Hard targets
    //
    public bool IsHardTarget(Counter counter)     // unit is 'hard target'
        {
        UnitItem unit = counter.Unit;
        if (IsDismounted(counter))
            return false;

        return unit.IsHardTarget();
        }

    public bool CanConceal(Counter counter)
        {
        UnitItem unit = counter.Unit;
        return ((!IsVehicle(counter) || unit.MustTravel()) && !counter.HasFlag(XTravelModes));
        }

    /// <summary>
    /// Counters that can conceal are hard targets only in concealing terrain, bunkers or pillboxes.
    /// Others fall back to the unit's own rating.
    /// </summary>
    public bool IsHardTarget(Counter counter, HexCoor hex)     // unit is 'hard target', but conceal modes matter
        {
        if (CanConceal(counter))             // armor in concealed terrain
            return HasHexFlag(hex, XConcealHexes);            // concealing terrain, bunker or pillbox

        return IsHardTarget(counter);
        }

    //
    // Heli stuff.
    //
    public bool CanHeloFire(Counter firing)        // firing/moving opponent is hard target, needing on board or on foot to chopper fire
        {
        UnitItem unit = firing.Unit;
        if (IsDismounted(firing))
            return true;

        if (unit.MustTravel())
            return true;

        return false;
        }

    //
    // Day timems
    //
    public bool IsDaytime()
        {
        return (_pdata.Dawn() <= Now.Hour && (Now.Hour < _pdata.Dusk() || IsDusk()));
        }

    public bool IsDawn()
        {
        return (Now.Hour == _pdata.Dawn() && _pdata.HasDawnDusk());
        }

    public bool IsDusk()
        {
        return (Now.Hour == _pdata.Dusk() && _pdata.HasDawnDusk());
        }

    public bool HasRoad(HexCoor from)       // is a road in our out
        {
        for (DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; dir = Direction.Next(dir))
            {
            if (IsHex(dir, from, ref _thex))
                {
                if (HasRoad(from, _thex))
                    return true;
                }
            }

        return false;
        }

    // obstacles and chemicals
    public bool HasObstacle(HexCoor hex)
        {
        SideValue side = Now.CurrentSide();
        return (HasHexFlag(hex, XObstacleHexFlag) && (_block_visible || IsSpotted(hex, side) == SpottedValue.SpottedYes));
        }

    /// <summary>
    /// Congestion affects only the configured side. XNoSide means it affects both.
    /// </summary>
    public bool HasCongestion(HexCoor hex)
        {
        return (HasHexFlag(hex, XCongestionHex) && (Now.CurrentSide() == _pdata.CongestionSide() || _pdata.CongestionSide() == SideValue.XNoSide));
        }

    public bool HasChemical(HexCoor hex)
        {
        SideValue side = Now.CurrentSide();
        return (HasHexFlag(hex, XChemicalHexes) && (_block_visible || IsSpotted(hex, side) == SpottedValue.SpottedYes));
        }

    /// <summary>
    /// Obstacles block the road unless penetrated, and rubble in the destination blocks it unless
    /// cleared. A tank ditch across the hexside also blocks it. Only then are the road, trail and
    /// rail sides checked.
    /// </summary>
    public bool HasRoad(HexCoor from, HexCoor to)       // is a road between from and to
        {
        if (HasObstacle(from) && !HasHexFlag(from, XPenetratedHex))
            return false;

        if (HasObstacle(to) && !HasHexFlag(to, XPenetratedHex))
            return false;

        if (HasHexFlag(to, XRubbleHex) && !HasHexFlag(to, XClearedHex))
            return false;

        DirectionValue dir = Direction.FromTo(from, to);
        if (TankDitch(from).Has(dir))      // no road if tank ditch
            return false;

        return HasRoadSide(from, to);
        }

    public bool HasRoadSide(HexCoor from, HexCoor to)       // is a road between from and to
        {
        DirectionValue dir = Direction.FromTo(from, to);
        return (Sides(from, HexSide.XTrailSide).Has(dir) || Sides(from, HexSide.XSecRoadSide).Has(dir) || Sides(from, HexSide.XPrimRoadSide).Has(dir) || Sides(from, HexSide.XRailSide).Has(dir));
        }

    public bool HasRealBridge(HexCoor from)      // is a bridge out of here
        {
        for (DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; dir = Direction.Next(dir))
            {
            if (IsHex(dir, from, ref _thex))
                {
                if (HasRealBridge(from, _thex))
                    return true;
                }
            }

        return false;
        }

    /// <summary>
    /// A damaged bridge in that direction blocks every bridge type on that hexside.
    /// </summary>
    public bool HasRealBridge(HexCoor from, HexCoor to)      // is a bridge between
        {
        DirectionValue dir = Direction.FromTo(from, to);
        DirectionSet damaged_bridges = BridgeDamage(from);
        if (damaged_bridges.Has(dir))      // is destroyed
            return false;

        // Bridge types
        return (Sides(from, HexSide.XLtBridgeSide).Has(dir) || Sides(from, HexSide.XMedBridgeSide).Has(dir) || Sides(from, HexSide.XHvyBridgeSide).Has(dir));
        }

    /// <summary>
    /// Fords and engineer bridges count as bridges here, unlike HasRealBridge.
    /// </summary>
    public bool HasBridge(HexCoor from, HexCoor to)      // is a bridge or ford between
        {
        DirectionValue dir = Direction.FromTo(from, to);
        return (HasRealBridge(from, to)
            || Sides(from, HexSide.XFordSide).Has(dir)
                 || HasEngBridge(from, to));
        }

    public bool HasUnbridgedRiverDitch(HexCoor from)     // is an unbridged river or ditch
        {
        for (DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; dir = Direction.Next(dir))
            {
            if (IsHex(dir, from, ref _thex))
                {
                if (HasUnbridgedRiverDitch(from, _thex))
                    return true;
                }
            }

        return false;
        }

    /// <summary>
    /// A river or tank-ditch hexside counts as bridged only by an engineer bridge or an undamaged
    /// heavy bridge. Light and medium bridges and fords leave it unbridged here.
    /// </summary>
    public bool HasUnbridgedRiverDitch(HexCoor from, HexCoor to)      // is an unbridged river or ditch
        {
        DirectionValue dir = Direction.FromTo(from, to);

        DirectionSet damaged_bridges = BridgeDamage(from);
        if (HasRiver(from, to) || TankDitch(from).Has(dir))
            {
            if (!HasEngBridge(from, to))
                {
                if (!Sides(from, HexSide.XHvyBridgeSide).Has(dir) || damaged_bridges.Has(dir))
                    return true;
                }

            }

        return false;
        }

    public bool HasRiver(HexCoor from, HexCoor to)       // is a river or canal between
        {
        DirectionValue dir = Direction.FromTo(from, to);
        return (Sides(from, HexSide.XCanalSide).Has(dir) || Sides(from, HexSide.XRiverSide).Has(dir));
        }

    //
    // Ferry & bridge engs.
    //
    public bool HasFerryEng(HexCoor hex, SideValue side)      // friendly ferrying eng in this hex
        {
        if (TopSide(hex) != side)
            return false;

        foreach (var counter in Counters(hex))
            {
            UnitItem unit = counter.Unit;

            if (unit.Type == TypeValue.XEngineerType        // is an engineer
                && !unit.IsBridgelaying()                       // but not a bridge eng
                && !counter.HasFlag(XAdvancedModes)                      // and not advanced or retreated
                && !counter.HasFlag(XTravelModes)      // and not mounted
                && !counter.HasFlag(XPreparedModes)       // and not prepared
                && counter.Movement == 0)                       // and has not moved
                return true;
            }

        return false;
        }

    /// <summary>
    /// Checks the hex itself first, then every on-map neighbour. The side must be on top in
    /// whichever hex holds the engineer.
    /// </summary>
    public bool HasAdjBoatEng(HexCoor hex, SideValue side)
        {
        if (HasBoatEng(hex, side))
            return true;

        for (DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; dir = Direction.Next(dir))
            {
            if (IsHex(dir, hex, ref _thex) && HasBoatEng(_thex, side))
                return true;
            }

        return false;
        }

    public bool HasBoatEng(HexCoor hex, SideValue side)      // friendly boating eng in this hex
        {
        if (TopSide(hex) != side)
            return false;

        foreach (var counter in Counters(hex))
            {
            UnitItem unit = counter.Unit;

            if (unit.Type == TypeValue.XEngineerType        // is an engineer
                && counter.HasFlag(XBoatingMode)                      // and has boating cap
                && !counter.HasFlag(XAdvancedModes)                      // and not advanced or retreated
                && !counter.HasFlag(XTravelModes)      // and not mounted
                && !counter.HasFlag(XPreparedModes)       // and not prepared
                && counter.Movement == 0)                       // and has not moved
                return true;
            }

        return false;
        }

    public bool AdjacentRiverStream(HexCoor hex)
        {
        for (DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; dir = Direction.Next(dir))
            {
            if (IsHex(dir, hex, ref _thex0))
                {
                if (HasRiver(hex, _thex0) || Sides(hex, HexSide.XStreamSide).Has(dir) || Sides(hex, HexSide.XGullySide).Has(dir))
                    {
                    if (!HasEngBridge(hex, _thex0))
                        return true;
                    }
                }
            }

        return false;
        }

    //
    // Stacking.
    //
    public int StackValue(Counter counter)
        {
        UnitItem unit = counter.Unit;
        int strength = counter.Strength;
        if (unit.StrengthOf() != StrengthValue.XMenStrength)
            strength *= 10;

        return strength;
        }

    /// <summary>
    /// The selection helpers index the hex's counter list through position, so the positions must
    /// be refreshed whenever the list changes.
    /// </summary>
    public int TotalSelected(HexCoor hex, int[] position, int number)
        {
        int total = 0;

        for (int i = 0; i < number; ++i)
            {
            var counter = Counters(hex)[position[i]];
            total += StackValue(counter);
            }

        return total;
        }

    public int TotalNonSelected(HexCoor hex, int[] position, int number)
        {
        int total = 0;
        for (int i = 0; i < number; ++i)
            {
            var counter = Counters(hex)[position[i]];
            if (!counter.HasFlag(XDemolitionHex))
                total += StackValue(counter);
            }

        return total;
        }

    public int TotalRailSelected(HexCoor hex, int[] position, int number)
        {
        int total = 0;

        for (int i = 0; i < number; ++i)
            {
            var counter = Counters(hex)[position[i]];

            if (counter.HasFlag(XDemolitionHex))
                total += StackValue(counter);
            }

        return total;
        }

    /// <summary>
    /// Bridging counters count only when bridge_eng is true, which is the default.
    /// </summary>
    public int TotalStack(HexCoor hex, bool bridge_eng = true)
        {
        int total = 0;                  // bridge engs dont count towards total, real counters do
        foreach (var counter in Counters(hex))
            {
            if (!counter.HasFlag(XPersistentHex) || bridge_eng)
                total += StackValue(counter);
            }

        return total;
        }

    public int TotalNonStack(HexCoor hex)       // total stack, except for demolition counters that don't count
        {
        int total = 0;
        foreach (var counter in Counters(hex))
            {
            if (!counter.HasFlag(XDemolitionHex))         // we dont count demolition counters here
                total += StackValue(counter); 
            }

        return total;
        }

    public int TotalTowed(HexCoor hex)
        {
        int total = 0;
        foreach (var counter in Counters(hex))
            {
            UnitItem unit = counter.Unit;
            if (!counter.HasFlag(XTravelModes)     // not in travel or rail mode
                 && unit.MustTravel())      // has travel mode
                total += StackValue(counter);
            }

        return total;
        }

    /// <summary>
    /// This returns a signed net. Counters with the flag add their stack value and the others
    /// subtract it, so the result can be negative.
    /// </summary>
    public int TotalTowedTravelSelected(HexCoor hex, int[] position, int number)
        {
        int total = 0;

        for (int i = 0; i < number; ++i)       // must travel mode
            {
            var counter = Counters(hex)[position[i]];
            UnitItem unit = counter.Unit;

            if (unit.MustTravel())
                {
                if (counter.HasFlag(XRubbleHex))
                    total += StackValue(counter);
                else
                    total -= StackValue(counter);
                }
            }

        return total;
        }

    public int TotalTowedRailSelected(HexCoor hex, int[] position, int number)
        {
        int total = 0;
        for (int i = 0; i < number; ++i)          // must travel mode
            {
            var counter = Counters(hex)[position[i]];
            UnitItem unit = counter.Unit;

            if (unit.MustTravel())
                {
                if (counter.HasFlag(XDemolitionHex))
                    total += StackValue(counter);
                else
                    total -= StackValue(counter);
                }
            }

        return total;
        }

    public int TotalRailStack(HexCoor hex)
        {
        int total = 0;

        foreach (var counter in Counters(hex))
            {
            if (counter.HasFlag(XDemolitionHex))
                total += StackValue(counter);
            }

        return total;
        }

    //
    // Allowances/costs by moving.
    //
    public int ActionCost(Counter counter)      // set up, interdiction
        {
        int cost = Allowance(counter) / 3;
        if (HasOption(XOptHalving))
            cost = Allowance(counter) / 2;

        if (cost == 0)
            cost = 1;

        return cost;
        }

    /// <summary>
    /// Assault takes two thirds of the allowance. Older-era cavalry with the flag set pays one
    /// third instead.
    /// </summary>
    public int AssaultCost(Counter counter)      // assault move
        {
        UnitItem unit = counter.Unit;

        if (Misc.IsOlder() && unit.IsCavalry() && counter.HasFlag(XRubbleHex)) // got to dismount
            return Allowance(counter) / 3;

        return 2 * Allowance(counter) / 3;
        }

    /// <summary>
    /// Starts at a third of the allowance, or half under the halving option. Each later rule
    /// overrides the earlier ones, so the last that matches wins. The minimum is 1.
    /// </summary>
    public int TravelModeCost(Counter counter)   // exit/enter travel mode
        {
        UnitItem unit = counter.Unit;

        int cost = Allowance(counter) / 3;
        if (HasOption(XOptHalving))
            cost = Allowance(counter) / 2;

        if (counter.HasFlag(XDemolitionHex))    // demolition counter, exit only if mounted
            cost = Allowance(counter);

        if (unit.Type == TypeValue.XHvyArtilleryType && unit.MustTravel())    // must travel mode, exit enter at end of move
            cost = Allowance(counter);

        if (unit.Type == TypeValue.XSiegeGunType)              // cannot move
            cost = Allowance(counter);

        if (Misc.IsOlder() && unit.IsCavalry() && !counter.HasFlag(XRubbleHex))     // get back on, take rest of move
            cost = 2 * Allowance(counter) / 3;

        if (Misc.IsOlder() && DeployGun(counter) && counter.HasFlag(XRubbleHex))      // can deploy during entrain
            cost = Allowance(counter);

        if (cost == 0)
            cost = 1;

        return cost;
        }

    public bool DeployGun(Counter counter)
        {
        UnitItem unit = counter.Unit;
        if (unit.HasFlag(XMovBit))   // has + sign
            return false;                   // no

        switch (unit.Type)
            {
            case TypeValue.XArtilleryType:
            case TypeValue.XHeavyWeaponType:
            case TypeValue.XMortarType:
            case TypeValue.XMachineGunType:
                return true;                // guns, yes

            default:
                return false;
            }
        }

    /// <summary>
    /// The counter can still afford to change mode if the cost fits in what is left of its
    /// allowance.
    /// </summary>
    public bool HasTravelModeCost(Counter counter)
        {
        return (counter.Movement + TravelModeCost(counter) <= Allowance(counter));
        }

    //
    // Clearing.
    //
    public bool HasMineClearing(HexCoor hex)     // there's mine clearing on an engineer or sweeper, or there's a non mine or rubble subunit from a combat eng platoon
        {
        bool eng_or_sweeper = false;
        foreach (var counter in Counters(hex))
            {
            if (CanMineClear(counter))
                {
                eng_or_sweeper = true;
                break;
                }
            }

        return eng_or_sweeper;
        }

    public bool IsMineClearing(HexCoor hex)     // mine is (1) being cleared, and (2) there's a suitable clearing counter
        {
        foreach (var counter in Counters(hex))
            {
            if (CanMineClear(counter) && counter.HasFlag(XRadiationHex))
                return true;
            }

        return false;
        }

    public bool CanMineClear(Counter counter)
        {
        UnitItem unit = counter.Unit;

        if (!CanEngOps(counter))
            return false;

        return unit.HasFlag(XMineClearBits);
        }

    public bool IsRubbleClearing(HexCoor hex)   // rubble is (1) being cleared, and (2) there's an eng with enuf eng bits
        {
        foreach (var counter in Counters(hex))
            {
            if (CanRubbleClear(counter) && counter.HasFlag(XRadiationHex))
                return true;
            }

        return false;
        }

    /// <summary>
    /// Only counters that have not moved and are not in travel, advanced, retreated or offboard
    /// modes may do engineering work.
    /// </summary>
    public bool CanEngOps(Counter counter)       // can do engineering operations, except biz affecting the hex flags
        {
        if (counter.Movement != 0)                     // didn't move
            return false;

        if (counter.HasFlag(XTravelModes))      // must travel mode
            return false;

        if (counter.HasFlag(XAdvancedModes))       // advanced or retreated
            return false;

        if (counter.HasFlag(XOffboardModes))
            return false;

        return true;
        }

    public bool CanRubbleClear(Counter counter)
        {
        UnitItem unit = counter.Unit;

        if (!CanEngOps(counter))
            return false;

        // Engineers, except bridging engs
        return (unit.Type == TypeValue.XEngineerType && !unit.IsBridgelaying());
        }

    public bool HasRailMode(HexCoor hex)         // does this hex have any rail mode counters
        {
        foreach (var counter in Counters(hex))
            {
            if (counter.HasFlag(XDemolitionHex))
                return true;
            }

        return false;
        }

    //
    // Combat strength.
    //
    public int CombatStrength(Counter counter)
        {
        UnitItem unit = counter.Unit;
        if (unit.IsInfantry())                // infantry counters modify str for str loss
            return EffStrength(counter);

        int strength = counter.Strength;
        if (unit.StrengthOf() != StrengthValue.XMenStrength)
            strength *= 10;

        return strength;
        }

    /// <summary>
    /// Effective strength is piecewise linear in the percentage of full strength, with a knee at
    /// InfStr where the efficiency is InfEff. Above the knee the line runs from (InfStr, InfEff) to
    /// (100, 100). Below it the line runs from (0, 0) to the knee.
    /// </summary>
    public int EffStrength(Counter counter)
        {
        int full_strength = counter.FullStrength();
        int strength = counter.Strength;

        // The division is in double, so a counter whose FullStrength is zero gives infinity or NaN
        // here, not an exception.
        double frac = 100.0 * strength / full_strength;

        if (frac >= _pdata.InfStr())
            {
            // For example, InfStr 50 and InfEff 70 give a slope of 0.6. A counter at 80% then
            // fights at 88%, so 8 of a full 10 gives (int)8.8 = 8.
            double slope = (100 - _pdata.InfEff()) / (100.0 - _pdata.InfStr());
            double eff = slope * (frac - 100) + 100;
            return (int)(eff * full_strength / 100.0);
            }
        else
            {
            // Below the knee, with the same figures, 40% strength fights at 0.7 * 40 = 28%, so 4
            // of a full 10 gives (int)2.8 = 2.
            double faction = (double)_pdata.InfEff() / (double)_pdata.InfStr();
            double eff = faction * frac;
            return (int)(eff * full_strength / 100.0);
            }
        }

    // Subordination.
    public Item HQOrg(Counter counter, bool need_hq = false) // nearest super HQ
        {
        UnitItem unit = counter.Unit;

        CompoundItem up = (CompoundItem)unit.Up;
        if (up == null)                 // should never happen
            return null;

        // up_up can be null at the top of the tree, and that also qualifies for the shortcut.
        Item up_up = up.Up;

        if (!need_hq && !BigGun(counter) && unit.Class != ClassValue.XAircraftClass
            && up.Category > CategoryValue.XCompanyValue && (up_up == null || up_up.Category > CategoryValue.XCompanyValue))
            return up;

        while (up != null)
            {
            if (up.HasHQ())
                return up;

            up = (CompoundItem)up.Up;
            }

        return null;
        }

    //
    // Overstacking
    //
    public bool RoadStack(HexCoor hex)      // is hex is road stacked
        {
        return (Ground(hex) == Terrain.XWaterHex || TotalStack(hex) <= _pdata.MaxRoad()
            || Counters(hex).Count == 1);
        }

    //
    // Naming.
    //
    private string FOWName(Counter counter, HexCoor hex, bool first)
        {
        UnitItem unit = counter.Unit;

        SideValue side = counter.Side();

        if (!first)               // obscured eno's local names
            side = Misc.OtherSide(side);

        // _builder is a single shared field, so anything appended before this call is lost.
        _builder.Clear();

        if (!IsFOW(side))               // if not FoW, whatever visible
            _builder.Append(CounterName(counter));
        else
            _builder.Append(MsgUnknown);

        if (!IsFOW(side) || InZOC(hex, side))                 // if not FoW, whatever visible, or known to be in zoc in non-FoW mode
            {
            _builder.Append(", ");
            _builder.Append(Item.DivisionName(unit));
            }

        // ReportName wraps the two views as <mine|theirs>, so these three characters must not
        // appear inside a name, or the pair could not be split again.
        for (int i = 0; i < _builder.Length; ++i)     // < > and | are used as delimiters
            {
            if (_builder[i] == '<' || _builder[i] == '>')
                _builder[i] = '-';
            else if (_builder[i] == '|')
                _builder[i] = ' ';
            }

        return _builder.ToString();
        }


    /// <summary>
    /// Produces "&lt;" + own-side view + "|" + enemy-side view + "&gt;". Names are sanitised of all
    /// three delimiters.
    /// </summary>
    public string ReportName(Counter counter, HexCoor hex)     // so enemy units show optionally truncated name
        {
        string mine = FOWName(counter, hex, true);      // this side's local reality
        string theirs = FOWName(counter, hex, false);   // enemy's local reality

        _builder.Clear();

        _builder.Append("<");
        _builder.Append(mine);   // this side's local reality
        _builder.Append("|");
        _builder.Append(theirs);  // enemy's local reality
        _builder.Append(">");

        return _builder.ToString();
        }

    //
    // Reacting.
    //
    public bool HasAttackers(HexCoor hex)
        {
        foreach (var counter in Counters(hex))
            {
            if (counter.HasScratch(1))
                return true;
            }
        
        return false;
        }

    //
    // Replacements.
    //
    public int RailUsage(SideValue side)      // total number of equally weighted demolition counters on map for eop repair calc
        {
        int usage = 0;
        HexCoor hex = new HexCoor(-1, -1);

        for (int col = 0; col < Width; ++col)
            {
            for (int row = 0; row < Height; ++row)
                {
                hex.Set(col, row);

                // Only units get in here
                if (TopSide(hex) == side)
                    usage += RailUsage(hex);
                }
            }

        return usage;
        }

    public int RailUsage(HexCoor hex)      // total number of equally weighted demolition counters in hex for eop repair calc
        {
        int usage = 0;

        foreach (var counter in Counters(hex))
            {
            if (counter.HasFlag(XDemolitionHex))
                ++usage;
            }

        return usage;
        }

    //
    // Sneaking.
    //
    public int EnemyRange(HexCoor hex, int max_range)
        {
        int range = max_range + 1;

        SideValue side = TopSide(hex);

        int min_x, max_x, min_y, max_y;
        MakeBox(hex, max_range, out min_x, out max_x, out min_y, out max_y);

        HexCoor enemy = new HexCoor(-1, -1);
        for (int i = min_x; i <= max_x; ++i)
            {
            for (int j = min_y; j <= max_y; ++j)
                {
                enemy.Set(i, j);
                int enemy_range = HexCoor.Range(hex, enemy);
                if (TopSide(enemy) == Misc.OtherSide(side) && enemy_range < range)
                    range = enemy_range;
                }
            }

        return range;
        }

    /// <summary>
    /// Looks out to 5 hexes. The value 6 means no spotted enemy is in range. Any spotting state
    /// other than XUnSpotted counts as seen.
    /// </summary>
    public int SpottedEnemyRange(HexCoor hex)           // to nearest spotted enemy
        {
        int range = 6;                  // out of range

        SideValue side = Now.CurrentSide();
        SideValue other = Misc.OtherSide(side);

        int min_x, max_x, min_y, max_y;
        const int max_range = 5;
        MakeBox(hex, max_range, out min_x, out max_x, out min_y, out max_y);

        HexCoor enemy = new HexCoor(-1, -1);
        for (int i = min_x; i <= max_x; ++i)
            {
            for (int j = min_y; j <= max_y; ++j)
                {
                enemy.Set(i, j);

                if (TopSide(enemy) != other)
                    continue;

                if (IsSpotted(enemy) == SpottedValue.SpottedNo)      // undetected
                    continue;

                int enemy_range = HexCoor.Range(hex, enemy);

                if (enemy_range < range)
                    range = enemy_range;
                }
            }

        return range;
        }

    //
    // Rail stuff.
    //
    public bool HasRail(HexCoor from)       // is a railway out(in) of this hex
        {
        for (DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; dir = Direction.Next(dir))
            {
            if (IsHex(dir, from, ref _thex))
                {
                if (HasRail(from, _thex))
                    return true;
                }
            }

        return false;
        }

    public bool HasRail(HexCoor from, HexCoor to)       // is a railway between from and to
        {
        DirectionValue dir = Direction.FromTo(from, to);
        return Sides(from, HexSide.XRailSide).Has(dir);
        }

    public bool HasIndirect(int[] position, int count, HexCoor hex)              // is there a big gun among the indexed counters
        {
        for (int i = 0; i < count; ++i)
            {
            var counter = Counters(hex)[position[i]];
            var unit = counter.Unit;

            if (BigGun(counter))
                return true;
            }

        return false;
        }

    public bool HasDirect(int[] position, int count, HexCoor hex)              // is there a direct fire counter (not big gun, not via combine) among the indexed counters
        {
        for (int i = 0; i < count; ++i)
            {
            var counter = Counters(hex)[position[i]];
            var unit = counter.Unit;

            if (!BigGun(counter))
                return true;
            }

        return false;
        }

    public int TotalTravelRail(HexCoor hex)              // total stack in travel or rail mode, except flying
        {
        int total = 0;

        foreach (var counter in Counters(hex))
            {
            if (counter.HasFlag(XTravelModes) && !IsFlying(counter))
                total += StackValue(counter);
            }

        return total;
        }

    //
    // Organization. Used for reinforcements and combining reorgs.
    //
    public bool HasOrg(HexCoor hex, Item org)       // hex has sub or sub of sub ... of 
        {
        // A null org matches any hex, even an empty one.
        if (org == null)
            return true;        // no org, unparented (reinforce from AFB, perhaps)

        foreach (var counter in Counters(hex))
            {
            if (IsAbove(org, counter))
                return true;
            }

        return false;
        }

    //
    // Mine plowing.
    //
    public bool IsLayingMines(Counter counter)   // if its laying a row or a block
        {
        if (!CanEngOps(counter))
            return false;

        return counter.HasFlag(XPlottedAxisHex);
        }

    //
    // Rubble/bridge damage marking.
    //
    public bool CanDamage(Counter counter)     // can do damaging in general
        {
        UnitItem unit = counter.Unit;

        if (counter.Movement != 0)
            return false;

        if (counter.HasFlag(XTravelModes))
            return false;

        if (counter.HasFlag(XAdvancedModes))
            return false;

        if (counter.HasFlag(XBridgeDamageHex))
            return false;

        if (counter.HasFlag(XRadiationHex))
            return false;

        // Commandos in mod
        if (unit.Type == TypeValue.XCommandoType && !Misc.IsOlder())
            return true;

        // Engineers, except bridging engs
        return (unit.Type == TypeValue.XEngineerType && !unit.IsBridgelaying());
        }

    //
    // Util.
    //
    public bool IsExitObjective(HexCoor hex, SideValue side = SideValue.XNoSide)
        {
        if (side == SideValue.XNoSide)
            side = Now.CurrentSide();

        var obj = GetObjective(hex);
 
        return obj.Value < 0 && obj.Side() == side;
        }

    /// <summary>
    /// Stops at the first direction that is off the map, or that leads to an impassable neighbour
    /// reached by road, by bridge or without a river. Because &amp;&amp; binds tighter than ||, an
    /// off-map neighbour alone ends the loop. Returns true only if the loop stopped early.
    /// </summary>
    public bool IsBoundaryHex(HexCoor hex)
        {
        Direction dir = new Direction(DirectionValue.UpDir);

        while (dir.Valid())
            {
            if (!IsHex(dir.Value, hex, ref _thex)
                || (Ground(_thex) == Terrain.XImpassHex || HasHexFlag(_thex, XImpassibleHex)) 
                && (HasRoad(hex, _thex) || HasBridge(hex, _thex) || !HasRiver(hex, _thex)))
                break;

            dir.Next();
            }

        return dir.Valid();
        }

    /// <summary>
    /// Fatigue and quality add up. For example, a high-fatigue conscript gets -20 + -40 = -60.
    /// </summary>
    public int UnitModify(Counter counter)      // risky!
        {
        int mod = FatigueModify(counter);
        mod += QualityModify(counter);
        
        return mod;
        }

    /// <summary>
    /// Better quality scales with the data's fire coefficient, while the penalties are fixed. For
    /// example, with a coefficient of 1.5 a veteran gets (int)30.0 = 30.
    /// </summary>
    public int QualityModify(Counter counter)
        {
        UnitItem unit = counter.Unit;

        double coeff = _pdata.QualityFire();
        switch (unit.Quality)
            {
            case MeValue.XVeteranQual:
                return (int)(20 * coeff);

            case MeValue.XRegularQual:
                return (int)(10 * coeff);

            case MeValue.XRabbleQual:
                return -20;

            case MeValue.XConscriptQual:
                return -40;

            case MeValue.XMilitiaQual:
                return -60;

            default:
                return 0;
            }
        }

    public int FatigueModify(Counter counter)      // risky!
        {
        UnitItem unit = counter.Unit;

        int mod = 0;
        // Fatigue of exactly 300 means disrupted and replaces the level penalty. Values above 300
        // fall back to the high level's -20.
        if (counter.Fatigue == 300)                             // disrupted
            mod = -40;
        else
            {
            switch (FatigueLevel(counter))
                {
                case FatigueValue.XMedFatigue:
                    mod = -10;
                    break;

                case FatigueValue.XHighFatigue:
                    mod = -20;
                    break;
                }
            }

        return mod;
        }

    public bool IsShoreHex(HexCoor hex)
        {
        if (Ground(hex) != Terrain.XWaterHex)
            return false;

        for (DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; dir = Direction.Next(dir))
            {
            if (IsHex(dir, hex, ref _thex) && Ground(_thex) != Terrain.XWaterHex)
                return true;
            }

        return false;
        }

    public bool IsMidnight()
        {
        // Hours from 0 up to NightDelta - 1 count as midnight.
        return (Now.Hour < _pdata.NightDelta());
        }

    /// <summary>
    /// A reinforcement group may bring the hex up to twice the normal stacking limit. Single
    /// reinforcements are never overstacked here.
    /// </summary>
    public bool IsOverstacked(Reinforce reinforce)        // is the reinforce overstacked
        {
        if (reinforce.HasFlag(XReinforceGroupFlag))
            {
            HexCoor hex = reinforce.Location;

            int rf_units = 0;           // this reinforce group
            foreach (Counter counter in reinforce.UnitList)
                rf_units += StackValue(counter);

            return (TotalStack(hex) + rf_units > 2 * _pdata.MaxStack());
            }

        return false;
        }

    /// <summary>
    /// Ships allow at most 4 units in the hex. A non-flying move onto water allows only one
    /// counter, and only into a hex with zero stack. Elsewhere demolition counters are excluded
    /// from the total.
    /// </summary>
    public bool IsOverstacked(int how_many, int how_much, HexCoor hex, bool is_ship, bool is_flying)
        {
        if (is_ship)
            return (how_many + TotalUnits(hex)) > 4;
        else if (Ground(hex) == Terrain.XWaterHex && !is_flying)
            return (how_many > 1 || TotalStack(hex) != 0);

        return (how_much + TotalNonStack(hex) > _pdata.MaxStack());
        }

    /// <summary>
    /// A towed limit of zero disables the check. Ships and flying counters are exempt.
    /// </summary>
    public bool IsTowedOverstacked(int how_towed, HexCoor hex, bool is_ship, bool is_flying)
        {
        int lim = _pdata.TowedLimitation();
        
        return (!is_ship && !is_flying && (lim != 0) && how_towed + TotalTowed(hex) > lim);
        }

    /// <summary>
    /// Only unit siblings under the same compound org are considered, and the unit itself is
    /// skipped.
    /// </summary>
    public bool HasCombine(UnitItem unit)  // the unit has someone else in its org it can combine with
        {
        if (!unit.CanCombine())
            return false;

        var org = unit.Up;
        if (org == null || org.IsUnit())
            return false;

        var org_org = (CompoundItem)org;

        foreach (var subord in org_org.OrgList)
            {
            if (!subord.IsUnit())
                continue;
            var sub_unit = (UnitItem)subord;
            if (sub_unit == unit)
                continue;

            if (unit.CanCombine(sub_unit))
                return true;
            }

        return false;
        }

    public bool IsAssigned(Item unit, Item org)
        {
        foreach (var assignment in GetOrgReassign())
            {
            if (assignment.What == unit && assignment.To == org)
                return true;
            }

        return false;
        }

    public bool CanSetup(Counter counter)       // really a can sited
        {
        UnitItem unit = counter.Unit;
        if (!SetupGun(counter) || !counter.HasFlag(XBoatingMode))
            return false;

        if (counter.HasFlag(XNoSetupModes))
            return false;

        if (unit.MustTravel() && counter.HasFlag(XRubbleHex))
            return false;

        return true;
        }

    public bool IsMounted(Counter counter)
        {
        UnitItem unit = counter.Unit;
        return (unit.IsCavalry() && counter.HasFlag(XRubbleHex) && !counter.HasFlag(XDemolitionHex));
        }

    public bool AllFlyingOrVehHelicopters(HexCoor hex)          // all units here are flying helis or vehicle slungchoppers
        {
        foreach (var counter in Counters(hex))
            {
            UnitItem unit = counter.Unit;

            if (unit.Class != ClassValue.XHelicopterClass
                || (!counter.HasFlag(XRubbleHex) 
                && unit.StrengthOf() == StrengthValue.XMenStrength))
                return false;
            }

        return true;
        }

    public bool AllFlyingHelicopters(HexCoor hex)          // all units here are flying helis
        {
        foreach (var counter in Counters(hex))
            {
            if (!IsFlying(counter))
                return false;
            }

        return true;
        }

    public bool AllMountedCavalry(HexCoor hex)
        {
        foreach (var counter in Counters(hex))
            {
            if (!IsMounted(counter))
                return false;
            }

        return true;
        }

    public bool AllFlyingHelicopters(HexCoor hex, int[] position, int count)          // all units here are flying helis
        {
        for (int i = 0; i < count; ++i)
            {
            var counter = Counters(hex)[position[i]];
            if (!IsFlying(counter))
                return false;
            }

        return true;
        }

    public bool AllCanMoveZOC(HexCoor hex, int[] position, int count)      // all units can zoc move
        {
        for (int i = 0; i < count; ++i)
            {
            var counter = Counters(hex)[position[i]];
            if (!CanMoveZOC(counter))
                return false;
            }

        return true;
        }

    /// <summary>
    /// Every selected counter must pass, and an empty selection passes once the hexside has any
    /// bridge or ford.
    /// </summary>
    public bool IsForcedBridgeMove(HexCoor from, int[] position, int count, HexCoor to)      // check that move from here is over a bridge in all respects (bridge, all sl units, not cartoed in bridge, etc)
        {
        if (!HasBridge(from, to))           // has to be a bridge (or ford)
            return false;

        for (int i = 0; i < count; ++i)
            {
            var counter = Counters(from)[position[i]];
            if (counter.HasFlag(XNoBridgeModes))       // no sl units
                return false;

            if (!CanBridgeMove(counter, from, to))
                return false;
            }

        return true;
        }

    /// <summary>
    /// Counters must be in travel mode. An engineer bridge for the counter's side is enough, except
    /// in the older era, where the unit must also be able to cross medium bridges. Otherwise an
    /// undamaged map bridge is needed that the unit can use, or on foot a light or medium one.
    /// Heavy bridges and fords take everyone.
    /// </summary>
    public bool CanBridgeMove(Counter counter, HexCoor from, HexCoor to)      // bridge, eligible unit, not cartoed in bridge
        {
        UnitItem unit = counter.Unit;
        var side = counter.Side();

        if (!counter.HasFlag(XTravelModes))  // has to be travel mode out of a hex
            return false;

        if (HasEngBridge(from, to, side))
            {
            // in older era, only units that can cross medium bridges
            if (!Misc.IsOlder() || unit.CanMediumBridge())
                return true;
            }

        DirectionValue dir = Direction.FromTo(from, to);

        DirectionSet damaged_bridges = BridgeDamage(from);
        if (damaged_bridges.Has(dir))  // cannot cross damaged bridges
            return false;

        // Bridge types
        if (Sides(from, HexSide.XLtBridgeSide).Has(dir))
            {
            if (unit == null || unit.CanLightBridge() || counter.HasFlag(XOnFootMode))
                return true;
            }

        if (Sides(from, HexSide.XMedBridgeSide).Has(dir))
            {
            if (unit == null || unit.CanMediumBridge() || counter.HasFlag(XOnFootMode))
                return true;
            }

        if (Sides(from, HexSide.XHvyBridgeSide).Has(dir))
            return true;

        if (Sides(from, HexSide.XFordSide).Has(dir))
            return true;

        return false;                   // do not pass go
        }

    public bool CanMoveZOC(Counter counter)
        {
        UnitItem unit = counter.Unit;
        if (IsFlying(counter))
            return true;

        if (unit.Type == TypeValue.XPartisanType)
            return true;

        if (unit.Type == TypeValue.XCommandoType)
            return true;

        return false;
        }

    //
    // Supply.
    //
    public bool AllSupply(HexCoor hex)      // either no units or all units are supply units
        {
        foreach (var counter in Counters(hex))
            {
            UnitItem unit = counter.Unit;
            if (unit.Type != TypeValue.XSupplyType)
                return false;
            }

        return true;
        }

    public bool NeedsSupply(HexCoor to)      // units there that need supply
        {
        foreach (var counter in Counters(to))
            {
            if (counter.HasFlag(XNeedSupplyModes))
                return true;
            }

        return false;
        }

    public bool HasSupply(HexCoor from)            // units there are friendly supply units
        {
        foreach (var counter in Counters(from))
            {
            UnitItem unit = counter.Unit;
            if (unit.Type == TypeValue.XSupplyType)
                return true;
            }

        return false;
        }

    //
    // Spotting.
    //
    public bool HasDeceptionInRange(HexCoor hex, SideValue side)        // side of counter, look for side deception
        {
        int range = _pdata.DeceptionRange(side);

        int min_x, max_x, min_y, max_y;
        MakeBox(hex, range, out min_x, out max_x, out min_y, out max_y);

        HexCoor other = new HexCoor(-1, -1);
        for (int i = min_x; i <= max_x; ++i)
            {
            for (int j = min_y; j <= max_y; ++j)
                {
                other.Set(i, j);
                if (HexCoor.Range(hex, other) <= range && HasDeception(other, side))
                    return true;
                }
            }

        return false;
        }

    /// <summary>
    /// A partisan counts only if no enemy patrol lies within the same range of the partisan's own
    /// hex.
    /// </summary>
    public bool HasPartisanInRange(HexCoor hex, SideValue side) // side of counter, find partisans in range not covered by enemy patrols
        {
        int range = _pdata.DeceptionRange(side);

        int min_x, max_x, min_y, max_y;
        MakeBox(hex, range, out min_x, out max_x, out min_y, out max_y);

        HexCoor other = new HexCoor(-1, -1);
        for (int i = min_x; i <= max_x; ++i)
            {
            for (int j = min_y; j <= max_y; ++j)
                {
                other.Set(i, j);
                if (HexCoor.Range(hex, other) <= range  && HasPartisan(other, side) && !HasPatrolInRange(other, side, range))
                    return true;
                }
            }

        return false;
        }

    public bool HasPatrolInRange(HexCoor hex, SideValue side, int range)     // side of partisan, find enemy a/c in patrol mode
        {
        SideValue enemy = Misc.OtherSide(side);

        int min_x, max_x, min_y, max_y;
        MakeBox(hex, range, out min_x, out max_x, out min_y, out max_y);

        HexCoor other = new HexCoor(-1, -1);
        for (int i = min_x; i <= max_x; ++i)
            {
            for (int j = min_y; j <= max_y; ++j)
                {
                other.Set(i, j);
                if (HexCoor.Range(hex, other) <= range && TopSide(other) == enemy)
                    {
                    foreach (var counter in Counters(other))
                        {
                        if (counter.HasXFlag(XPatrolXFlag))
                            return true;
                        }
                    }
                }
            }

        return false;
        }

    public bool NearForces(HexCoor hex, int max_range, SideValue side)        // is there a unit out to max_range (attack or defense), of this side
        {
        int min_x, max_x, min_y, max_y;
        MakeBox(hex, max_range, out min_x, out max_x, out min_y, out max_y);
        
        HexCoor enemy = new HexCoor(-1, -1);
        for (int i = min_x; i <= max_x; ++i)
            {
            for (int j = min_y; j <= max_y; ++j)
                {
                enemy.Set(i, j);
                int range = HexCoor.Range(hex, enemy);
                if (TopSide(enemy) == side && range <= max_range)
                    return true;
                }
            }

        return false;
        }

    public bool HasWiredBridge(HexCoor hex)      // is a bridge out of here
        {
        for (DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; dir = Direction.Next(dir))
            {
            if (IsHex(dir, hex, ref _thex) && HasHexFlag(_thex, XWiredBridgeHex))
                return true;
            }

        return false;
        }

    /// <summary>
    /// Setting up applies only to non-naval big guns under the option. A side with 100% setup never
    /// needs it. Non-must-travel guns skip it from 90% up.
    /// </summary>
    public bool ShouldSetup(Counter counter)     // field/ship sited under the option, have more than 90%
        {
        UnitItem unit = counter.Unit;
        var side = counter.Side();

        if (unit.Class == ClassValue.XNavalClass)
            return false;

        if (!SetupGun(counter))
            return false;

        if (!HasOption(XOptSettingUp))
            return false;

        if (_pdata.SettingUp(side) == 100)
            return false;

        if (!unit.MustTravel() && _pdata.SettingUp(side) >= 90)
            return false;

        return true;
        }

    //
    // Oversized pontoons.
    //
    public bool CanBuildBig(HexCoor hex, SideValue side)        // there's someone in or an adjacent hex (that is a river hex) that can hold oversized pontoons, and they have some left
        {
        if (_pdata.PontoonWait(side) == 0)
            return false;

        if (HasBigBridge(hex))
            return true;

        for (DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; dir = Direction.Next(dir))
            {
            if (CanBuildBig(hex, dir))
                return true;
            }

        return false;
        }

    public bool CanBuildBig(HexCoor hex, DirectionValue dir)        // a big bridge, but no big bridge there
        {
        if (!IsHex(dir, hex, ref _thex))
            return false;

        if (!IsRiverHex(hex, dir))
            return false;

        if (HasPontoonBridge(_thex) || HasBigBridge(_thex))
            return false;

        return true;
        }

    /// <summary>
    /// True only for an unmoved counter with nonzero speed and without rail damage.
    /// </summary>
    public bool CanMoveOne(Counter counter)        // in travel mode, moving allowance blocked by rail damage, and must move one to enter
        {
        UnitItem unit = counter.Unit;

        return (counter.Movement == 0 && unit.Speed != 0 && !counter.HasFlag(XRailDamageHex));
        }

    //
    // Mode handling.
    //
    public bool HasTravelMode(int[] position, int number, HexCoor hex)         // has travel mode counters, except flying
        {
        for (int i = 0; i < number; ++i)
            {
            var counter = Counters(hex)[position[i]];
            if (counter.HasFlag(XRubbleHex) && !IsFlying(counter))
                return true;
            }

        return false;
        }

    //
    // Naval units.
    //
    public bool IsShip(Counter counter)
        {
        UnitItem unit = counter.Unit;

        if (unit.Class == ClassValue.XNavalClass && (unit.Type == TypeValue.XDestroyerType || unit.Type == TypeValue.XBattleshipType))
            return true;
        else
            return false;
        }

    //
    // Recovery.
    //
    public bool CanPatrol(Counter counter)
        {
        UnitItem unit = counter.Unit;
        if (counter.HasFlag(XFortHex))
            return false;

        if (unit.StrengthOf() != StrengthValue.XMenStrength)
            return false;

        if (unit.IsHQ())
            return false;

        return true;
        }

    public int RecoverFatigue(Counter counter)
        {
        int base_recovery = _pdata.Rest();
        if (!IsDaytime())
            base_recovery *= 2;

        // Under the restful option, low fatigue recovers ×3 and medium ×2. High fatigue keeps the
        // base rate, so the multiplier shrinks as fatigue grows.
        if (HasOption(XOptRestful))
            {
            switch (FatigueLevel(counter))
                {
                case FatigueValue.XLowFatigue:
                    base_recovery *= 3;
                    break;

                case FatigueValue.XMedFatigue:
                    base_recovery *= 2;
                    break;
                }
            }

        // The result is uniform in [0, 2 * (base + 1)), with mean base + 1. For example, Rest 10
        // at night is 20. Low fatigue under the restful option makes it 60, so the draw falls in 0
        // to 121.
        return ((int)(2.0 * Misc.random() * (base_recovery + 1)));
        }

    public int RecoverStrength(Counter counter)
        {
        UnitItem unit = counter.Unit;
        SideValue side = counter.Side();

        int missing = counter.FullStrength() - counter.Strength;
        int recover = _pdata.Recover(side);
        double bonus = 1.0;
        switch (unit.Quality)
            {
            case MeValue.XVeteranQual:
                bonus = 2.0;
                break;

            case MeValue.XRegularQual:
                bonus = 1.50;
                break;

            case MeValue.XRabbleQual:
                bonus = .75;
                break;

            case MeValue.XConscriptQual:
                bonus = .50;
                break;

            case MeValue.XMilitiaQual:
                bonus = .25;
                break;
            }

        // The quality bonus ranges from 0.25 for militia to 2.0 for veterans and scales the
        // expected recovery. The missing + 1 term lets even a counter at full strength draw a
        // nonzero value.
        int loss = (int)(2.0 * bonus * Misc.random() * recover * (missing + 1));
        // The loss is in hundredths, so fraction_loss converts it to whole strength steps with
        // random rounding of the remainder.
        return fraction_loss(loss, 100);        // map scale
        }

    /// <summary>
    /// The replacement rate comes from the nearest org up the chain with a nonzero Replacement.
    /// With no such org the counter gets nothing. Supply under 20 gives nothing, and 20 to 49
    /// scales the draw linearly.
    /// </summary>
    public int ReplaceStrength(Counter counter, int supply)       // how much strength will it get (pdt qual rebuild coeff*strength), and if (supply < 50), then replacement is a function of it
        {
        UnitItem unit = counter.Unit;

        CompoundItem org = (CompoundItem)unit.Up;               // permitted *and* critically short
        while (org != null && org.Replacement == 0)
            org = (CompoundItem)org.Up;             // or up the chain

        if (org == null)
            return 0;

        int qualification = org.Replacement;
        // The draw is in hundredths of a step, with mean qualification * FullStrength.
        // fraction_loss turns it into whole steps.
        int loss = (int)(2.0 * Misc.random() * qualification * counter.FullStrength());
        
        if (counter.HasFlag(XSpottedHex))      // rebuilding is less capable
            loss = loss / 4;

        // This check comes after the random draw, so Misc.random() is consumed even when nothing
        // is returned.
        if (supply < 20)
            return 0;

        if (supply < 50)
            loss = loss * (supply - 20) / 30;

        return fraction_loss(loss, 100);
        }

    public int BulletCost(Counter counter)
        {
        UnitItem unit = counter.Unit;

        // must travel armored travelling in a vehicle
        if (counter.HasFlag(XRubbleHex) && unit.MustTravel())
            return TravelModeCost(counter);

        return FiringCost(counter);
        }

    /// <summary>
    /// True for an entrenched hex that is not vacated, or a bunker hex that is vacated.
    /// </summary>
    public bool MakeBunkerHex(HexCoor hex)      // eng here, is not wired, is bunker or dug in bunker hex
        {
        return ((HasHexFlag(hex, XEntrenchedHexFlag) && !HasHexFlag(hex, XVacatedHex))
            || (HasHexFlag(hex, XBunkerHexFlag) && HasHexFlag(hex, XVacatedHex)));
        }

    /// <summary>
    /// Never true in the older era. In the modern era a firing cost is allowed on top of the travel
    /// mode cost before the gun counts as still travelling.
    /// </summary>
    public bool IsTravelATGun(Counter counter)
        {
        UnitItem unit = counter.Unit;
        if (Misc.IsOlder())
            return false;

        if (!unit.IsTowedAT() || !(counter.HasFlag(XRubbleHex)))
            return false;

        if (Misc.IsModern())
            return (counter.Movement <= FiringCost(counter) + TravelModeCost(counter));
        else
            return (counter.Movement <= TravelModeCost(counter));
        }
        public bool IsTravelATGuns(HexCoor hex, int[] position, int count)      // all units here are tow/ht/ng guns in travel mode and cannot fire/unlimber
        {
        for (int i = 0; i < count; ++i)
            {
            var counter = Counters(hex)[position[i]];
            if (!IsTravelATGun(counter))
                return false;
            }

        return true;
        }

    private bool SetupGun(Counter counter)      // big guns only
        {
        return BigGun(counter);
        }

    /// <summary>
    /// Rounds a loss kept in hundredths to a whole count at random. The remainder is the chance of
    /// one extra. For example, loss 250 at scale 100 gives 2, and 3 with probability 50/100, so the
    /// expected result equals loss/scale.
    /// </summary>
    public static int fraction_loss(int loss, int scale)
        {
        int loss_count = loss / scale;
        int loss_frac = loss % scale;

        if (Misc.random() * scale < loss_frac)
            ++loss_count;

        return loss_count;
        }
    }
