/*
 * Converts between cells of the map's hex grid and virtual pixel positions for a scrolling,
 * zooming view. Xoffset and Yoffset give a cell's centre, with odd columns half a row higher than
 * even ones. Coordinates inverts them by estimating a cell and then stepping down rows, and
 * RangeGet uses it to find the block of cells that covers a screen rectangle. The other methods
 * fill caller-supplied float arrays with polygon corners around those centres. Coordinates,
 * RangeGet and HexOutline write the shared _thex, _ul and _lr fields, so these calls are not
 * reentrant.
 */
using Android.Content;
using Android.Util;
using Android.Views;
using Graphics = Android.Graphics;
using LorbeVel;


public class Geometry:TScrollView
{
  protected Map _map;

  // various initializers

  private void Initialize (Context context, Map map)
  {
    _map = map;

    // Maximum is set before minimum and scale last, because each setter clamps against the values
    // already stored. With use_density each value is multiplied by display density × 1.5.
    SetMaxScale (2.00F, true); SetMinScale (0.20F, true); SetScale (1.00F, true);
    // With zoom-in off, ToggleZoom switches to the fit-to-view scale rather than the maximum.
    SetZoomIn (false);
  }

  /// <summary>
  /// Scratch cells that are reused between calls; _thex is overwritten by Coordinates and by every
  /// _map.IsHex call in HexOutline.
  /// </summary>
  private HexCoor _ul = new HexCoor (-1, -1);
  private HexCoor _lr = new HexCoor (-1, -1);
  private HexCoor _thex = new HexCoor (-1, -1);

  public Geometry (Context context, Map map) : base (context) 
  {
      Initialize (context, map); 
  }

  public Geometry (Context context, IAttributeSet attrs, Map map) : base (context, attrs) 
  {
      Initialize (context, map);
  }

  // map functions

  public Map GetMap { get { return _map; } }

  // width of hex/2 in virtual pixels, slightly larger to avoid dropping lines

  public int HexHeight
  {
    get
    {
      return 30;
    }
  }

  public int HexHeight_2 
  {
    get
    {
      return 15;
    }
  }
                
  public int HexWidth
  {
    get
    {
      return 26;
    }
  }

   public int HexWidth_2 
  {
    get
    {
      return 13;
    }
  }
                
  // supposedly hexoff, width of vertical portion of hex/2

  public int HexOff
  {
    get
    {
      return 8;
    }
  }

  public int HexOff_2 
  {
    get
    {
      return 4;
    }
  }

  protected int TopMargin
  {
    get
    {
      return HexHeight_2;
    }
  }                

  public int MapWidth
  {
    get
    {
      // Column X is centred at (X+1)*26, so the extra column keeps the last column's right half
      // inside the width.
      return (_map.Width + 1) * HexWidth;
    }
  }
         
  public int MapHeight
  {
    get
    {
      // The extra row plus the top margin covers the half-row offset; e.g. a 10-row map is
      // 11*30+15 = 345 virtual pixels tall.
      return (_map.Height + 1) * HexHeight + TopMargin; 
    }
  }

  // bounds and locations

  // hex at offsets (xoff, yoff)? i.e (xoff, yoff) between (xofbeg, yofbeg) and (xofend, yofend)?

  public bool Inside (int xoff, int yoff, HexCoor hex)
  {
    int x_off = Xoffset (hex), y_off = Yoffset (hex);
    // Accepts a box of ±9 by ±11 pixels around the centre (39/4 and 45/4 in integer division),
    // which lies wholly inside the hexagon.
    int upper_x = 3 * HexWidth_2 / 4, upper_y = 3 * HexHeight_2 / 4;
    return (x_off - upper_x <= xoff && xoff <= x_off + upper_x && 
            y_off - upper_y <= yoff && yoff <= y_off + upper_y) ? true : false;
  }

  // set-up hex from offsets

  public void Coordinates (int xoff, int yoff, ref HexCoor hex)
  {
    // Estimates the column in whole-width steps, then a row using that column's parity shift.
    // Integer division truncates toward zero, and negative results are clamped to 0 below.
    int xlow = (xoff - HexWidth_2) / HexWidth;

    int ylow;
    if (xlow % 2 == 0)
      ylow = (yoff - TopMargin - HexHeight_2) / HexHeight;
    else
      ylow = (yoff - TopMargin) / HexHeight;

    int width = _map.Width; if (xlow >= width) xlow = width - 1;

    int height = _map.Height; if (ylow >= height) ylow = height - 1;

    if (xlow < 0) xlow = 0; if (ylow < 0) ylow = 0;
    _thex.Set (xlow, ylow + 1);

    // Steps down while the point is at or below the top (centre − 15) of the next row's cell. E.g.
    // (30, 80): column 17/26 = 0 (even), row 50/30 = 1; cell (0,2) has top 105−15 = 90 > 80, so
    // the result is (0,1), centred at (26,75).
    while (ylow + 1 < height && yoff >= Yoffset (_thex) - HexHeight_2) 
    {
      ++ylow; _thex.Set (xlow, ylow + 1);
    }
    hex.Set (xlow, ylow);
  }

  public int Xoffset (HexCoor hex)
  {
    // Column 0 is centred at 26, and each column is 26 further right.
    return (hex.X + 1) * HexWidth;
  }

  public int Yoffset (HexCoor hex)
  {
    // Even columns are centred at Y*30+45, odd columns 15 higher at Y*30+30.
    return hex.Y * HexHeight + (hex.X % 2 == 1 ? HexHeight_2 : HexHeight) + TopMargin;
  }                                               

  public float Xfloatoff (LabelCoor hex)
  {
    // For whole-number label coordinates these lie 13 left of and 15 above Xoffset/Yoffset of the
    // same cell; the parity test uses the truncated X.
    return (float)(hex.X * HexWidth + HexWidth_2);
  }

  public float Yfloatoff (LabelCoor hex)
  {
    int hex_x = (int)hex.X;

    return (float)(hex.Y * HexHeight
      + (hex_x % 2 == 1 ? 0 : HexHeight_2) + TopMargin);
  }

  // ranging the screen

  public void RangeGet (int xoff, int yoff, int width, int height, 
                        out int xlow, out int ylow, out int width_hex, out int height_hex)
  {

    Coordinates (xoff, yoff, ref _ul);
    xlow = _ul.X; ylow = _ul.Y;

    // Widens the range by one cell up and left and adds two cells past the lower-right cell, so
    // partly visible cells are included. Counts are then cut so that xlow+width_hex never passes
    // the map size. E.g. xlow 4→3 with xmax 10 gives 9 columns, cut to 7 on a 10-column map.
    if (ylow > 0) ylow = ylow - 1;
    if (xlow > 0) xlow = xlow - 1;

    Coordinates (xoff + width, yoff + height, ref _lr);
    int xmax = _lr.X; int ymax = _lr.Y;

    width_hex = xmax - xlow + 2;
    int maps_width = _map.Width;
    if (xlow + width_hex > maps_width)
      width_hex = maps_width - xlow;
    height_hex = ymax - ylow + 2;
    int maps_height = _map.Height;
    if (ylow + height_hex > maps_height)
      height_hex = maps_height - ylow;
  }                                                                           

  public void MapHex (float[] points, HexCoor hex)
  {
    int x_off = Xoffset (hex), y_off = Yoffset (hex);
    // Writes seven points (14 floats) of a closed hexagon, with the first point repeated at the
    // end. Top and bottom edges span ±8 at 15 above and below the centre, and the side points are
    // 18 out at centre height.
    points[0] = x_off - HexOff; points[1] = y_off - HexHeight_2;
    points[2] = x_off + HexOff; points[3] = y_off - HexHeight_2;
    points[4] = x_off + HexWidth - HexOff; points[5] = y_off;
    points[6] = x_off + HexOff; points[7] = y_off + HexHeight - HexHeight_2;
    points[8] = x_off - HexOff; points[9] = y_off + HexHeight - HexHeight_2;
    points[10] = x_off - HexWidth + HexOff; points[11] = y_off;
    points[12] = x_off - HexOff; points[13] = y_off - HexHeight_2;
  }

  public int HotHex (float[] points, HexCoor hex) 
  {
    // Shrinks the square from MapClipHex by one pixel on every side by moving each corner inward.
    // The closing fifth point gets the same shift as the first.
    int count = MapClipHex (points, hex); int index = 0;
    points[index++] += 1; points[index++] += 1;
    points[index++] -= 1; points[index++] += 1;
    points[index++] -= 1; points[index++] -= 1;
    points[index++] += 1; points[index++] -= 1;
    points[index++] += 1; points[index++] += 1;
    return count;
  }

  // bounding box for hex

  public int MapClipHex (float[] points, HexCoor hex)
  {
    int x_off = Xoffset (hex), y_off = Yoffset (hex);
    // Square of ±13 around the centre (the half width is also used for the vertical extent),
    // written as five points in 10 floats with the first point repeated. The return value is that
    // point count.
    points[0] = x_off + HexWidth_2 - HexWidth; points[1] = y_off - HexWidth_2;
    points[2] = x_off + HexWidth_2; points[3] = points[1];
    points[4] = points[2]; points[5] = y_off + HexWidth_2;
    points[6] = points[0]; points[7] = points[5];
    points[8] = points[0]; points[9] = points[1];
    return 5;
  }

  public int HexOutline (float[] points, bool[] contour, HexCoor hex)
  {
    // Flag i tells whether the edge from point i to point i+1 borders a neighbour of different
    // elevation. Bottom-left and bottom-right corners are added only when the down-left or
    // down-right cell is missing, so the result has 4 to 6 points and needs room for 12 floats and
    // 6 flags.
    int elevation = _map.Elevation (hex);
    int x_off = Xoffset (hex), y_off = Yoffset (hex);

    int count = 0;
    if (_map.IsHex (DirectionValue.DownLeftDir, hex, ref _thex))
    {
      _map.Elevation (_thex);

      contour[count] = _map.IsHex (DirectionValue.UpLeftDir, hex, ref _thex) ? 
        (elevation != _map.Elevation (_thex)) : false;
      points[2 * count] = x_off - HexWidth + HexOff;
      points[2 * count++ + 1] = y_off;
    }
    else
    {
      contour[count] = false;
      points[2 * count] = x_off - HexOff;
      points[2 * count++ + 1] = y_off + HexHeight_2;

      // not at map perimeter
      contour[count] = _map.IsHex (DirectionValue.UpLeftDir, hex, ref _thex) ? 
        (elevation != _map.Elevation (_thex)) : false;
      points[2 * count] = x_off - HexWidth + HexOff;
      points[2 * count++ + 1] = y_off;
    }

    contour[count] = _map.IsHex (DirectionValue.UpDir, hex, ref _thex) ? 
      (elevation != _map.Elevation (_thex)) : false;
    points[2 * count] = x_off - HexOff; points[2 * count++ + 1] = y_off - HexHeight_2;

    contour[count] = _map.IsHex (DirectionValue.UpRightDir, hex, ref _thex) ? 
      (elevation != _map.Elevation (_thex)) : false;
    points[2 * count] = x_off + HexOff; points[2 * count++ + 1] = y_off - HexHeight_2;

    if (_map.IsHex (DirectionValue.DownRightDir, hex, ref _thex))
    {
      _map.Elevation (_thex);

      points[2 * count] = x_off + HexWidth - HexOff; points[2 * count++ + 1] = y_off;
    }
    else
    {
      // not at map perimeter

      contour[count] = _map.IsHex (DirectionValue.DownRightDir, hex, ref _thex) ?
        (elevation > _map.Elevation (_thex)) : false;
      points[2 * count] = x_off + HexWidth - HexOff; points[2 * count++ + 1] = y_off;
      points[2 * count] = x_off + HexOff; points[2 * count++ + 1] = y_off + HexHeight_2;
    }
    return count;
  }

}
