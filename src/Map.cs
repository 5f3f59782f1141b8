using System.IO;
using System.Linq;
using Clash;

/// <summary>
/// The hex map: a Width x Height grid of Hex (terrain, elevation, hexside sets) and the map labels.
/// Base of the scenario chain (Units : Map). Odd columns sit half a hex higher than even ones.
/// </summary>
public class Map {
  // The only map file version Read accepts.
  const int MapVersion = 1;

  /// <summary>
  /// Opens an asset ("Map/..", "Oob/..", "Pdt/..") for reading; null when it cannot be opened.
  /// </summary>
  protected FileOpener _file_open;

  /// <summary>
  /// A cleared map of width x height hexes (Units starts with 1 x 1 until Read).
  /// </summary>
  public Map(FileOpener file_open, int width, int height) {
    _file_open = file_open;
    _hexes = new Matrix<Hex>(width, height);
    Clear();
  }

  /* Size and labels */

  /// <summary>
  /// Number of hex columns; x runs 0..Width-1. Changed only by Read.
  /// </summary>
  public int Width { get { return _hexes.RowDim; } }

  /// <summary>
  /// Number of hex rows; y runs 0..Height-1. Changed only by Read.
  /// </summary>
  public int Height { get { return _hexes.ColDim; } }

  /// <summary>
  /// The text labels of the map, replaced by each Read.
  /// </summary>
  public MapLabelList MapLabels { get { return _labels; } }

  /* Geometry */

  /// <summary>
  /// True when the hex lies on the map; false for the invalid (-1, -1).
  /// </summary>
  public bool OnMap(HexCoor hex) {
    return hex.X >= 0 && hex.X < Width && hex.Y >= 0 && hex.Y < Height;
  }

  /// <summary>
  /// Neighbour of hex across edge dir: true, with result set to it, when it is on the map. result
  /// is left untouched when the neighbour is off the map or dir is NoDir.
  /// </summary>
  public bool IsHex(DirectionValue dir, HexCoor hex, ref HexCoor result) {
    // Must agree with Direction.FromTo: an odd column is half a hex higher, so its sideways
    // neighbours on the same row are the lower ones.
    int x = hex.X, y = hex.Y, odd = hex.X % 2 == 1 ? 1 : 0;
    switch (dir) {
    case DirectionValue.UpDir:        y--; break;
    case DirectionValue.DownDir:      y++; break;
    case DirectionValue.UpRightDir:   x++; y -= odd; break;
    case DirectionValue.DownRightDir: x++; y += 1 - odd; break;
    case DirectionValue.DownLeftDir:  x--; y += 1 - odd; break;
    case DirectionValue.UpLeftDir:    x--; y -= odd; break;
    default: return false;
    }
    if (x < 0 || x >= Width || y < 0 || y >= Height) return false;

    // Written in place: callers pass a scratch HexCoor and reuse it.
    result.Set(x, y);
    return true;
  }

  /// <summary>
  /// Inclusive box of the hexes within range of hex, clamped to the map (callers skip OnMap).
  /// </summary>
  public void MakeBox(HexCoor hex, int range, out int min_x, out int max_x,
		      out int min_y, out int max_y) {
    min_x = System.Math.Max(0, hex.X - range);
    max_x = System.Math.Min(Width - 1, hex.X + range);
    min_y = System.Math.Max(0, hex.Y - range);
    max_y = System.Math.Min(Height - 1, hex.Y + range);
  }

  /* Hex contents */

  /// <summary>
  /// The map's own terrain. Deliberately not virtual: Units hides it with the ground-condition
  /// terrain, and HexInfo casts to Map to get this one.
  /// </summary>
  public Terrain Ground(HexCoor hex) {
    return _hexes[hex.X, hex.Y].Ground;
  }

  /// <summary>
  /// Terrain under a ground condition: the stored terrain, as the file holds only one.
  /// </summary>
  public Terrain Ground(HexCoor hex, ConditionValue condition) {
    return Ground(hex);
  }

  /// <summary>
  /// The stored set of edges of hex carrying feature side, whatever the condition. Read it only.
  /// </summary>
  public DirectionSet Sides(HexCoor hex, HexSide side, ConditionValue condition) {
    return _hexes[hex.X, hex.Y].Sides(side);
  }

  /// <summary>
  /// Elevation level (0..15) of the hex.
  /// </summary>
  public int Elevation(HexCoor hex) {
    return _hexes[hex.X, hex.Y].Elevation;
  }

  /// <summary>
  /// Elevation in metres: level times the metres per level of the map file header.
  /// </summary>
  public int Meters(HexCoor hex) {
    return Elevation(hex) * _meters_per_level;
  }

  /// <summary>
  /// Area number of the hex: always 0, as the map file has no area layer.
  /// </summary>
  public int Area(HexCoor hex) {
    return 0;
  }

  /// <summary>
  /// Message suffix with its own leading space: " at (x, y)", plus " near " and the closest label.
  /// </summary>
  public string WhereHex(HexCoor hex) {
    // In label coordinates the centre of hex (x, y) is (x + 0.5, y + 0.5) (Geometry.Xfloatoff).
    int pos = _labels.Closest(new LabelCoor(hex.X + 0.5, hex.Y + 0.5));
    return string.Format(" at ({0}, {1})", hex.X, hex.Y)
      + (pos < 0 ? "" : " near " + _labels.ElementAt(pos).Value);
  }

  /* Big bridges and ferries span a water hex; they are not hexside features of land hexes */

  /// <summary>
  /// A water hex with a light, medium or heavy bridge side in any direction.
  /// </summary>
  public bool HasBigBridge(HexCoor hex) {
    return WaterSides(hex, HexSide.XLtBridgeSide, HexSide.XHvyBridgeSide) != 0;
  }

  /// <summary>
  /// A water hex with a light, medium or heavy bridge side in direction dir.
  /// </summary>
  public bool HasBigBridge(HexCoor hex, DirectionValue dir) {
    return (WaterSides(hex, HexSide.XLtBridgeSide, HexSide.XHvyBridgeSide) & (int) dir) != 0;
  }

  /// <summary>
  /// A water hex with a ford side (a ferry landing) in any direction.
  /// </summary>
  public bool HasBigFerry(HexCoor hex) {
    return WaterSides(hex, HexSide.XFordSide, HexSide.XFordSide) != 0;
  }

  /// <summary>
  /// A water hex with a ford side (a ferry landing) in direction dir.
  /// </summary>
  public bool HasBigFerry(HexCoor hex, DirectionValue dir) {
    return (WaterSides(hex, HexSide.XFordSide, HexSide.XFordSide) & (int) dir) != 0;
  }

  /// <summary>
  /// The move between adjacent hexes from and to crosses a big-ferry edge of either end.
  /// </summary>
  public bool HasBigFerryTo(HexCoor from, HexCoor to) {
    DirectionValue dir = Direction.FromTo(from, to);
    return dir != DirectionValue.NoDir
      && (HasBigFerry(from, dir) || HasBigFerry(to, Direction.Other(dir)));
  }

  /// <summary>
  /// The neighbour of hex in direction dir is a water hex on the map.
  /// </summary>
  public bool IsRiverHex(HexCoor hex, DirectionValue dir) {
    HexCoor next = new HexCoor(-1, -1);
    return IsHex(dir, hex, ref next) && Ground(next) == Terrain.XWaterHex;
  }

  /// <summary>
  /// Built-up terrain (village, town, city, industrial), which fire can turn to rubble.
  /// </summary>
  public bool CanRubble(HexCoor hex) {
    Terrain ground = Ground(hex);
    return ground == Terrain.XVillageHex || ground == Terrain.XTownHex
      || ground == Terrain.XCityHex || ground == Terrain.XIndustrialHex;
  }

  /* Reading and clearing */

  /// <summary>
  /// Reads a map file: "version width height metres_per_level", height rows of
  /// terrain, height rows of elevation, 17 blocks of height rows of hexside sets in HexSide order
  /// (one character per hex), then a label count and the labels. False on a bad header or a short
  /// file; after a good header Width and Height are the new size even if the rest fails.
  /// </summary>
  public bool Read(TextReader istr) {
    int version, width, height, meters;
    if (!StreamIO.Read(istr, out version) || !StreamIO.Read(istr, out width) ||
	!StreamIO.Read(istr, out height) || !StreamIO.Read(istr, out meters) ||
	version != MapVersion || width < 1 || height < 1) return false;
    istr.ReadLine();

    // The new size and an empty map (no old labels even if the rest fails), then the layers.
    _hexes = new Matrix<Hex>(width, height);
    Clear();
    _meters_per_level = meters;

    StringReader row;
    for (int y = 0; y < height; y++) {
      if ((row = Row(istr, ' ')) == null) return false;
      for (int x = 0; x < width; x++) _hexes[x, y].Ground = Hex.TerrainRead(row);
    }
    for (int y = 0; y < height; y++) {
      // A short elevation row is padded with '0': a blank would decode as a negative level.
      if ((row = Row(istr, '0')) == null) return false;
      for (int x = 0; x < width; x++) _hexes[x, y].Elevation = Hex.ElevationRead(row);
    }
    for (int side = 0; side < Hex.NumberSides; side++) {
      for (int y = 0; y < height; y++) {
	if ((row = Row(istr, ' ')) == null) return false;
	for (int x = 0; x < width; x++) {
	  DirectionSet dirs = new DirectionSet();
	  dirs.Read(row);
	  _hexes[x, y].SidesSet(dirs, (HexSide) side);
	}
      }
    }

    int count;
    if (!StreamIO.Read(istr, out count)) return false;
    for (int idx = 0; idx < count; idx++) {
      // MapLabel.Read gives a null text when the file ends right after the numbers.
      MapLabel label = new MapLabel();
      if (!label.Read(istr) || label.Value == null) return false;
      _labels.AddLast(label);
    }
    return true;
  }

  /// <summary>
  /// Resets every hex to clear level-0 ground without hexsides and drops the labels; keeps the
  /// size. Deliberately not virtual: Units and its subclasses hide it and call base.Clear().
  /// </summary>
  public void Clear() {
    for (int x = 0; x < Width; x++) {
      for (int y = 0; y < Height; y++) _hexes[x, y] = new Hex();
    }
    _labels.Clear();
    _meters_per_level = 0;
  }

  /* Helpers */

  /// <summary>
  /// The next line, right-padded with pad to Width characters (trailing blanks may be stripped).
  /// </summary>
  StringReader Row(TextReader istr, char pad) {
    string line = istr.ReadLine();
    return line == null ? null : new StringReader(line.PadRight(Width, pad));
  }

  /// <summary>
  /// Direction mask of the side kinds first..last (HexSide order) of a water hex; 0 elsewhere.
  /// </summary>
  int WaterSides(HexCoor hex, HexSide first, HexSide last) {
    int mask = 0;
    if (Ground(hex) != Terrain.XWaterHex) return mask;
    for (HexSide side = first; side <= last; side++) mask |= _hexes[hex.X, hex.Y].Sides(side).Value;
    return mask;
  }

  /* Data members */

  Matrix<Hex>   _hexes;
  MapLabelList  _labels = new MapLabelList();
  int           _meters_per_level;
}
