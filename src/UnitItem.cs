/*
 * Models one combat unit in an order of battle: its type, movement class, strength, quality,
 * attack values and ranges against hard, soft and air targets, defense, assault, speed and a bit
 * set of special abilities. Read parses one text record into these fields and adds the numbers to
 * OB.XCheckSum. Write emits the same fields in the same order, so the two round-trip. Most other
 * methods derive rules from how type and class pair up. StrengthOf is the central one: it decides
 * whether the strength number counts men, guns, vehicles, planes, turrets or ships. IsInfantry,
 * CanBeFerried, TotalStrength and the StrengthString labels build on it, while VPoints folds the
 * stats into one score.
 */
using System;

public class UnitItem : Item
{
    // Flags
    public const int XHighQuality = 5;
    public const int XLowQuality = 3;
    /// <summary>
    /// VPoints uses this both as a flat bonus for helicopters, thermal sights and HQs and as the
    /// divisor for single-use naval units.
    /// </summary>
    public const int XMenEquivalent = 10;
    /// <summary>
    /// Each flag is one bit of _flags and is tested with HasFlag. FlagString and FlagDesc take the
    /// bit's index instead (0 for this one, 15 for XNavalTargetOnly), not the mask.
    /// </summary>
    public const uint XIndirectFire = 1u << 0;
    public const uint XMineClearing = 1u << 1;
    public const uint XAmphibious = 1u << 2;
    public const uint XParadrop = 1u << 3;
    public const uint XBridgeEng = 1u << 4;
    public const uint XSingleUse = 1u << 5;
    public const uint XJetAircraft = 1u << 6;
    public const uint XCanWMD = 1u << 7;
    public const uint XNightFlying = 1u << 8;
    public const uint XDeception = 1u << 9;
    public const uint XHasTIS = 1u << 10;
    public const uint XDemolition = 1u << 11;
    public const uint XLowReliability = 1u << 12;
    public const uint XUnmanned = 1u << 13;
    public const uint XParticleBeam = 1u << 14;
    public const uint XNavalTargetOnly = 1u << 15;

    /// <summary>
    /// This is the count of flag bits defined above, indices 0 through 15.
    /// </summary>
    public const int NumberUnitFlags = 16;

    public const int NumberOldClasses = 13;
    /// <summary>
    /// NumberClasses must equal the length of ClassName, and NumberTypes the length of TypeName,
    /// since ToClass and ToType loop over the arrays up to these counts.
    /// </summary>
    public const int NumberClasses = 14;
    public const int NumberTypes = 26;
    public const int NumberStrengths = 6;

    // Messages
    private const string MsgFoot = "Foot";
    private const string MsgSki = "Ski";
    private const string MsgBicycle = "Bicycle";
    private const string MsgHorse = "Horse";
    private const string MsgMotorcycle = "Motorcycle";
    private const string MsgMotorized = "Motorized";
    private const string MsgArmoredCar = "Armored Car";
    private const string MsgSoftHalf = "Soft Halftrk";
    private const string MsgHardHalf = "Hard Halftrk";
    private const string MsgTracked = "Tracked";
    private const string MsgRail = "Rail";
    private const string MsgAircraft = "Aircraft";
    private const string MsgNaval = "Naval";
    private const string MsgHelicopter = "Helicopter";

    private const string MsgHQ = "HQ";
    private const string MsgInfantry = "Infantry";
    private const string MsgArmor = "Armor";
    private const string MsgArtillery = "Artillery";
    private const string MsgHvyArtillery = "Heavy Artillery";
    private const string MsgRocket = "Rocket";
    private const string MsgAntiTank = "Anti-Tank";
    private const string MsgEngineer = "Engineer";
    private const string MsgRecon = "Recon";
    private const string MsgAntiAir = "Anti-Air";
    private const string MsgHvyAntiAir = "Heavy Anti-Air";
    private const string MsgHeavyWeapon = "Heavy Weapon";
    private const string MsgMortar = "Mortar";
    private const string MsgMachineGun = "Machine Gun";
    private const string MsgParatroop = "Paratroop";
    private const string MsgCommando = "Commando";
    private const string MsgAssaultInf = "Assault Inf";
    private const string MsgSpecialForces = "Special Forces";
    private const string MsgFighter = "Fighter";
    private const string MsgBomber = "Bomber";
    private const string MsgHvyBomber = "Heavy Bomber";
    private const string MsgReconAir = "Recon Aircraft";
    private const string MsgDestroyer = "Destroyer";
    private const string MsgBattleship = "Battleship";
    private const string MsgSupply = "Supply";
    private const string MsgGuidedMissile = "Guided Missile";
    private const string MsgSiegeGun = "Siege Gun";
    private const string MsgPartisan = "Partisan";

    private const string MsgUnknown = "Unknown";

    /// <summary>
    /// These are the singular and plural unit labels that StrengthString and StrengthStringLC pick
    /// from the StrengthValue and the count.
    /// </summary>
    private const string MsgMan = "Man";
    private const string MsgMen = "Men";
    private const string MsgManLC = "man";
    private const string MsgMenLC = "men";
    private const string MsgGun = "Gun"    ;
    private const string MsgGuns = "Guns"    ;
    private const string MsgGunLC = "gun"    ;
    private const string MsgGunsLC = "guns"    ;
    private const string MsgLauncher = "Launcher" ;
    private const string MsgLaunchers = "Launchers";
    private const string MsgVehicle = "Vehicle"  ;
    private const string MsgVehicles = "Vehicles" ;
    private const string MsgVehicleLC = "vehicle" ;
    private const string MsgVehiclesLC = "vehicles";
    private const string MsgPlane = "Plane"    ;
    private const string MsgPlanes = "Planes"   ;
    private const string MsgPlaneLC = "plane"   ;
    private const string MsgPlanesLC = "planes"  ;
    private const string MsgTurret = "Turret"   ;
    private const string MsgTurrets = "Turrets"  ;
    private const string MsgTurretLC = "turret"  ;
    private const string MsgTurretsLC = "turrets" ;
    private const string MsgShip = "Ship"     ;
    private const string MsgShips = "Ships"    ;
    private const string MsgShipLC = "ship"     ;
    private const string MsgShipsLC = "ships"    ;

    /// <summary>
    /// These are the short flag names for FlagString; the Can/Is/Has sentences below are the longer
    /// forms returned by FlagDesc.
    /// </summary>
    private const string MsgIF = "IF";
    private const string MsgMine = "Mine";
    private const string MsgAmphib = "Amphib";
    private const string MsgPara = "Para";
    private const string MsgBridge = "Bridge";
    private const string MsgSingle = "Single Use";
    private const string MsgJet = "Jet";
    private const string MsgWMD = "WMD";
    private const string MsgNightFlying = "Night Flying";
    private const string MsgDeception = "Deception Unit";
    private const string MsgDemolition = "Demolition Unit";
    private const string MsgLowReliability = "Low Reliability";
    private const string MsgUnmanned = "Unmanned";
    private const string MsgCanIF = "Can fire using indirect fire";
    private const string MsgCanMine = "Can clear mine fields";
    private const string MsgCanAmphib = "Can move through water";
    private const string MsgCanPara = "Can be dropped via parachute or glider";
    private const string MsgCanBridge = "Can build bridges";
    private const string MsgJetAircraft = "Has properties of jet aircraft";
    private const string MsgCanWMD = "Can use WMD's";
    private const string MsgCanNightFly = "Can fly at night";
    private const string MsgIsDeception = "Can be used to cause deception";
    private const string MsgIsDemolition = "Can be used for demolition";
    private const string MsgIsLowReliability = "Unit has high breakdowns";
    private const string MsgIsUnmanned = "Unit is unmanned";
    private const string MsgSingleUse = "Can only be used once";

    private const string MsgTIS = "Thermal IS";
    private const string MsgHasTIS = "Has thermal imaging sights";
    
    // Class Info
    private static string[] ClassName = {
	"FT", "SKI", "BI", "MNT", "MC", "MOT", "AC", "PM", "HT", "TRK",
		"RL", "AIR", "NAV", "HEL"
    };

    // Type Info
    private static string[] TypeName = {
	"HQ", "INF", "ARM", "ART", "HART", "ROC", "AT", "ENG", "REC", "AA", "HAA", "HVY",
	"MOR", "MG","PAR", "COM", "FI", "BO", "HBO", "RA", "DES", "BAT",
	"SUP", "GM", "SG", "PRT"
    };

    /// <summary>
    /// XNoType and XNoClass mark unset values; FromType and FromClass write them as "X".
    /// </summary>
    private TypeValue _type;	// unit type
    private ClassValue _class;	// unit class
    private string _component;  // unit component
    private int _strength;	// unit strength
    private int _quality;	// unit quality
    /// <summary>
    /// Each attack group pairs a firepower with a maximum range and a minimum distance; the
    /// constructor starts ranges at 1 and minimums at 0.
    /// </summary>
    private int _hard_attack;	// fp vs hard
    private int _hard_range;	// units away vs hard
    private int _hard_min;	// min distance vs hard
    private int _soft_attack;	// fp vs soft
    private int _soft_range;	// units away vs soft
    private int _soft_min;	// min distance vs soft
    private int _aa_attack;	// aa fp
    private int _aa_range;	// units away aa
    private int _aa_min;	// min distance aa
    private int _defense;	// terrain defense values
    private int _assault;	// breakthrough value
    private int _speed;		// CF for movement per turn
    /// <summary>
    /// This is a bit set of the X flag constants above, read and written as an unsigned number.
    /// </summary>
    private uint _flags;	// flags
    private int _picture;	// division picture number
 
    // Constructor
    public UnitItem(NationValue nation, CategoryValue category, Item up)
        : base(nation, category, up)
    {
        // -1 marks a unit with no index yet; Read overwrites it from the stream.
        _index = -1;
        _strength = 0;
        _quality = XLowQuality;
        _hard_range = _soft_range = _aa_range = 1; // move or fire range
        _hard_min = _soft_min = _aa_min = 0; // min combat range
        _hard_attack = _soft_attack = _aa_attack = 0;
        _class = ClassValue.XNoClass;
        _type = TypeValue.XNoType;
        _defense = 0;
        _assault = 0;
        _speed = 0;
        _flags = 0;
        _component = "";
        _picture = -1;
    }

    /// <summary>
    /// Copies the unit fields from item through its properties, while nation, category and parent
    /// go through the base constructor.
    /// </summary>
    public UnitItem(UnitItem item)
        : base(item.Nation, item.Category, item.Up)
    {
        _type = item.Type;
        _class = item.Class;
        _component = item.Component;
        _strength = item.Strength;
        _quality = item.Quality;
        _hard_attack = item.HardAttack;
        _hard_range = item.HardRange;
        _hard_min = item.HardMin;
        _soft_attack = item.SoftAttack;
        _soft_range = item.SoftRange;
        _soft_min = item.SoftMin;
        _aa_attack = item.AAAttack;
        _aa_range = item.AARange;
        _aa_min = item.AAMin;
        _defense = item.Defense;
        _assault = item.Assault;
        _speed = item.Speed;
        _flags = item.Flags;
        _picture = item.Picture;
    }

    public override bool IsUnit() { return true; }

    public string Component
    {
        get { return _component; }
        set { _component = value; }
    }
    public TypeValue Type
    {
        get { return _type;  }
        set { _type = value; }
    }
    public ClassValue Class
    {
        get {  return _class;    }
        set {  _class = value;   }
    }
    public int Strength
    {
        get { return _strength;  }
        set { _strength = value; }
    }
    public int Quality
    {
        get { return _quality;   }
        set { _quality = value;  }
    }
    public int HardAttack
    {
        get { return _hard_attack;  }
        set { _hard_attack = value; }
    }
    public int HardRange
    {
        get { return _hard_range;   }
        set { _hard_range = value;  }
    }
    public int HardMin
    {
        get { return _hard_min;     }
        set { _hard_min = value;    }
    }
    public int SoftAttack
    {
        get { return _soft_attack; }
        set { _soft_attack = value; }
    }
    public int SoftRange
    {
        get { return _soft_range;  }
        set { _soft_range = value; }
    }
    public int SoftMin
    {
        get { return _soft_min;  }
        set { _soft_min = value; }
    }
    public int AAAttack
    {
        get { return _aa_attack;  }
        set { _aa_attack = value; }
    }
    public int AARange
    {
        get { return _aa_range;  }
        set { _aa_range = value; }
    }
    public int AAMin
    {
        get { return _aa_min;    }
        set { _aa_min = value;   }
    }
    public int Defense
    {
        get { return _defense; }
        set { _defense = value; }
    }
    public int Assault
    {
        get { return _assault; }
        set { _assault = value; }
    }
    public int Speed
    {
        get { return _speed; }
        set { _speed = value; }
    }
    /// <summary>
    /// Returns true if any bit of flag is set, so passing several masks ORed together tests for at
    /// least one of them, not all.
    /// </summary>
    public bool HasFlag(uint flag)
    {
        return (_flags & flag) != 0;
    }
    public uint Flags
    {
        get { return _flags; }
        set { _flags = value;   }
    }
    public int Picture
    {
        get { return _picture;  }
        set { _picture = value; }
    }

    /// <summary>
    /// Takes the larger of soft and hard range and returns hard on a tie; AARange is not
    /// considered. For soft 3 and hard 2 this gives 3.
    /// </summary>
    public int MaxRange()
    {
        if(_soft_range <= _hard_range)
            return _hard_range;
        return _soft_range;
    }
    /// <summary>
    /// Hardness comes only from the class: armored car, hard halftrack, tracked and naval units are
    /// hard whatever their type. StrengthOf, MustTravel and IsFrontLine all lean on this.
    /// </summary>
    public bool IsHardTarget()
    {
        switch(_class)
        {
            case ClassValue.XArmoredCarClass:
            case ClassValue.XHardHalfClass:
            case ClassValue.XTrackedClass:
            case ClassValue.XNavalClass:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// True for units counted in men whose class is not foot, excluding HQs, and only when
    /// Misc.IsOlder() is false.
    /// </summary>
    public bool CanOnFoot()
    {
        return StrengthOf() == StrengthValue.XMenStrength
            && Class != ClassValue.XFootClass
            && !IsHQ()
            && !Misc.IsOlder();
    }
    /// <summary>
    /// All three conditions are needed. A tracked engineer without XBridgeEng is not bridgelaying,
    /// and StrengthOf then counts it in men instead of vehicles.
    /// </summary>
    public bool IsBridgelaying()
    {
        return Type == TypeValue.XEngineerType
            && Class == ClassValue.XTrackedClass
            && HasFlag(XBridgeEng);
    }
    public bool IsHQ()
    {
        return _type == TypeValue.XHQType;
    }
    /// <summary>
    /// This is wider than the is_vehicle test in StrengthOf: it also includes the motorized and
    /// soft halftrack classes. Motorcycle, rail, aircraft and naval classes are not vehicles here.
    /// </summary>
    public bool IsVehicle()
    {
        switch(_class)
        {
            case ClassValue.XMotorizedClass:
            case ClassValue.XSoftHalfClass:
            case ClassValue.XArmoredCarClass:
            case ClassValue.XHardHalfClass:
            case ClassValue.XTrackedClass:
            case ClassValue.XHelicopterClass:
                return true;
            default:
                return false;
        }
    }
    /// <summary>
    /// Infantry, paratroops and commandos always count. Engineers and recon count only when
    /// StrengthOf measures them in men, so a bridgelaying engineer, or recon on a hard class or
    /// helicopter, is not infantry.
    /// </summary>
    public bool IsInfantry()
    {
        switch(_type)
        {
            case TypeValue.XInfantryType:
            case TypeValue.XParatroopType:
            case TypeValue.XCommandoType:
                return true;
            case TypeValue.XEngineerType:
            case TypeValue.XReconType:
                return StrengthOf() == StrengthValue.XMenStrength;
            default:
                return false;
        }
    }
    /// <summary>
    /// VPoints doubles the score of these horse-class infantry units when Misc.IsOlder() is true.
    /// </summary>
    public bool IsCavalry()
    {
        return IsInfantry() && _class == ClassValue.XHorseClass;
    }
    /// <summary>
    /// HQ and supply units never need fuel, whatever their class. Otherwise only the
    /// muscle-powered, rail and naval classes are exempt, and any other class, XNoClass included,
    /// returns true.
    /// </summary>
    public bool NeedsFuel()
    {
        if(IsHQ())
            return false;
        if(_type == TypeValue.XSupplyType)
            return false;
        switch(_class)
        {
            case ClassValue.XFootClass:
            case ClassValue.XSkiClass:
            case ClassValue.XBicycleClass:
            case ClassValue.XHorseClass:
            case ClassValue.XRailClass:
            case ClassValue.XNavalClass:
                return false;
        }
        return true;
    }
    /// <summary>
    /// Adds this unit into per-StrengthValue totals indexed by the enum's int value, so strength
    /// must be long enough for every value StrengthOf returns. Turret units add 1 regardless of
    /// _strength and do not bump units. Every other unit adds its _strength and counts once; a
    /// 50-man infantry unit, for example, adds 50 to the men slot and 1 to units.
    /// </summary>
    public override void TotalStrength(int[] strength, ref int units)
    {
        StrengthValue value = StrengthOf();
        if(value == StrengthValue.XTurretStrength)
        {
            strength[(int) value]++;
        }
        else
        {
            strength[(int) value] += _strength;
            units++;
        }
    }
    /// <summary>
    /// Decides what the strength number counts. Naval units other than destroyers and battleships
    /// are ships before the type is looked at, and those two types give turrets. For the rest,
    /// artillery on a tracked class counts in vehicles, while the same artillery on a motorized
    /// class counts in guns.
    /// </summary>
    public StrengthValue StrengthOf()
    {
        if(_class == ClassValue.XNavalClass
            && _type != TypeValue.XDestroyerType
            && _type != TypeValue.XBattleshipType)
            return StrengthValue.XShipStrength;

        // Motorized and soft halftrack classes are left out here, unlike in IsVehicle.
        bool is_vehicle = IsHardTarget()
            || _class == ClassValue.XHelicopterClass;

        switch(_type)
        {
            case TypeValue.XHQType:
                return StrengthValue.XMenStrength;
            case TypeValue.XInfantryType:
                return StrengthValue.XMenStrength;
            case TypeValue.XArmorType:
                return StrengthValue.XVehicleStrength; // Vehicle
            case TypeValue.XArtilleryType:
                if(!is_vehicle)
                    return StrengthValue.XGunStrength;
                return StrengthValue.XVehicleStrength; // Vehicle
            case TypeValue.XHvyArtilleryType:
                if(!is_vehicle)
                    return StrengthValue.XGunStrength;
                return StrengthValue.XVehicleStrength; // Vehicle
            case TypeValue.XRocketType:
                if(!is_vehicle)
                    return StrengthValue.XGunStrength; // Gun
                return StrengthValue.XVehicleStrength; // Vehicle
            case TypeValue.XAntiTankType:
                if(!is_vehicle)
                    return StrengthValue.XGunStrength;
                return StrengthValue.XVehicleStrength; // Vehicle
            // Engineers count in vehicles only when IsBridgelaying holds, not from the class
            // alone.
            case TypeValue.XEngineerType:
                if(!IsBridgelaying())
                    return StrengthValue.XMenStrength;
                return StrengthValue.XVehicleStrength; // Vehicle
            case TypeValue.XReconType:
                if(!is_vehicle)
                    return StrengthValue.XMenStrength;
                return StrengthValue.XVehicleStrength; // Vehicle
            // Anti-air alone uses IsVehicle, so anti-air on a motorized or soft halftrack class
            // counts in vehicles, while heavy anti-air there counts in guns.
            case TypeValue.XAntiAirType:
                if(!IsVehicle())
                    return StrengthValue.XGunStrength;
                return StrengthValue.XVehicleStrength; // Vehicle
            case TypeValue.XHvyAntiAirType:
                if(!is_vehicle)
                    return StrengthValue.XGunStrength;
                return StrengthValue.XVehicleStrength; // Vehicle
            case TypeValue.XHeavyWeaponType:
                if(!is_vehicle)
                    return StrengthValue.XMenStrength;
                return StrengthValue.XVehicleStrength; // Vehicle
            case TypeValue.XMortarType:
                if(!is_vehicle)
                    return StrengthValue.XGunStrength;
                return StrengthValue.XVehicleStrength; // Vehicle
            case TypeValue.XMachineGunType:
                return StrengthValue.XMenStrength;
            case TypeValue.XParatroopType:
                return StrengthValue.XMenStrength;
            case TypeValue.XCommandoType:
                return StrengthValue.XMenStrength;
            case TypeValue.XFighterType:
                return StrengthValue.XPlaneStrength; // Plane
            case TypeValue.XBomberType:
                return StrengthValue.XPlaneStrength; // Plane
            case TypeValue.XHvyBomberType:
                return StrengthValue.XPlaneStrength; // Plane
            case TypeValue.XReconAirType:
                return StrengthValue.XPlaneStrength; // Plane
            case TypeValue.XDestroyerType:
                return StrengthValue.XTurretStrength; // Turret
            case TypeValue.XBattleshipType:
                return StrengthValue.XTurretStrength; // Turret
            case TypeValue.XSupplyType:
                return StrengthValue.XVehicleStrength; // Vehicle
            case TypeValue.XGuidedType:
                if(!is_vehicle)
                    return StrengthValue.XGunStrength;
                return StrengthValue.XVehicleStrength; // Vehicle
            case TypeValue.XSiegeGunType:
                return StrengthValue.XGunStrength;
            case TypeValue.XPartisanType:
                return StrengthValue.XMenStrength;
        }
        // XNoType and any type not listed above reach this line.
        return StrengthValue.XNoStrength;
    }
    /// <summary>
    /// Does a linear, case-sensitive search of TypeName, and the matching position becomes the
    /// TypeValue. A name with no match gives XNoType, which Read treats as a bad record.
    /// </summary>
    public TypeValue ToType(string name)
    {
        for(var i = 0; i < NumberTypes; i++)
        {
            if(name == TypeName[i])
                return (TypeValue) i;
        }
        return TypeValue.XNoType;
    }
    /// <summary>
    /// Any value other than XNoType indexes TypeName directly, so it must lie within 0 to
    /// NumberTypes - 1.
    /// </summary>
    public string FromType(TypeValue type)
    {
        if(type == TypeValue.XNoType)
            return "X";
        return TypeName[(int) type];
    }

    /// <summary>
    /// Uses the same scheme as ToType over ClassName and returns XNoClass when nothing matches.
    /// </summary>
    public ClassValue ToClass(string name)
    {
        for(var i = 0; i < NumberClasses; i++)
        {
            if(string.Equals(name, ClassName[i]))
                return (ClassValue) i;
        }
        return ClassValue.XNoClass;
    }
    public string FromClass(ClassValue class_value)
    {
        if(class_value == ClassValue.XNoClass)
            return "X";
        return ClassName[(int) class_value];
    }

    /// <summary>
    /// Maps a formation level to the short prefix that Write puts before the index; unlisted
    /// categories give "X.".
    /// </summary>
    public string FromCategory(CategoryValue category)
    {
	switch(category)
	{
            case CategoryValue.XArmyGroupValue:
                return "AG.";
            case CategoryValue.XArmyValue:
                return "A.";
            case CategoryValue.XCorpsValue:
                return "K.";
            case CategoryValue.XDivisionValue:
                return "D.";
            case CategoryValue.XBrigadeValue:
                return "G.";
            case CategoryValue.XRegimentValue:
                return "R.";
            case CategoryValue.XBattalionValue:
                return "B.";
            case CategoryValue.XCompanyValue:
                return "C.";
            case CategoryValue.XPlatoonValue:
                return "P.";
            case CategoryValue.XKampfgruppe:
                return "KG.";
            case CategoryValue.XCombatCommand:
                return "CC.";
            case CategoryValue.XTaskForce:
                return "TF.";
            default:
                return "X.";
        }
    }
    /// <summary>
    /// Parses the fields after the nation and category that Write puts first, so the caller must
    /// have consumed those already. It reads the index, then the type and class codes, and returns
    /// false at the first unknown code, leaving the fields read so far set. Then it reads the
    /// numbers in the same order Write emits them.
    /// </summary>
    public override bool Read(System.IO.TextReader istr)
    {
        Clash.StreamIO.Read(istr, out _index);

        string str;
        Clash.StreamIO.Read(istr, out str);
        _type = ToType(str);
        if(_type == TypeValue.XNoType)
            return false;

        Clash.StreamIO.Read(istr, out str);
        _class = ToClass(str);
        if(_class == ClassValue.XNoClass)
            return false;

        Clash.StreamIO.Read(istr, out _strength);
        Clash.StreamIO.Read(istr, out _quality);
        Clash.StreamIO.Read(istr, out _hard_attack);
        Clash.StreamIO.Read(istr, out _hard_range);
        Clash.StreamIO.Read(istr, out _hard_min);
        Clash.StreamIO.Read(istr, out _soft_attack);
        Clash.StreamIO.Read(istr, out _soft_range);
        Clash.StreamIO.Read(istr, out _soft_min);
        Clash.StreamIO.Read(istr, out _aa_attack);
        Clash.StreamIO.Read(istr, out _aa_range);
        Clash.StreamIO.Read(istr, out _aa_min);
        Clash.StreamIO.Read(istr, out _defense);
        Clash.StreamIO.Read(istr, out _assault);
        Clash.StreamIO.Read(istr, out _speed);
        Clash.StreamIO.Read(istr, out _flags);

        // use the '.' for reading
        istr.Read();
        // The rest of the line, after the one character consumed above, holds "name, component",
        // which SplitName divides at the first comma.
        _name = istr.ReadLine();
        SplitName(ref _name, ref _component);

        // A blank component is replaced by XBlankName, the same rule SetComponent applies.
        if(Clash.Misc.IsWhiteSpace(_component))
            _component = XBlankName;

        // Adds every numeric field plus the flags and index into a shared running total; type,
        // class, name and component are not included. The uint flags are cast to int before the
        // sum.
        OB.XCheckSum += _strength + _quality +
            _hard_attack + _hard_range + _hard_min +
            _soft_attack + _soft_range + _soft_min +
            _aa_attack + _aa_range + _aa_min +
            _defense + _assault + _speed + (int) _flags + _index;
        return true;
    }
    /// <summary>
    /// Splits first at its first comma. first keeps the text before the comma with trailing
    /// whitespace removed, and second gets the text after it with leading whitespace skipped. For
    /// "Alpha ,  Bravo", first becomes "Alpha" and second "Bravo", and any later commas stay in
    /// second. With no comma, first is left as is and second is empty.
    /// </summary>
    private static void SplitName(ref string first, ref string second)
    {
        var index = first.IndexOf(',');
        if(index == -1)
        {
            second = "";
        }
        else
        {
            var second_index = index + 1;
            while(second_index < first.Length && char.IsWhiteSpace(first[second_index]))
                second_index += 1;
            second = first.Substring(second_index, first.Length - second_index);
            // The index != 0 test stops the trim at the start of the string when everything before
            // the comma is whitespace.
            while(index != 0 && char.IsWhiteSpace(first[index - 1]))
                index -= 1;
            first = first.Substring(0, index);
        }
    }
    /// <summary>
    /// Emits one line in the layout Read expects, after margin indentation. The nation code appears
    /// only for a top-level unit or one whose nation differs from its parent's, so nested units
    /// inherit it. Fields are space-separated, and name and component are joined by ", " so
    /// SplitName can part them on reading.
    /// </summary>
    public override void Write(System.IO.TextWriter ostr, int margin)
    {
	Item.Indent(ostr, margin);  

        if(_up == null || _up.Nation != _nation)
            ostr.Write(Item.FromNation(_nation));

        ostr.Write(' ');
	ostr.Write(FromCategory(_category));
	ostr.Write(' ');
	ostr.Write(_index);

	ostr.Write(' ');
	ostr.Write(FromType(_type));
	ostr.Write(' ');
	ostr.Write(FromClass(_class));

	ostr.Write(' ');
	ostr.Write(_strength);
	ostr.Write(' ');
	ostr.Write(_quality);

	ostr.Write(' ');
	ostr.Write(_hard_attack);
	ostr.Write(' ');
	ostr.Write(_hard_range);
	ostr.Write(' ');
	ostr.Write(_hard_min);

	ostr.Write(' ');
	ostr.Write(_soft_attack);
	ostr.Write(' ');
	ostr.Write(_soft_range);
	ostr.Write(' ');
	ostr.Write(_soft_min);

	ostr.Write(' ');
	ostr.Write(_aa_attack);
	ostr.Write(' ');
	ostr.Write(_aa_range);
	ostr.Write(' ');
	ostr.Write(_aa_min);

	ostr.Write(' ');
	ostr.Write(_defense);
	ostr.Write(' ');
	ostr.Write(_assault);
	ostr.Write(' ');
	ostr.Write(_speed);
	ostr.Write(' ');
	ostr.Write(_flags);

	ostr.Write(' ');
	ostr.Write(_name);
	ostr.Write(", ");
	ostr.WriteLine(_component);
    }
    /// <summary>
    /// Applies the same blank-to-XBlankName rule as Read; the Component property setter, by
    /// contrast, stores any value unchanged.
    /// </summary>
    public void SetComponent(string component)
    {
        if(Clash.Misc.IsWhiteSpace(component))
            _component = XBlankName;
        else
            _component = component;
    }
    /// <summary>
    /// Only foot, ski and bicycle classes qualify for light bridges.
    /// </summary>
    public bool CanLightBridge()
    {
        switch(_class)
        {
            case ClassValue.XFootClass:
            case ClassValue.XSkiClass:
            case ClassValue.XBicycleClass:
                return true;
        }
        return false;
    }
    /// <summary>
    /// Every class except the three hard land classes qualifies, naval and XNoClass included.
    /// </summary>
    public bool CanMediumBridge()
    {
        switch(_class)
        {
            case ClassValue.XArmoredCarClass:
            case ClassValue.XHardHalfClass:
            case ClassValue.XTrackedClass:
                return false;
        }
        return true;
    }
    /// <summary>
    /// An anti-tank unit is towed when MustTravel holds, which for this type means its class is not
    /// hard.
    /// </summary>
    public bool IsTowedAT()
    {
        return _type == TypeValue.XAntiTankType && MustTravel();
    }
    public bool IsHeavyAA()
    {
        return _type == TypeValue.XHvyAntiAirType && MustTravel();
    }
    public bool IsAirUnit()
    {
        switch(_type)
        {
            case TypeValue.XFighterType:
            case TypeValue.XBomberType:
            case TypeValue.XHvyBomberType:
            case TypeValue.XReconAirType:
                return true;
        }
        return false;
    }
    /// <summary>
    /// Foot units can always be ferried. Ski, bicycle and horse units can only when counted in men,
    /// and every other class never can.
    /// </summary>
    public bool CanBeFerried()
    {
        switch(_class)
        {
            case ClassValue.XFootClass:
                return true;
            case ClassValue.XSkiClass:
            case ClassValue.XBicycleClass:
            case ClassValue.XHorseClass:
                return StrengthOf() == StrengthValue.XMenStrength;
        }
        return false;
    }
    /// <summary>
    /// Only companies and platoons can be combined.
    /// </summary>
    public bool CanCombine()
    {
	return _category == CategoryValue.XCompanyValue
	    || _category == CategoryValue.XPlatoonValue;
    }
    /// <summary>
    /// The overload also requires the same parent item, component and quality. Only this unit's
    /// category is checked, not that of the unit argument.
    /// </summary>
    public bool CanCombine(UnitItem unit)
    {
	return CanCombine() && unit.Up == Up && unit.Component == Component
	    && unit.Quality == Quality;
    }
    /// <summary>
    /// Only heavy bombers and recon aircraft fly high.
    /// </summary>
    public bool IsHighFlying()
    {
	switch(_type)
	{
            case TypeValue.XHvyBomberType:
            case TypeValue.XReconAirType:
                return true;
        }
	return false;
    }
    /// <summary>
    /// Artillery, heavy artillery, anti-tank and heavy anti-air must travel unless on a hard class,
    /// and siege guns always must. Machine guns must only when Misc.IsOlder() is true, and all
    /// other types never do.
    /// </summary>
    public bool MustTravel()
    {
	switch(_type)
	{
            case TypeValue.XArtilleryType:
            case TypeValue.XHvyArtilleryType:
            case TypeValue.XAntiTankType:
            case TypeValue.XHvyAntiAirType:
                return !IsHardTarget();
            case TypeValue.XSiegeGunType:
                return true;
            case TypeValue.XMachineGunType:
                return Misc.IsOlder();
        }
	return false;
    }
    /// <summary>
    /// The types listed here prefer hard targets regardless of class or attack values.
    /// </summary>
    public bool ShouldFireHard()
    {
        switch(_type)
        {
            case TypeValue.XArmorType:
            case TypeValue.XAntiTankType:
            case TypeValue.XHvyAntiAirType:
            case TypeValue.XGuidedType:
                return true;
        }
	return false;
    }

    /// <summary>
    /// True when any of the three firepower values is non-zero, and negative values count too.
    /// </summary>
    public bool IsAttack()
    {
        return HardAttack != 0 || SoftAttack != 0 || AAAttack != 0;
    }
    /// <summary>
    /// Sums the attack, defense, assault and movement values, halving hard and soft range and
    /// taking a fifth of speed, all with integer division, then divides the total by 6. For
    /// example, hard 10, range 4, soft 8, range 3, AA 0, AA range 1, defense 5, assault 3 and speed
    /// 20 give 10+2+8+1+0+1+5+3+4 = 34, and 34/6 = 5.
    /// </summary>
    public int VPoints()
    {
        int value = HardAttack + (HardRange / 2)
            + SoftAttack + (SoftRange / 2)
            + AAAttack + AARange + Defense + this.Assault + (Speed / 5);
        value /= 6;
        // Quality and ability bonuses are added next; with quality 5 and indirect fire, the
        // example reaches 5+5+2 = 12.
        value += _quality; // 3 or 5 advantage
        if(HasFlag(XIndirectFire)) value += 2;
        if(HasFlag(XMineClearing)) value += 2;
        if(HasFlag(XAmphibious)) value += 2;
        if(HasFlag(XParadrop)) value += 4;
        if(HasFlag(XBridgeEng)) value += 6;

        if(Class == ClassValue.XHelicopterClass) value += XMenEquivalent;
        if(HasFlag(XHasTIS)) value += XMenEquivalent;
        if(IsHQ()) value += XMenEquivalent;

        // Single-use naval units keep a tenth of the score, so 12 drops to 1; the cavalry doubling
        // is applied after this.
        if(Class == ClassValue.XNavalClass && HasFlag(XSingleUse))
            value /= XMenEquivalent;

        if(Misc.IsOlder() && IsCavalry())
            value *= 2;
        // A result of 0 is raised to 1, so a unit scores at least 1 unless the sum goes negative.
        if(value == 0)
            value = 1;
        return value;
    }
    /// <summary>
    /// Infantry-like types, armor and partisans are always front line. Artillery and heavy weapons
    /// are front line only on a hard class without indirect fire.
    /// </summary>
    public bool IsFrontLine()
    {
        switch(_type)
        {
            case TypeValue.XInfantryType:
            case TypeValue.XArmorType:
            case TypeValue.XParatroopType:
            case TypeValue.XCommandoType:
                return true;
            case TypeValue.XArtilleryType:
            case TypeValue.XHeavyWeaponType:
                return IsHardTarget() && !HasFlag(XIndirectFire);
            case TypeValue.XPartisanType:
                return true;
        }
        return false;
    }
    /// <summary>
    /// This is wider than IsFrontLine: every type may be front line except HQ and supply, and the
    /// four fire-support types qualify only without XIndirectFire.
    /// </summary>
    public bool CanBeFrontLine()
    {
        switch(_type)
        {
            case TypeValue.XHQType:
            case TypeValue.XSupplyType:
                return false;
            case TypeValue.XArtilleryType:
            case TypeValue.XHvyArtilleryType:
            case TypeValue.XRocketType:
            case TypeValue.XHeavyWeaponType:
                return !HasFlag(XIndirectFire);
        }
        return true;
    }
    /// <summary>
    /// Gives the display name for a type. Commandos are named by era, with Misc.IsModern() checked
    /// before Misc.IsOlder().
    /// </summary>
    public static string TypeString(TypeValue type)
    {
        switch(type)
        {
            case TypeValue.XHQType:
                return MsgHQ;
            case TypeValue.XInfantryType:
                return MsgInfantry;
            case TypeValue.XArmorType:
                return MsgArmor;
            case TypeValue.XArtilleryType:
                return MsgArtillery;
            case TypeValue.XHvyArtilleryType:
                return MsgHvyArtillery;
            case TypeValue.XRocketType:
                return MsgRocket;
            case TypeValue.XAntiTankType:
                return MsgAntiTank;
            case TypeValue.XEngineerType:
                return MsgEngineer;
            case TypeValue.XReconType:
                return MsgRecon;
            case TypeValue.XAntiAirType:
                return MsgAntiAir;
            case TypeValue.XHvyAntiAirType:
                return MsgHvyAntiAir;
            case TypeValue.XHeavyWeaponType:
                return MsgHeavyWeapon;
            case TypeValue.XMortarType:
                return MsgMortar;
            case TypeValue.XMachineGunType:
                return MsgMachineGun;
            case TypeValue.XParatroopType:
                return MsgParatroop;
            case TypeValue.XCommandoType:
                if(Misc.IsModern())
                    return MsgSpecialForces;
                if(Misc.IsOlder())
                    return MsgAssaultInf;
                return MsgCommando;
            case TypeValue.XFighterType:
                return MsgFighter;
            case TypeValue.XBomberType:
                return MsgBomber;
            case TypeValue.XHvyBomberType:
                return MsgHvyBomber;
            case TypeValue.XReconAirType:
                return MsgReconAir;
            case TypeValue.XDestroyerType:
                return MsgDestroyer;
            case TypeValue.XBattleshipType:
                return MsgBattleship;
            case TypeValue.XSupplyType:
                return MsgSupply;
            case TypeValue.XGuidedType:
                return MsgGuidedMissile;
            case TypeValue.XSiegeGunType:
                return MsgSiegeGun;
            case TypeValue.XPartisanType:
                return MsgPartisan;
            default:
                break;
        }
        return MsgUnknown;
    }
    public static string ClassString(ClassValue class_value)
    {
        switch(class_value)
        {
            case ClassValue.XFootClass:
                return MsgFoot;
            case ClassValue.XSkiClass:
                return MsgSki;
            case ClassValue.XBicycleClass:
                return MsgBicycle;
            case ClassValue.XHorseClass:
                return MsgHorse;
            case ClassValue.XMotorcycleClass:
                return MsgMotorcycle;
            case ClassValue.XMotorizedClass:
                return MsgMotorized;
            case ClassValue.XArmoredCarClass:
                return MsgArmoredCar;
            case ClassValue.XSoftHalfClass:
                return MsgSoftHalf;
            case ClassValue.XHardHalfClass:
                return MsgHardHalf;
            case ClassValue.XTrackedClass:
                return MsgTracked;
            case ClassValue.XRailClass:
                return MsgRail;
            case ClassValue.XAircraftClass:
                return MsgAircraft;
            case ClassValue.XNavalClass:
                return MsgNaval;
            case ClassValue.XHelicopterClass:
                return MsgHelicopter;
            default:
                break;
        }
        return MsgUnknown;
    }
    /// <summary>
    /// flag is a bit index, not a mask: it is shifted into a mask and matched, so 2 gives "Amphib".
    /// Indices with no case give "?".
    /// </summary>
    public static string FlagString(uint flag)
    {
        switch(1u << (int) flag)
        {
            case XIndirectFire:    return MsgIF;
            case XMineClearing:    return MsgMine;
            case XAmphibious:      return MsgAmphib;
            case XParadrop:        return MsgPara;
            case XBridgeEng:       return MsgBridge;
            case XSingleUse:       return MsgSingle;
            case XJetAircraft:     return MsgJet;
            case XCanWMD:          return MsgWMD;
            case XNightFlying:     return MsgNightFlying;
            case XDeception:       return MsgDeception;
            case XHasTIS:          return MsgTIS;
            case XDemolition:      return MsgDemolition;
            case XLowReliability:  return MsgLowReliability;
            case XUnmanned:        return MsgUnmanned;
        }
        return "?";
    }
    /// <summary>
    /// Gives the long description for a bit index, using the same shifting as FlagString; unmatched
    /// indices give an empty string.
    /// </summary>
    public static string FlagDesc(uint flag)
    {
        switch(1u << (int) flag)
        {
            case XIndirectFire:    return MsgCanIF;
            case XMineClearing:    return MsgCanMine;
            case XAmphibious:      return MsgCanAmphib;
            case XParadrop:        return MsgCanPara;
            case XBridgeEng:       return MsgCanBridge;
            case XSingleUse:       return MsgSingleUse;
            case XJetAircraft:     return MsgJetAircraft;
            case XCanWMD:          return MsgCanWMD;
            case XNightFlying:     return MsgCanNightFly;
            case XDeception:       return MsgIsDeception;
            case XHasTIS:          return MsgHasTIS;
            case XDemolition:      return MsgIsDemolition;
            case XLowReliability:  return MsgIsLowReliability;
            case XUnmanned:        return MsgIsUnmanned;
        }
        return "";
    }

    /// <summary>
    /// Guided missiles counted in guns are labelled as launchers; every other unit falls through to
    /// the StrengthValue overload.
    /// </summary>
    public static string StrengthString(UnitItem unit, int number, bool fow)
    {
        if(unit.Type == TypeValue.XGuidedType 
            && unit.StrengthOf() == StrengthValue.XGunStrength)
        {
            if(number == 1 && !fow)
                return MsgLauncher;
            return MsgLaunchers;
        }
        return StrengthString(unit.StrengthOf(), number, fow);
    }
    /// <summary>
    /// Returns the singular label only for exactly 1 with fow false, while 0, negatives and fow all
    /// give the plural. An unmatched value gives "Unknown".
    /// </summary>
    public static string StrengthString(StrengthValue strength, int number, bool fow = false)
    {
        switch(strength)
        {
            case StrengthValue.XMenStrength:
                if(number != 1 || fow)
                    return MsgMen;
                return MsgMan;
            case StrengthValue.XGunStrength:
                if(number != 1 || fow)
                    return MsgGuns;
                return MsgGun;
            case StrengthValue.XVehicleStrength:
                if(number != 1 || fow)
                    return MsgVehicles;
                return MsgVehicle;
            case StrengthValue.XPlaneStrength:
                if(number != 1 || fow)
                    return MsgPlanes;
                return MsgPlane;
            case StrengthValue.XTurretStrength:
                if(number != 1 || fow)
                    return MsgTurrets;
                return MsgTurret;
            case StrengthValue.XShipStrength:
                if(number != 1 || fow)
                    return MsgShips;
                return MsgShip;
        }
        return MsgUnknown;
    }
    /// <summary>
    /// This is the lower-case form, with the same count rule but no fow argument; an unmatched
    /// value still returns the capitalised "Unknown".
    /// </summary>
    public static string StrengthStringLC(StrengthValue strength, int number)
    {
        switch(strength)
        {
            case StrengthValue.XMenStrength:
                if(number != 1)
                    return MsgMenLC;
                return MsgManLC;
            case StrengthValue.XGunStrength:
                if(number != 1)
                    return MsgGunsLC;
                return MsgGunLC;
            case StrengthValue.XVehicleStrength:
                if(number != 1)
                    return MsgVehiclesLC;
                return MsgVehicleLC;
            case StrengthValue.XPlaneStrength:
                if(number != 1)
                    return MsgPlanesLC;
                return MsgPlaneLC;
            case StrengthValue.XTurretStrength:
                if(number != 1)
                    return MsgTurretsLC;
                return MsgTurretLC;
            case StrengthValue.XShipStrength:
                if(number != 1)
                    return MsgShipsLC;
                return MsgShipLC;
        }
        return MsgUnknown;
    }
}
