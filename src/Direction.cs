/*
 * Works with the six hex-side directions of DirectionValue, which go clockwise from UpDir to
 * UpLeftDir by left shifts, with NoDir meaning none. An instance wraps one value. The static
 * methods rotate, reverse and shift directions, find the direction between hexes (exactly for
 * neighbours, as one or two candidate sectors for distant hexes), test whether a hex lies ahead of
 * a facing, and test whether a line crosses a given hex edge. Smaller y is up. A hex in an odd
 * column sits half a row above the even-column hex with the same y.
 */
using System.IO;

public class Direction {
  private const string MsgUp     = "Up";
  private const string MsgUpR    = "UpR";
  private const string MsgDnR    = "DnR";
  private const string MsgDn     = "Dn";
  private const string MsgDnL    = "DnL";
  private const string MsgUpL    = "UpL";
  private const string MsgUpRight    = "Up Right";
  private const string MsgDownRight  = "Down Right";
  private const string MsgDown       = "Down";
  private const string MsgDownLeft   = "Down Left";
  private const string MsgUpLeft     = "Up Left";
  private const string MsgNo         = "No";

  private const DirectionValue FirstDir  = DirectionValue.UpDir;
  private const DirectionValue LastDir   = DirectionValue.UpLeftDir;
  
  DirectionValue _value;
  
  public Direction(DirectionValue value=DirectionValue.UpDir) {
    _value = value;
  }

  /// <summary>
  /// The result is NoDir unless the two hexes are neighbours.
  /// </summary>
  public Direction(HexCoor from, HexCoor to) {
    _value = FromTo(from,to);
  }

  public DirectionValue Value {
    get { return _value; }
    set { _value = value; }
  }

  /// <summary>
  /// Only NoDir counts as invalid. A value shifted past UpLeftDir by Next still passes.
  /// </summary>
  public bool Valid() {
    return _value != DirectionValue.NoDir;
  }

  /// <summary>
  /// Unlike Clockwise this does not wrap: Next of UpLeftDir is a bit beyond the six directions.
  /// </summary>
  public void Next() {
    _value = Next(_value);
  }

  /// <summary>
  /// These are the short labels. FullDescription spells the same directions out in words.
  /// </summary>
  public string Description() {
    switch(_value) {
    case DirectionValue.UpDir: return MsgUp;
    case DirectionValue.UpRightDir: return MsgUpR;
    case DirectionValue.DownRightDir: return MsgDnR;
    case DirectionValue.DownDir: return MsgDn;
    case DirectionValue.DownLeftDir: return MsgDnL;
    case DirectionValue.UpLeftDir: return MsgUpL;
    }
    return MsgNo;
  }

  public DirectionValue Other() {
    return Other(_value);
  }

  public DirectionValue Shift(int shift) {
    return Shift(_value,shift);
  }

  public DirectionValue Clockwise() {
    return Clockwise(_value);
  }

  public DirectionValue Counterclock() {
    return Counterclock(_value);
  }

  public bool Read(TextReader istr) {
    int dir;
    if (!Clash.StreamIO.Read(istr,out dir)) {
      return false;
    }
    // A stored 0 is read back as NoDir. Any other integer is cast without a range check.
    _value = (DirectionValue)(dir == 0 ? (int)DirectionValue.NoDir : dir);
    return true;
  }
  
  public void Write(TextWriter ostr) {
    ostr.Write((int)_value);
  }

  /// <summary>
  /// DirectionSet.Element walks the directions with this step until it reaches NoDir.
  /// </summary>
  public static DirectionValue Next(DirectionValue dir) {
    return (DirectionValue)((int)dir << 1);
  }

  /// <summary>
  /// Counts left shifts of 1 until the mask reaches dir. Example: dir 8 stops at mask 8 after 1, 2,
  /// 4, giving index 3.
  /// </summary>
  public static int DirectionToInt(DirectionValue dir) {
    int index = 0;
    int mask = 1;
    for (;mask < (int)dir;mask <<= 1) {
      ++index;
    }
    return index;
  }

  /// <summary>
  /// This is the inverse of DirectionToInt: index 3 gives 1&lt;&lt;3 = 8.
  /// </summary>
  public static DirectionValue IntToDirection(int idx) {
    return (DirectionValue)(1 << idx);
  }

  /// <summary>
  /// Tests whether the segment from (x0,y0) to (x1,y1) meets the line y = m*x + b.
  /// </summary>
  public static bool LineIntersects(double x0,double y0,
				    double x1, double y1,
				    double m, double b) {
    double M = (y1-y0)/(x1-x0);
    double B = y0 - M*x0;
    if (M == m) return false; // parallel
    // Solves M*x + B = m*x + b for x.
    double x = (b-B)/(M-m);             // near point of intersection
    // Checking x alone is enough because the point lies on the segment's own line.
    return Between(x0,x,x1);
  }

  /// <summary>
  /// Comparing as float means an x that differs from an endpoint only by double rounding still
  /// counts as between, for example at a hex corner.
  /// </summary>
  public static bool Between(double a, double b, double c) {
    float A = (float)a, B = (float)b, C = (float)c;
    return ((A <= B && B <= C) ||  (C <= B && B <= A));
  }

  /// <summary>
  /// Gives the sector that `to` lies in as seen from `from`. ldir equals rdir unless `to` lies on
  /// the boundary between two sectors. In that case ldir is always the counterclockwise neighbour
  /// of rdir. Same hex gives NoDir twice.
  /// </summary>
  public static void FromTo(HexCoor from,HexCoor to,out DirectionValue ldir,
			    out DirectionValue rdir) {

    // find the direction(s) of from with respect to to
    int from_x = from.X, from_y = from.Y, to_x = to.X, to_y = to.Y;

    if (from_x == to_x) {     //  same column; must be up or down
      if (from_y < to_y) {
	ldir = rdir = DirectionValue.DownDir;
      } else if (to_y < from_y) {
	ldir = rdir = DirectionValue.UpDir;
      } else {
	ldir = rdir = DirectionValue.NoDir;
      }
      return;
    } else if (from_x < to_x) {
      if (from_y == to_y) {
	// Same parity on the same row lies exactly between two sectors. Example: (2,4) to (4,4) gives
	// UpRight and DownRight. With mixed parity the odd column sits higher, so an even from_x sees
	// UpRight.
	if (from_x % 2 == to_x % 2) {
	  ldir = DirectionValue.UpRightDir;
	  rdir = DirectionValue.DownRightDir;
	} else if (from_x % 2 == 0) {
	  ldir = rdir = DirectionValue.UpRightDir;
	} else {
	  ldir = rdir = DirectionValue.DownRightDir;
	}
      } else if (to_y < from_y - Misc.UpDelta(from_x,to_x)) {
	ldir = rdir = DirectionValue.UpDir;
      } else if (to_y == from_y - Misc.UpDelta(from_x,to_x)) {
	ldir = DirectionValue.UpDir;
	rdir = DirectionValue.UpRightDir;
      } else if (to_y < from_y) {
	ldir = rdir = DirectionValue.UpRightDir;
      } else if (to_y > from_y + Misc.DownDelta(from_x,to_x)) {
	ldir = rdir = DirectionValue.DownDir;
      } else if (to_y == from_y + Misc.DownDelta(from_x,to_x)) {
	ldir = DirectionValue.DownRightDir;
	rdir = DirectionValue.DownDir;
      } else {
	ldir = rdir = DirectionValue.DownRightDir;
      }
    } else {
      // Hexes to the left mirror the right-hand cases, with each pair still listed
      // counterclockwise first.
      if (from_y == to_y) {
	if (from_x % 2 == to_x % 2) {
	  ldir = DirectionValue.DownLeftDir;
	  rdir = DirectionValue.UpLeftDir;
	} else if (from_x % 2 == 0) {
	  ldir = rdir = DirectionValue.UpLeftDir;
	} else {
	  ldir = rdir = DirectionValue.DownLeftDir;
	}
      } else if (to_y < from_y - Misc.UpDelta(from_x,to_x)) {
	ldir = rdir = DirectionValue.UpDir;
      } else if (to_y == from_y - Misc.UpDelta(from_x,to_x)) {
	ldir = DirectionValue.UpLeftDir;
	rdir = DirectionValue.UpDir;
      } else if (to_y < from_y) {
	ldir = rdir = DirectionValue.UpLeftDir;
      } else if (to_y > from_y + Misc.DownDelta(from_x,to_x)) {
	ldir = rdir = DirectionValue.DownDir;
      } else if (to_y == from_y + Misc.DownDelta(from_x,to_x)) {
	ldir = DirectionValue.DownDir;
	rdir = DirectionValue.DownLeftDir;
      } else {
	ldir = rdir = DirectionValue.DownLeftDir;
      }
    }
  }

  /// <summary>
  /// Builds the edge on the dir side of a flat-topped hexagon centred on the hex's HexCoor
  /// position. The top and bottom edges lie half a unit above and below the centre, and the side
  /// corners lie at the centre's height. It then asks LineIntersects whether the line meets that
  /// edge. Any value other than the six directions gives false.
  /// </summary>
  public static bool Intersects(DirectionValue dir,HexCoor hex,
				double m,double b) {
    double x0,y0,x1,y1;
    double xc = HexCoor.Xcoor(hex), yc = HexCoor.Ycoor(hex);

    switch (dir) {
    case DirectionValue.UpDir:
      x0 = xc - 0.28867513459481287;
      x1 = xc + 0.28867513459481287;
      y0 = y1 = yc - 0.5;
      break;
    case DirectionValue.UpRightDir:
      x0 = xc + 0.28867513459481287;
      y0 = yc - 0.5;
      x1 = xc + 0.5773502691896257;
      y1 = yc;
      break;
    case DirectionValue.DownRightDir:
      x0 = xc + 0.5773502691896257;
      y0 = yc;
      x1 = xc + 0.28867513459481287;
      y1 = yc + 0.5;
      break;
    case DirectionValue.DownDir:
      x0 = xc + 0.28867513459481287;
      x1 = xc - 0.28867513459481287;
      y0 = y1 = yc + 0.5;
      break;
    case DirectionValue.DownLeftDir:
      x0 = xc - 0.28867513459481287;
      y0 = yc + 0.5;
      x1 = xc - 0.5773502691896257;
      y1 = yc;
      break;
    case DirectionValue.UpLeftDir:
      x0 = xc - 0.5773502691896257;
      y0 = yc;
      x1 = xc - 0.28867513459481287;
      y1 = yc - 0.5;
      break;
    default:
      return false;
    }
    return LineIntersects(x0,y0,x1,y1,m,b);
  }

  // given the two mystery directions returns the "closest" one to dir
  // ordered clockwise ...
  public static DirectionValue ClosestDir(DirectionValue ldir,
					  DirectionValue rdir,
					  DirectionValue dir) {
    // If any argument is NoDir, dir comes back unchanged.
    if (dir != DirectionValue.NoDir && ldir != DirectionValue.NoDir && rdir != DirectionValue.NoDir) {
      DirectionValue ldir2 = dir, rdir2 = dir;
      // Walks clockwise from dir toward ldir and counterclockwise toward rdir, one step each per
      // turn. The ring has six entries, so one walk arrives within five steps. On a tie ldir wins
      // because it is checked first. Example: ldir Up, rdir UpRight, dir DownLeft reaches Up after
      // two steps (UpLeft, Up) and returns it.
      for (;ldir2 != ldir && rdir2 != rdir;ldir2=Clockwise(ldir2),
	     rdir2 = Counterclock(rdir2)) {
      }
      if (ldir2 == ldir) return ldir;
      if (rdir2 == rdir) return rdir;
    }
    return dir;
  }

  /// <summary>
  /// UpLeftDir wraps to UpDir, and NoDir stays NoDir.
  /// </summary>
  public static DirectionValue Clockwise(DirectionValue dir) {
    if (dir == DirectionValue.NoDir) return DirectionValue.NoDir;
    if (dir == DirectionValue.UpLeftDir) return DirectionValue.UpDir;
    return (DirectionValue)((int)dir << 1);
  }

  public static DirectionValue Counterclock(DirectionValue dir) {
    if (dir == DirectionValue.NoDir) return DirectionValue.NoDir;
    if (dir == DirectionValue.UpDir) return DirectionValue.UpLeftDir;
    return (DirectionValue)((int)dir >> 1);
  }

  public static string FullDescription(DirectionValue dir) {
    switch (dir) {
    case DirectionValue.UpDir:        return MsgUp;
    case DirectionValue.UpRightDir:   return MsgUpRight;
    case DirectionValue.DownRightDir: return MsgDownRight;
    case DirectionValue.DownDir:      return MsgDown;
    case DirectionValue.DownLeftDir:  return MsgDownLeft;
    case DirectionValue.UpLeftDir:    return MsgUpLeft;
    }
    return MsgNo;
  }

  /// <summary>
  /// Tests whether `to` lies on or beyond the front line of `from` for facing dir. The parity of
  /// from_x adjusts for the half-row offset of odd columns. Integer division rounds the column
  /// distance term down.
  /// </summary>
  public static bool IsFacing(HexCoor from,DirectionValue dir,HexCoor to) {
    int from_x = from.X, from_y = from.Y, to_x = to.X, to_y = to.Y;

    switch(dir) {
    case DirectionValue.UpDir:
      // Example: from (2,5) facing Up, to (4,4) gives (2+0)/2 = 1 and 4 <= 4, so it is true. To
      // (4,5) is false.
      return (to_y <= from_y - (System.Math.Abs(to_x-from_x)+from_x%2)/2);
    case DirectionValue.UpRightDir:
      // The diagonal facings exclude columns on the far side, while the same column still counts.
      if (to_x < from_x) return false;
      return (to_y <= from_y + (System.Math.Abs(from_x-to_x)+1-from_x%2)/2);
    case DirectionValue.UpLeftDir:
      if (to_x > from_x) return false;
      return (to_y <= from_y + (System.Math.Abs(from_x-to_x)+1-from_x%2)/2);
    case DirectionValue.DownDir:
      return (to_y >= from_y + (System.Math.Abs(from_x-to_x)+1-from_x%2)/2);
    case DirectionValue.DownRightDir:
      if (to_x < from_x) return false;
      return (to_y >= from_y - (System.Math.Abs(to_x-from_x)+from_x%2)/2);
    case DirectionValue.DownLeftDir:
      if (to_x > from_x) return false;
      return (to_y >= from_y - (System.Math.Abs(to_x-from_x)+from_x%2)/2);
    }
    return false;
  }

  /// <summary>
  /// Gives the opposite side. Anything other than the six directions gives NoDir.
  /// </summary>
  public static DirectionValue Other(DirectionValue dir) {
    switch(dir) {
    case DirectionValue.UpDir:        return DirectionValue.DownDir;
    case DirectionValue.UpRightDir:   return DirectionValue.DownLeftDir;
    case DirectionValue.DownRightDir: return DirectionValue.UpLeftDir;
    case DirectionValue.DownDir:      return DirectionValue.UpDir;
    case DirectionValue.DownLeftDir:  return DirectionValue.UpRightDir;
    case DirectionValue.UpLeftDir:    return DirectionValue.DownRightDir;
    }
    return DirectionValue.NoDir;
  }

  /// <summary>
  /// A positive shift steps clockwise and a negative one counterclockwise, so only one loop runs.
  /// Example: Shift(UpLeftDir, 2) is UpRightDir, and Shift(UpDir, -1) is UpLeftDir.
  /// </summary>
  public static DirectionValue Shift(DirectionValue dir,int shift) {
    if (dir == DirectionValue.NoDir) return dir;
    for (int idx = 0;idx < shift;++idx) {
      if (dir == DirectionValue.UpLeftDir) dir = DirectionValue.UpDir;
      else dir = (DirectionValue)((int)dir<<1);
    }
    for (int idx = 0;idx > shift;--idx) {
      if (dir == DirectionValue.UpDir) dir =  DirectionValue.UpLeftDir;
      else dir = (DirectionValue)((int)dir>>1);
    }
    return dir;
  }

  /// <summary>
  /// Only neighbouring hexes get a direction. Example: from odd column (3,5), (4,5) is DownRight
  /// and (4,4) is UpRight. From even column (2,5), (3,5) is UpRight and (3,6) is DownRight.
  /// </summary>
  public static DirectionValue FromTo(HexCoor from,HexCoor to) {
    int from_x = from.X, from_y = from.Y, to_x = to.X, to_y = to.Y;
    DirectionValue value;

    // find the direction(s) of from with respect to to
    if (from_x == to_x) {     //  same column; must be up or down 
      if (from_y+1 == to_y) value = DirectionValue.DownDir;
      else if (from_y-1 == to_y) value = DirectionValue.UpDir;
      else value = DirectionValue.NoDir;
      return value;
    } else if (from_x + 1 == to_x && from_x % 2 == 0) {
      if (from_y == to_y) return DirectionValue.UpRightDir;
      else if (from_y+1 == to_y) return DirectionValue.DownRightDir;
      else return DirectionValue.NoDir;
    } else if (from_x + 1 == to_x && from_x % 2 == 1) {
      if (from_y == to_y) return DirectionValue.DownRightDir;
      else if (from_y-1 == to_y) return DirectionValue.UpRightDir;
      else return DirectionValue.NoDir;
    } else if (from_x - 1 == to_x && from_x % 2 == 0) {
      if (from_y == to_y) return DirectionValue.UpLeftDir;
      else if (from_y+1 == to_y) return DirectionValue.DownLeftDir;
      else return DirectionValue.NoDir;
    } else if (from_x - 1 == to_x && from_x % 2 == 1) {
      if (from_y == to_y) return DirectionValue.DownLeftDir;
      else if (from_y-1 == to_y) return DirectionValue.UpLeftDir;
      else return DirectionValue.NoDir;
    }
    // Hexes two or more columns apart give NoDir.
    return DirectionValue.NoDir;
  }
}
