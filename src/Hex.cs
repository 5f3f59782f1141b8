/*
 * Holds the state of one map hex and the text codes used to save hex data. The state is a terrain
 * type, an elevation and one DirectionSet per hex side. SideAdd keeps the side sets consistent
 * within groups of related sides. The static helpers turn terrain and elevation into single
 * characters and back, one character per value, and give names for terrain and side indices.
 * TerrainRead and TerrainWrite are inverses, and so are ElevationRead and ElevationWrite. Every
 * side and terrain lookup indexes an array by the enum's numeric value, so each array's order must
 * follow that enum.
 */
using System;
using System.IO;

public class Hex {
  public const int NumberTerrain = 20;
  public const int NumberSides = 17;

  /// <summary>
  /// The dirs array already exists from its field initializer before this body runs, so the loop
  /// only fills all 17 slots with new DirectionSet(0). A new hex is clear terrain at elevation 0.
  /// </summary>
  public Hex() {
    ground = Terrain.XClearHex;
    elevation = 0; /* ground level */

    for (int i=0; i<NumberSides; i++) {
      dirs[i] = new DirectionSet(0);
    }
  }

  /* Attributes for single hex: ground */

  public Terrain Ground {
    get {
      return ground;
    }

    set {
      this.ground = value;
    }
  }

  /* Attributes for single hex: elevation */

  public int Elevation {
    get {
      return elevation;
    }

    set {
      this.elevation = value;
    }
  }

  /* Attributes for single hex: sides */

  public DirectionSet Sides(HexSide side) {
    // Every side method indexes dirs by the HexSide's numeric value, so that value must lie in
    // 0..16 (NumberSides - 1).
    return dirs[(int) side];
  }

  public void SidesSet(DirectionSet dirs, HexSide side) {
    // Replaces the whole set for one side and skips the same-group clearing that SideAdd does.
    this.dirs[(int) side] = dirs;
  }

  public void SideAdd(DirectionValue dir, HexSide side) {
    /* Remove redundant directions */
    int[] groups = {0,0,0,0,1,1,1,1,2,2,2,2,3,3,3,3,3};

    // The groups table puts side indices 0-3, 4-7, 8-11 and 12-16 into four groups. Adding dir
    // first removes it from every side in the target's group, the target included, so a direction
    // sits on at most one side per group. For example, adding to side 5 clears dir from sides 4 to
    // 7 and then adds it to 5.
    for (int i=0; i<NumberSides; i++) {
      if (groups[i]==groups[(int) side]) {
	dirs[i].Delete(dir);
      }
    }

    dirs[(int) side].Add(dir);
  }

  public void SideDelete(DirectionValue dir, HexSide side) {
    dirs[(int) side].Delete(dir);
  }

  /* Map to and from terrain type */

  public static Terrain TerrainRead(TextReader istr) {
    // Consumes exactly one character. End of stream (Read returns -1) and any character other than
    // ' ' or 'a'..'r' both give XImpassHex.
    int ch = istr.Read();
    if (ch <0) return Terrain.XImpassHex;

    switch ((char) ch) {
    case ' ' :
      return Terrain.XClearHex;
    case 'a':
      return Terrain.XWaterHex;
    case 'b' :
      return Terrain.XFieldHex;
    case 'c' :
      return Terrain.XBrushHex;
    case 'd' :
      return Terrain.XVineyardHex;
    case 'e' :
      return Terrain.XOrchardHex;
    case 'f' :
      return Terrain.XForestHex;
    case 'g' :
      return Terrain.XMarshHex;
    case 'h' :
      return Terrain.XSwampHex;
    case 'i' :
      return Terrain.XJungleHex;
    case 'j' :
      return Terrain.XBeachHex;
    case 'k' :
      return Terrain.XBrokenHex;
    case 'l' :
      return Terrain.XSandHex;
    case 'm' :
      return Terrain.XRoughHex;
    case 'n' :
      return Terrain.XBocageHex;
    case 'o' :
      return Terrain.XVillageHex;
    case 'p' :
      return Terrain.XTownHex;
    case 'q' :
      return Terrain.XCityHex;
    case 'r' :
      return Terrain.XIndustrialHex;
    default :
      return Terrain.XImpassHex;
    }
  }

  public static void TerrainWrite(TextWriter ostr, Terrain ground) {
    // Writes one character per terrain, the reverse of TerrainRead. Any other value, XImpassHex
    // included, is written as 'z', which TerrainRead reads back as XImpassHex, so every terrain
    // round-trips.
    switch (ground) {
    case Terrain.XClearHex :
      ostr.Write((char) ' ');
      break;
    case Terrain.XWaterHex :
      ostr.Write((char) 'a');
      break;
    case Terrain.XFieldHex :
      ostr.Write((char) 'b');
      break;
    case Terrain.XBrushHex :
      ostr.Write((char) 'c');
      break;
    case Terrain.XVineyardHex :
      ostr.Write((char) 'd');
      break;
    case Terrain.XOrchardHex :
      ostr.Write((char) 'e');
      break;
    case Terrain.XForestHex :
      ostr.Write((char) 'f');
      break;
    case Terrain.XMarshHex :
      ostr.Write((char) 'g');
      break;
    case Terrain.XSwampHex :
      ostr.Write((char) 'h');
      break;
    case Terrain.XJungleHex :
      ostr.Write((char) 'i');
      break;
    case Terrain.XBeachHex :
      ostr.Write((char) 'j');
      break;
    case Terrain.XBrokenHex :
      ostr.Write((char) 'k');
      break;
    case Terrain.XSandHex :
      ostr.Write((char) 'l');
      break;
    case Terrain.XRoughHex :
      ostr.Write((char) 'm');
      break;
    case Terrain.XBocageHex :
      ostr.Write((char) 'n');
      break;
    case Terrain.XVillageHex :
      ostr.Write((char) 'o');
      break;
    case Terrain.XTownHex :
      ostr.Write((char) 'p');
      break;
    case Terrain.XCityHex :
      ostr.Write((char) 'q');
      break;
    case Terrain.XIndustrialHex :
      ostr.Write((char) 'r');
      break;
    default :
      ostr.Write((char) 'z');
      break;
    }
  }

  /* Map to and from elevation */

  public static int ElevationRead(TextReader istr) {
    // Consumes one character; end of stream gives elevation 0.
    int ch = istr.Read();
    if (ch <0) return 0;

    /* Handle base 16 for compatibility with Clash!! */

    if (ch >= '0' && ch <= '9') {
      return ch - '0';
    } else {
      // Letters continue after the digits, e.g. 'c' gives 'c' - 'a' + 10 = 12.
      return ch - 'a' + 10;
    }
  }

  /// <summary>
  /// Reverse of ElevationRead: 0-9 become digits and larger values become letters from 'a', e.g. 12
  /// gives 'c'.
  /// </summary>
  public static void ElevationWrite(TextWriter ostr, int elevation) {
    /* Handle base 16 for compatibility with Clash!! */

    char ch = (char) ((elevation <= 9 ) ?
		      elevation + '0' :
		      elevation - 10 + 'a');

    ostr.Write(ch);
  }

  /* Map from HexSide to bool (some sides are orientation-dependent) */


  public static bool SideSymmetry(HexSide side) {
    // True for every side except indices 13, 15 and 16, which HexSideDesc names Embank, Escarp and
    // Cliff.
    bool[] lookup = {true, true, true, true, true, true, true, true, true,
		     true, true, true, true, false, true, false, false};
    
    return lookup[(int) side];
  }

  /* Map terrain to unique string */

  public static string FromTerrain(Terrain ground) {
    // standard_terrain has 20 entries, matching NumberTerrain, in the same order as TerrainRead's
    // codes.
    return standard_terrain[(int) ground];
  }

  public static string TerrainDesc(Terrain ground)
  {
    // Same order as standard_terrain, so TerrainDesc and FromTerrain return the same text for each
    // terrain.
    String[] list = {MsgClear, MsgWater, MsgField, MsgBrush, 
		     MsgVineyard, MsgOrchard, MsgForest, 
		     MsgMarsh, MsgSwamp, MsgJungle, MsgBeach, 
		     MsgBroken, MsgSand, MsgRough, MsgBocage, 
		     MsgVillage, MsgTown, MsgCity, MsgIndust, 
		     MsgImpass};

    return list[(int) ground];
  }

  public static string HexSideDesc(HexSide side)
  {
    // Seventeen entries, one per side index. SideAdd's groups of four follow this order: Trail to
    // Rail, Stream to River, Ford to Hvy Bridge, then the last five.
    String[] list = {MsgTrail, MsgSecRoad, MsgPrimRoad, MsgRail, 
		     MsgStream, MsgGully, MsgCanal, MsgRiver, MsgFord, 
		     MsgLtBridge, MsgMedBridge, MsgHvyBridge, 
		     MsgDune, MsgEmbank, 
		     MsgDike, MsgEscarpment, MsgCliff};

    return list[(int) side];
  }

  /* Predicate to determine whether a HexSide is a road */

  public static bool IsRoadSide(HexSide side) {
    // These four sides are exactly group 0 in SideAdd's table.
    switch(side) {
    case HexSide.XTrailSide :
    case HexSide.XSecRoadSide :
    case HexSide.XPrimRoadSide :
    case HexSide.XRailSide :
      return true;
    default :
      return false;
    }
  }

  static string[] standard_terrain = {
    "Clear",
    "Water",
    "Field",
    "Brush",
    "Vineyard",
    "Orchard",
    "Forest",
    "Marsh",
    "Swamp",
    "Jungle",
    "Beach",
    "Broken",
    "Sand",
    "Rough",
    "Bocage",
    "Village",
    "Town",
    "City",
    "Industrial",
    "Impassible"
  };

  /// <summary>
  /// dirs holds one DirectionSet per side index, 17 in all, created by its initializer.
  /// </summary>
  Terrain           ground;
  int               elevation;
  DirectionSet[]    dirs = new DirectionSet[NumberSides];

  /// <summary>
  /// These strings are the display names returned by TerrainDesc and HexSideDesc.
  /// </summary>
  const string      MsgClear          = "Clear";
  const string      MsgWater          = "Water";
  const string      MsgField          = "Field";
  const string      MsgBrush          = "Brush";
  const string      MsgVineyard       = "Vineyard";
  const string      MsgOrchard        = "Orchard";
  const string      MsgForest         = "Forest";
  const string      MsgMarsh          = "Marsh";
  const string      MsgSwamp          = "Swamp";
  const string      MsgJungle         = "Jungle";
  const string      MsgBeach          = "Beach";
  const string      MsgBroken         = "Broken";
  const string      MsgSand           = "Sand";
  const string      MsgRough          = "Rough";
  const string      MsgBocage         = "Bocage";
  const string      MsgVillage        = "Village";
  const string      MsgTown           = "Town";
  const string      MsgCity           = "City";
  const string      MsgIndust         = "Industrial";
  const string      MsgImpass         = "Impassible";
  const string      MsgTrail          = "Trail";
  const string      MsgSecRoad        = "Secondary";
  const string      MsgPrimRoad       = "Primary";
  const string      MsgRail           = "Rail";
  const string      MsgStream         = "Stream";
  const string      MsgGully          = "Gully";
  const string      MsgFord           = "Ford";
  const string      MsgCanal          = "Canal";
  const string      MsgRiver          = "River";
  const string      MsgLtBridge       = "Lt Bridge";
  const string      MsgMedBridge      = "Med Bridge";
  const string      MsgHvyBridge      = "Hvy Bridge";
  const string      MsgDune           = "Dune";
  const string      MsgEmbank         = "Embank";
  const string      MsgDike           = "Dike";
  const string      MsgEscarpment     = "Escarp";
  const string      MsgCliff          = "Cliff";

}
