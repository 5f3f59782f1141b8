/// <summary>
/// The alignment of text within a region or rectangle.
/// </summary>
public enum AlignValue
{
    /// <summary>
    /// Members take the implicit values 0, 1 and 2 in declaration order.
    /// </summary>
    LeftAlign,
    CenterAlign,
    RightAlign
}

/// <summary>
/// Represents the side of the conflict.
/// </summary>
public enum SideValue
{
    /// <summary>
    /// Unknown or not set.
    /// </summary>
    XNoSide = -1,

    /// <summary>
    /// The Allied force.
    /// </summary>
    XAlliedSide,

    /// <summary>
    /// The Axis force.
    /// </summary>
    XAxisSide
};

/// <summary>
/// Represents the nations.
/// </summary>
public enum NationValue
{
    /// <summary>
    /// Because the sentinel is -1, a zero-initialized NationValue is XGermanyNation, not XNoNation,
    /// so "no nation" must be assigned explicitly, as Objective.Clear does.
    /// </summary>
    XNoNation = -1,

    XGermanyNation,         /// 0
    XItalyNation,           /// 1
    XRumaniaNation,         /// 2
    XHungaryNation,         /// 3
    XFinlandNation,         /// 4
    XRussiaNation,          /// 5
    XPolandNation,          /// 6
    XNorwayNation,          /// 7
    XBritainNation,         /// 8
    XFranceNation,          /// 9
    XNetherlandsNation,    /// 10
    XBelgiumNation,        /// 11
    XFrenchVichyNation,    /// 12
    XGreeceNation,         /// 13
    XYugoslaviaNation,     /// 14
    XUSNation,             /// 15
    XItalyAlliedNation,    /// 16
    XRumaniaAlliedNation,  /// 17
    XFrenchFreeNation,     /// 18

    XGermanySSNation,      /// 19
    XRussianGuardsNation,  /// 20
    XUSABNation,           /// 21
    XBritainABNation,      /// 22
    XCanadaNation,         /// 23
    XCommonwealthNation,   /// 24
    XEgyptNation,          /// 25
    XIsraelNation,         /// 26
    XIraqNation,           /// 27
    XKuwaitNation,         /// 28
    XRepGuardNation,       /// 29
    XSyriaNation,          /// 30
    XJordanNation,         /// 31
    XWestGerNation,        /// 32
    XEastGerNation,        /// 33
    XSouthKorNation,       /// 34
    XNorthKorNation,       /// 35
    XLuftwaffeNation,      /// 36
    XNATONation,           /// 37
    XWarsawPactNation,     /// 38
    XCzechoslovakiaNation, /// 39
    XAustriaNation,        /// 40
    XDenmarkNation,        /// 41
    XChinaNation,          /// 42
    XTaiwanNation,         /// 43
    XIranNation,           /// 44
    XIranGuardNation,      /// 45

    XAustroHungarianNation,/// 46
    XJapanNation,          /// 47
    XUSMarineNation,       /// 48

    XSlovakiaNation,      /// 49

    XNKVDNation,          /// 50

    XSouthVietnameseNation, /// 51
    XVietnamMarinesNation, /// 52

    /// <summary>
    /// The trailing comma is legal in C#. A member appended after it would take 54 without shifting
    /// any existing number.
    /// </summary>
    XNorthVietnameseNation, /// 53
}

/// <summary>
/// Represents the classification of soldiers and units.
/// </summary>
public enum TypeValue
{
    /// <summary>
    /// The -1 sentinel lets real types start at 0, but default(TypeValue) is XHQType, not XNoType.
    /// </summary>
    XNoType = -1,

    XHQType,              // 0
    XInfantryType,        // 1
    XArmorType,           // 2
    XArtilleryType,       // 3
    XHvyArtilleryType,    // 4
    XRocketType,          // 5

    XAntiTankType,        // 6

    XEngineerType,        // 7
    XReconType,           // 8
    XAntiAirType,         // 9
    XHvyAntiAirType,      // 10
    XHeavyWeaponType,     // 11
    XMortarType,          // 12
    XMachineGunType,      // 13

    XParatroopType,       // 14
    XCommandoType,        // 15
    XFighterType,         // 16
    XBomberType,          // 17
    XHvyBomberType,       // 18
    XReconAirType,        // 19
    XDestroyerType,       // 20
    XBattleshipType,      // 21
    XSupplyType,          // 22
    XGuidedType,          // 23
    XSiegeGunType,        // 24
    XPartisanType         // 25
}

public enum ConditionValue
{
    /// <summary>
    /// Values run 0 through 4, so XNormalCond is the zero default.
    /// </summary>
    XNormalCond,
    XSoftCond,
    XMudCond,
    XSnowCond,
    XFrozenCond
}

public enum ClassValue
{
    /// <summary>
    /// The -1 sentinel keeps XFootClass at 0, which is also default(ClassValue).
    /// </summary>
    XNoClass = -1,
    XFootClass,   // 0
    XSkiClass,    // 1
    XBicycleClass,// 2
    XHorseClass,  // 3
    XMotorcycleClass, // 4
    XMotorizedClass, // 5
    XSoftHalfClass, // 6

    XArmoredCarClass, // 7
    XHardHalfClass,   // 8
    XTrackedClass,    // 9

    XRailClass,       // 10

    XAircraftClass,   // 11

    XNavalClass,      // 12

    XHelicopterClass  // 13
}

public enum Terrain
{
    /// <summary>
    /// There is no sentinel. The twenty members run 0 through 19, and XClearHex is the zero
    /// default.
    /// </summary>
    XClearHex,
    XWaterHex,
    XFieldHex,
    XBrushHex,
    XVineyardHex,
    XOrchardHex,
    XForestHex,
    XMarshHex,
    XSwampHex,
    XJungleHex,
    XBeachHex,
    XBrokenHex,
    XSandHex,
    XRoughHex,
    XBocageHex,
    XVillageHex,
    XTownHex,
    XCityHex,
    XIndustrialHex,
    XImpassHex
}

public enum PhaseValue
{
    /// <summary>
    /// Values run 0 through 3 in declaration order.
    /// </summary>
    XMovePhase,
    XDefFirePhase,
    XOffFirePhase,
    XAssaultPhase
}

public enum StrengthValue
{
    /// <summary>
    /// Real members run 0 through 5 after the -1 sentinel.
    /// </summary>
    XNoStrength = -1,
    XMenStrength,
    XGunStrength,
    XVehicleStrength,
    XPlaneStrength,
    XTurretStrength,
    XShipStrength
}

public enum LossValue
{
    /// <summary>
    /// XNoLoss is pinned at 0, so it is the default value and the other losses count up from 1 to
    /// 4.
    /// </summary>
    XNoLoss = 0,
    XFatigueLoss,
    XDisruptLoss,
    XBrokenLoss,
    XElimLoss
}

public enum FatigueValue
{
    XLowFatigue,
    XMedFatigue,
    XHighFatigue
}

public enum HighlightValue
{
    /// <summary>
    /// After the -1 sentinel, the nineteen highlights take 0 through 18, so default(HighlightValue)
    /// is XSpottedHigh.
    /// </summary>
    XNoHigh = -1,

    XSpottedHigh,
    XUsedHigh,
    XDisruptedHigh,
    XHQHigh,
    XEngHigh,
    XStrengthHigh,
    XFixedHigh,
    XIsolatedHigh,
    XOrgHigh,
    XLowAmmoHigh,
    XFatiguedHigh,
    XDetachedHigh,
    XRangeHigh,
    XOwnerHigh,
    XRoadHigh,

    XSingleHigh,
    XArtSpotHigh,

    XUnitHigh,
    XTravelHigh
}

public enum ProcDir
{
    /// <summary>
    /// Eight members, 0 through 7, covering each corner paired with a first axis.
    /// </summary>
    XTopLeft,
    XTopRight,
    XBottomLeft,
    XBottomRight,
    XLeftTop,
    XRightTop,
    XLeftBottom,
    XRightBottom
}

public enum DeployMode
{
    /// <summary>
    /// XNoDeploy is 0 and therefore the default.
    /// </summary>
    XNoDeploy,
    XAttackDeploy,
    XDefendDeploy
}

/// <summary>
/// A direction defining which hex you are transitioning into/out of.
/// </summary>
/// <remarks>
/// Directions are six-way. The values of each direction are
/// one-hot so they can be combined using a bitwise operator.
/// </remarks>
public enum DirectionValue
{
    /// <summary>
    /// Combining bits gives masks such as UpDir | DownDir = 0x9. NoDir, 0x40, lies outside the six
    /// direction bits, and default(DirectionValue) is 0, which names no member. AIBridgeCommand
    /// writes NoDir as 64.
    /// </summary>
    UpDir = 0x1,
    UpRightDir = 0x2,
    DownRightDir = 0x4,
    DownDir = 0x8,
    DownLeftDir = 0x10,
    UpLeftDir = 0x20,
    NoDir = 0x40
}

public enum AIControl
{
    /// <summary>
    /// XAIManual is 0, so it is the default.
    /// </summary>
    XAIManual,

    XAIAuto
}

public enum RegionValue
{
    /// <summary>
    /// Values 0 through 2, with XDefaultRegion as the zero default.
    /// </summary>
    XDefaultRegion,
    XTropicalRegion,
    XDesertRegion
}

public enum MarchPass
{
    /// <summary>
    /// Six members, 0 through 5, with XDoneMarch last.
    /// </summary>
    XAdvanceMarch,
    XMainMarch,
    XSupportMarch,
    XArtilleryMarch,
    XHvyArtilleryMarch,
    XDoneMarch
}

public enum SearchState
{
    /// <summary>
    /// Values 0 through 2, so a zero-initialized state is NotSearched.
    /// </summary>
    NotSearched,
    IsSearched,
    DoneSearched
}

public enum CategoryValue
{
    /// <summary>
    /// Real categories run 0 through 11 after the -1 sentinel.
    /// </summary>
    XNoCategory = -1,
    XArmyGroupValue,
    XArmyValue,
    XCorpsValue,
    XDivisionValue,
    XBrigadeValue,
    XRegimentValue,
    XBattalionValue,
    XCompanyValue,
    XPlatoonValue,
    XKampfgruppe,
    XCombatCommand,
    XTaskForce
}

public enum HexSide
{
    /// <summary>
    /// Real hexside features run 0 through 16 after the -1 sentinel.
    /// </summary>
    XNoHexSide = -1,
    XTrailSide,
    XSecRoadSide,
    XPrimRoadSide,
    XRailSide,
    XStreamSide,
    XGullySide,
    XCanalSide,
    XRiverSide,
    XFordSide,
    XLtBridgeSide,
    XMedBridgeSide,
    XHvyBridgeSide,
    XDuneSide,
    XEmbankSide,
    XDikeSide,
    XEscarpSide,
    XCliffSide
}

public enum AIFireMode
{
    /// <summary>
    /// Values 0 through 2 in declaration order.
    /// </summary>
    XIndirectFireMode,
    XPrepFireMode,
    XFinalFireMode
}

public enum AltFireValue
{
    /// <summary>
    /// XNormalFire is 0 and the default.
    /// </summary>
    XNormalFire,
    XPersistentFire,
    XNonPersistFire,
    XNukeFire,
    XMineFire
}

public enum AIBridgeValue
{
    /// <summary>
    /// AIBridgeCommand stores this as an integer, and its default XBuildBridge is written as 0.
    /// </summary>
    XBuildBridge,
    XUnbuildBridge,
    XDamageBridge
}

public enum SpottedValue
{
    /// <summary>
    /// Three values, with SpottedUnknown as 2 and SpottedNo as the zero default.
    /// </summary>
    SpottedNo,
    SpottedYes,
    SpottedUnknown
}

public enum LabelType
{
    /// <summary>
    /// PlainLabel is 0 and the default.
    /// </summary>
    PlainLabel,
    WaterLabel,
    ForestLabel
}
