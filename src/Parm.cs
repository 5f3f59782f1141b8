/// <summary>
/// The flag names that move.cs uses, each the existing constant of the same meaning: counter
/// flags (_flags, _xflags as w_, _scratch as w_), hex flags, unit flags (x_) and reinforcement flags.
/// </summary>
public static class Parm
{
	//	Hex flags, under their own names
	public const uint XTrenchHex = Units.XTrenchHex;
	public const uint XBunkerHex = Units.XBunkerHex;
	public const uint XRubbleHex = Units.XRubbleHex;
	public const uint XVacatedHex = Units.XVacatedHex;
	public const uint XPenetratedHex = Units.XPenetratedHex;
	public const uint XRailDamageHex = Units.XRailDamageHex;
	public const uint XBridgeDamageHex = Units.XBridgeDamageHex;
	public const uint XImpassibleHex = Units.XImpassibleHex;
	public const uint XClearedHex = Units.XClearedHex;
	public const uint XPersistentHex = Units.XPersistentHex;
	public const uint XWiredBridgeHex = Units.XWiredBridgeHex;
	public const uint XDemolitionHex = Units.XDemolitionHex;
	public const uint XFortHex = Units.XFortHex;
	public const uint XPlottedAxisHex = Units.XPlottedAxisHex;
	public const uint XNonPersistHex = Units.XNonPersistHex;
	public const uint XRadiationHex = Units.XRadiationHex;
	//	Minefield densities, lightest first as AirMine tests them
	public const uint XHeavyHex = Units.XMine1Hex;
	public const uint XRight = Units.XMine2Hex;
	public const uint XLight = Units.XMine3Hex;
	public const uint x_XMinMask = Units.XLandMineFlags;
	public const uint x_XRevealMask = Units.XMineFlags;
	public const uint x_XRailMask = Units.XRailDamageHex;

	//	Counter flags
	public const uint XMoved = Counter.XHasMoved;
	public const uint XHidden = Counter.XDisrupted;
	public const uint XFixed = Counter.XFixed;
	public const uint XFlewHelicopter = Counter.XActive;
	public const uint XValRubbleXVST = Counter.XDustCheck;
	public const uint XValDigging = Counter.XStockpiled;
	public const uint XValHQCost = Counter.XHasBeenSent;
	public const uint XFriendlyFlight = Counter.XRailMode;
	public const uint XValHasStackFacing = Counter.XIsFacing;
	public const uint XMustSetupBattle = Counter.XSettingUp;
	public const uint XOnFoot = Counter.XOnFoot;
	public const uint w_XChosen = Counter.XXPatrolling;
	public const uint w_XAbandoned = Counter.XXNoBridge;
	public const uint w_XBridgeComplete = Counter.XAttacking;
	public const uint w_XJumped = Counter.XHasJumped;

	//	Unit flags
	public const uint x_XBigRad = UnitItem.XDemolition;
	public const uint x_XSmallRad = UnitItem.XMineClearing;
	public const uint x_XManualMine = UnitItem.XMineClearing;
	public const uint x_XAmphibious = UnitItem.XAmphibious;
	public const uint x_XBridgeEng = UnitItem.XBridgeEng;

	//	Reinforcement flags
	public const uint XPlane = Reinforce.XParaReinf;
	public const uint XGlider = Reinforce.XGliderReinf;
	public const uint XShallow = Reinforce.XAmphibReinf;
	public const uint XInfiltrate = Reinforce.XInfiltrationReinf;
}
