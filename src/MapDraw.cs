/*
 * Draws a hex map view on an Android canvas and turns touch gestures into a selected hot hex, a
 * dragged walk and fire-mode changes. OnDraw paints the background map bitmap, then ditch and
 * bridge-damage marks for the visible hexes, then the hot marker, wire marks, labels, the message,
 * walk arrows and path arrows. The gesture overrides turn a touched pixel into _warm, move it to
 * _hot through NewHot, grow or trim _walk while a long press drags, and raise OnPeek, OnSelect or
 * OnPoke. The virtual status hooks return empty defaults, so game state comes from a subclass. Map
 * bitmaps, the filename registry and the chart scaling are static and shared by all instances, so
 * SetMapBitmap must register a filename before Startup loads it.
 */
#pragma warning disable 1998

using System;
using System.Diagnostics;
using System.Collections.Generic;
using Android.Util;
using Android.Content;
using Android.Graphics;

public class MapDraw : Geometry {

   public delegate void Picker();
   /// <summary>
   /// Raised by NewHot, but only when the hot hex actually changes.
   /// </summary>
   public event Picker OnPeek;
   public event Picker OnSelect;
   public delegate void PickerBool(bool option);
   /// <summary>
   /// The flag is false on a single tap in fire mode and on a long single release; after a long
   /// double release it is _did_move, which tells the listener whether a walk was dragged.
   /// </summary>
   public event PickerBool OnPoke;

   /// <summary>
   /// Only one marker is drawn, in this priority: the big circle during a long press, then the
   /// crosshair in fire mode, then the blinking hex outline. The blink switches every 500 ms,
   /// counted from _last, which NewHot resets. For example, delta 1200 gives 1200/500 = 2, which is
   /// even, so the outline shows; delta 1700 gives 3, so it is hidden. A blocked view draws nothing
   /// unless IsAI returns true.
   /// </summary>
   private void DrawHot(Canvas canvas) {
      if (_is_blocked && !IsAI()) {
         return;
      }
      long delta = _watch.ElapsedMilliseconds - _last;
      bool bright = ((delta/500) %2 == 0);
      if (_is_bighot) {
         DrawCircleHot(canvas);
         return;
      }
      if (_fire_mode) {
         DrawAimingHot(canvas);
         return;
      }
      if (_blink) {
         if (bright) {
            DrawHexHot(canvas);
         }
      }
   }

   /// <summary>
   /// Crosshair of a radius-8 circle and two 32-pixel strokes, centered on the hot hex.
   /// </summary>
   private void DrawAimingHot(Canvas canvas) {
      int x = Xoffset(_hot);
      int y = Yoffset(_hot);
      canvas.DrawCircle(x, y, 8, _hot_pen);
      canvas.DrawLine(x, y-16, x, y+16, _hot_pen);
      canvas.DrawLine(x-16, y, x+16, y, _hot_pen);
   }

   /// <summary>
   /// While a long press drags, the circle follows the last hex accepted into _walk rather than the
   /// hex where the press started.
   /// </summary>
   private void DrawCircleHot(Canvas canvas) {
      HexCoor hex = _hot;
      if (_walk.Count > 0) {
         hex = _walk[_walk.Count-1];
      }
      int x = Xoffset(hex);
      int y = Yoffset(hex);
      canvas.DrawCircle(x, y, 32, _hot_pen);
   }

   /// <summary>
   /// HotHex fills _points with count (x,y) vertices. The path uses vertices 0 through count-2, and
   /// Close joins the last of these back to vertex 0.
   /// </summary>
   private void DrawHexHot(Canvas canvas) {
      int count = HotHex(_points, _hot);
      _polygon.Reset();
      _polygon.MoveTo(_points[0],_points[1]);
      for (int i = 1; i < count-1; ++i) {
         _polygon.LineTo(_points[2*i+0],_points[2*i+1]);
      }
      _polygon.Close();
      canvas.DrawPath(_polygon, _hot_pen);
   }

   /// <summary>
   /// Walks every hex of the whole map, not just the visible region, and reuses one HexCoor so the
   /// loop allocates nothing per hex.
   /// </summary>
   private void IWiredDraw(Canvas canvas) {
      if (_wired) {
         HexCoor hex = new HexCoor(-1,-1);
         for (int i = 0; i < _map.Width; ++i) {
            for (int j = 0; j < _map.Height; ++j) {
               hex.Set(i,j);
               WiredDraw(canvas, hex);
            }
         }
      }
   }

   /// <summary>
   /// A mark for the hex itself, then marks on the up, up-left and up-right sides; no lower side is
   /// checked here.
   /// </summary>
   private void WiredDraw(Canvas canvas, HexCoor hex) {
      if (HasWired(hex)) {
         WiredDraw(canvas, hex, DirectionValue.NoDir);
      }
      if (HasWired(hex,DirectionValue.UpDir)) {
         WiredDraw(canvas, hex, DirectionValue.UpDir);
      }
      if (HasWired(hex,DirectionValue.UpLeftDir)) {
         WiredDraw(canvas, hex, DirectionValue.UpLeftDir);
      }
      if (HasWired(hex,DirectionValue.UpRightDir)) {
         WiredDraw(canvas, hex, DirectionValue.UpRightDir);
      }
   }

   /// <summary>
   /// Shifts from the hex center to the side's midpoint. Up moves half a hex height; the two upper
   /// diagonals move a quarter height up and half a width sideways. The hex itself gets MsgW and a
   /// side gets a lowercase "w".
   /// </summary>
   private void WiredDraw(Canvas canvas, HexCoor hex, DirectionValue dir) {
      int x = Xoffset(hex);
      int y = Yoffset(hex);
      switch (dir) {

      case DirectionValue.UpDir:
         y -= HexHeight_2;
         break;

      case DirectionValue.UpLeftDir:
         y -= HexHeight_2/2;
         x -= HexWidth_2;
         break;

      case DirectionValue.UpRightDir:
         y -= HexHeight_2/2;
         x += HexWidth_2;
         break;
      }
      string text = (dir == DirectionValue.NoDir)? MsgW : "w";
      // _font[1] is shared, so the TextAlign and Color set here stay on the paint for later users.
      Paint paint = _font[1];
      paint.TextAlign = Paint.Align.Center;
      paint.Color = Color.Black;
      // A black copy one pixel right and up, with the white text drawn over it, gives a drop
      // shadow.
      canvas.DrawText(text, x+1, y-1, paint);
      paint.Color = Color.White;
      canvas.DrawText(text, x, y, paint);
   }

   private void ILabelsDraw(Canvas canvas) {
      if (_labels) {
         VLabelsDraw(canvas);
      }
   }

   private void VLabelsDraw(Canvas canvas) {
      foreach (MapLabel label in _map.MapLabels) {
         LabelDraw(canvas, label);
      }
   }

   /// <summary>
   /// label.Size indexes _font directly, so it must be 0 to 3, which selects the 12, 14, 20 or 32
   /// size. The paint keeps its previous TextAlign if the alignment matches no case, and keeps
   /// white if the label type matches no case.
   /// </summary>
   private void LabelDraw(Canvas canvas, MapLabel label) {
      LabelCoor hex = label.MapHex;
      int size = label.Size;
      AlignValue alignment = label.Alignment;
      string msg = label.Value;
      float x = Xfloatoff(hex);
      float y = Yfloatoff(hex);
      Paint paint = _font[size];
      switch (alignment) {

      case AlignValue.LeftAlign:
         paint.TextAlign = Paint.Align.Left;
         // The "+" marks the anchor point. Text aligned left starts at x, so the marker comes
         // first; text aligned right ends at x, so it goes last.
         msg = "+ " + msg;
         break;

      case AlignValue.CenterAlign:
         paint.TextAlign = Paint.Align.Center;
         break;

      case AlignValue.RightAlign:
         paint.TextAlign = Paint.Align.Right;
         msg = msg + " +";
         break;
      }
      paint.Color = Color.White;
      // Four white copies offset one pixel diagonally form a halo behind the colored text drawn
      // last.
      canvas.DrawText(msg, x+1, y-1, paint);
      canvas.DrawText(msg, x-1, y-1, paint);
      canvas.DrawText(msg, x+1, y+1, paint);
      canvas.DrawText(msg, x-1, y+1, paint);

      switch (label.Type) {

      case LabelType.PlainLabel:
         paint.Color = Color.Rgb(0,0,0);
         break;

      case LabelType.WaterLabel:
         paint.Color = Color.Rgb(0,0,255);
         break;

      case LabelType.ForestLabel:
         paint.Color = Color.Rgb(0,102,0);
         break;
      }
      canvas.DrawText(msg, x, y, paint);
   }

   private void IMessageDraw(Canvas canvas) {
      string msg = _message;
      // The anchor is copied into _safe_hex before the validity check, so the check and the
      // drawing use the same value. The empty-string test also comes before msg[msg.Length-1],
      // which would fail on an empty message.
      _safe_hex.Set(_hex);
      if ((msg != "") && _safe_hex.IsValid()) {
         Paint paint = _map_font;
         paint.TextAlign = Paint.Align.Center;
         paint.Color = Color.Black;
         int x = Xoffset(_safe_hex);
         int y = Yoffset(_safe_hex)+4;
         // Six black copies around the text form an outline. The final color then depends on the
         // last character: 'B' gives red, 'D' gives yellow, and anything else gives white.
         canvas.DrawText(msg, x-1, y-1, paint);
         canvas.DrawText(msg, x+1, y-1, paint);
         canvas.DrawText(msg, x-1, y+1, paint);
         canvas.DrawText(msg, x+1, y+1, paint);
         canvas.DrawText(msg, x, y+1, paint);
         canvas.DrawText(msg, x+1, y, paint);
         if      (msg[msg.Length-1] == 'B') paint.Color = Color.Rgb(255,0,0);
         else if (msg[msg.Length-1] == 'D') paint.Color = Color.Rgb(255,255,0);
         else                     paint.Color = Color.White;
         canvas.DrawText(msg, x, y, paint);
      }
   }

   /// <summary>
   /// Like the other full-map passes, this walks every hex when its flag is set and reuses a single
   /// coordinate object.
   /// </summary>
   private void AllOutlineDraw(Canvas canvas) {
      if (_outlines) {
         HexCoor hex = new HexCoor(-1,-1);
         for (int i = 0; i < _map.Width; ++i) {
            for (int j = 0; j < _map.Height; ++j) {
               hex.Set(i,j);
               OutlineDraw(canvas, hex);
            }
         }
      }
   }

   private void AllContourDraw(Canvas canvas) {
      if (_contours) {
         HexCoor hex = new HexCoor(-1,-1);
         for (int i = 0; i < _map.Width; ++i) {
            for (int j = 0; j < _map.Height; ++j) {
               hex.Set(i,j);
               ContourDraw(canvas, hex);
            }
         }
      }
   }

   private void AllAreasDraw(Canvas canvas) {
      if (_is_areas) {
         HexCoor hex = new HexCoor(-1,-1);
         for (int i = 0; i < _map.Width; ++i) {
            for (int j = 0; j < _map.Height; ++j) {
               hex.Set(i,j);
               AreasDraw(canvas, hex);
            }
         }
      }
   }

   /// <summary>
   /// MapHex fills _points with the hex's corners. DrawLines with a count of 4 floats draws one
   /// segment between two consecutive corners: offset 0 is the top side, 2 the upper-right side and
   /// 4 the lower-right side. A border is drawn only where IsHex finds a neighbor in that direction
   /// (written into _thex) and the two area values differ.
   /// </summary>
   private void AreasDraw(Canvas canvas, HexCoor hex) {
      MapHex(_points, hex);
      if (_map.IsHex(DirectionValue.UpDir, hex, ref _thex)
            && (_map.Area(hex) != _map.Area(_thex))) {
         canvas.DrawLines(_points, 0, 4, _area_pen);
      }
      if (_map.IsHex(DirectionValue.UpRightDir, hex, ref _thex) 
            && (_map.Area(hex) != _map.Area(_thex))) {
         canvas.DrawLines(_points, 2, 4, _area_pen);
      }
      if (_map.IsHex(DirectionValue.DownRightDir, hex, ref _thex)
            && (_map.Area(hex) != _map.Area(_thex))) {
         canvas.DrawLines(_points, 4, 4, _area_pen);
      }
   }

   /// <summary>
   /// DrawLines without an offset treats each group of four floats in _points as a separate
   /// segment.
   /// </summary>
   private void OutlineDraw(Canvas canvas, HexCoor hex) {
      MapHex(_points, hex);
      canvas.DrawLines(_points, _hex_pen);
   }

   /// <summary>
   /// HexOutline returns a point count and marks in flags which sides to draw. Side i uses points i
   /// and i+1, which are floats 2i to 2i+3. The 7-point buffer covers i up to 5.
   /// </summary>
   private void ContourDraw(Canvas canvas, HexCoor hex) {
      bool[] flags = new bool[NumPoints];
      int count = HexOutline(_points, flags, hex);
      for (int i = 0; i < count; ++i) {
         if (flags[i]) {
            canvas.DrawLines(_points, i*2, 4, _contour_pen);
         }
      }
   }

   /// <summary>
   /// When SetMainBitmap had to decode a downsampled bitmap, _chart_scaling is above 1. The canvas
   /// is then scaled by that factor so the smaller bitmap fills the full-size view. Save and
   /// Restore keep the scaling from affecting the overlays drawn afterwards. _window spans the
   /// whole bitmap, so it serves as both source and destination.
   /// </summary>
   private void RegionDraw(Canvas canvas) {
      if (_chart_scaling != 1) {
         canvas.Save();
         canvas.Scale(_chart_scaling, _chart_scaling);
         canvas.DrawBitmap(_main_map, _window, _window, null);
         canvas.Restore();
      }
      else {
         canvas.DrawBitmap(_main_map, _window, _window, null);
      }
   }

   private Context _context;
   private Paint _hot_pen;
   private Paint _hex_pen;
   private Paint _contour_pen;
   private Paint _area_pen;
   private Paint _map_font;
   private bool _labels;
   private bool _wired;
   private bool _outlines;
   private bool _contours;
   private bool _is_areas;
   private bool _blink;
   private HexCoor _center;
   /// <summary>
   /// Anchor hex for _message. It is (-1,-1) when no message is shown.
   /// </summary>
   private HexCoor _hex;
   private HexCoor _safe_hex;
   /// <summary>
   /// Stopwatch time in ms of the last hot-hex change; the blink phase is measured from it.
   /// </summary>
   private long _last;
   /// <summary>
   /// True between a long press and its release; selects the big circle marker.
   /// </summary>
   private bool _is_bighot;
   /// <summary>
   /// Set when the first hex enters _walk during a long press, and read on release.
   /// </summary>
   private bool _did_move;
   private bool _fire_mode;
   private bool _is_blocked;
   /// <summary>
   /// These bitmaps are static and shared by every instance. Initialize decodes them only while
   /// they are still null.
   /// </summary>
   private static Bitmap _terrain2d;
   private static Bitmap _sides2d;
   private static Bitmap _main_map;
   /// <summary>
   /// Factor by which the main map bitmap was downsampled on decode, times the scale argument
   /// passed to SetMainBitmap.
   /// </summary>
   private static int _chart_scaling;
   private static Rect _window;
   protected ConditionValue _condition;
   protected static Bitmap _icons2d;

   /// <summary>
   /// Four bold anti-aliased sizes indexed by MapLabel.Size; index 1 is also used for wire marks.
   /// </summary>
   private Paint[] _font = new Paint[4];
   /// <summary>
   /// Shared by both constructors. Field initializers such as _watch, _options and the Rects run
   /// before it, so they are ready here. Overlays start with only hex outlines and blinking
   /// enabled.
   /// </summary>
   private void Initialize(Context context, Map map) {
      _context = context;
      _map = map;
      _hex = new HexCoor(-1,-1);
      _safe_hex = new HexCoor(-1,-1);
      _map_font = new Paint();
      _map_font.TextSize = 12;
      _font[0] = new Paint();
      _font[0].TextSize = 12;
      _font[0].AntiAlias = true;
      _font[0].SetTypeface(Typeface.DefaultBold);
      _font[1] = new Paint();
      _font[1].TextSize = 14;
      _font[1].AntiAlias = true;
      _font[1].SetTypeface(Typeface.DefaultBold);
      _font[2] = new Paint();
      _font[2].TextSize = 20;
      _font[2].AntiAlias = true;
      _font[2].SetTypeface(Typeface.DefaultBold);
      _font[3] = new Paint();
      _font[3].TextSize = 32;
      _font[3].AntiAlias = true;
      _font[3].SetTypeface(Typeface.DefaultBold);
      _labels = false;
      _wired = false;
      _outlines = true;
      _is_areas = false;
      _contours = false;
      _blink = true;
      _hex_pen = new Paint();
      if (Misc.IsOlder()) {
         _hex_pen.Color = Color.Rgb(122,122,122);
      }
      else {
         _hex_pen.Color = Color.Rgb(99,99,99);
      }
      _hex_pen.SetStyle(Paint.Style.Stroke);
      _contour_pen = new Paint();
      _contour_pen.Color = Color.Rgb(115,74,0);
      _contour_pen.StrokeWidth = 2;
      _contour_pen.SetStyle(Paint.Style.Stroke);
      _hot_pen = new Paint();
      _hot_pen.Color = Color.Rgb(255,0,0);
      _hot_pen.StrokeWidth = 2;
      _hot_pen.SetStyle(Paint.Style.Stroke);
      _area_pen = new Paint();
      _area_pen.Color = Color.Rgb(255,255,0);
      _area_pen.StrokeWidth = 2;
      _area_pen.SetStyle(Paint.Style.Stroke);
      _center = new HexCoor(1,1);
      _condition = ConditionValue.XNormalCond;
      if (_icons2d == null) {
         // _options has InScaled off, so icon sheets keep their native pixel size and the fixed
         // cell arithmetic in ContactOrigin and SideOrigin lines up.
         _icons2d = BitmapFactory.DecodeResource(Resources, 2130837538, _options);
      }
      if (_terrain2d == null) {
         _terrain2d = BitmapFactory.DecodeResource(Resources, 2130837524, _options);
      }
      if (_sides2d == null) {
         _sides2d = BitmapFactory.DecodeResource(Resources, 2130837525, _options);
      }
      // Starts the clock that DrawHot uses for blinking.
      _watch.Start();
   }

   /// <summary>
   /// Chains arrows from _hot through each walk hex. Each arrow is drawn at its "from" hex,
   /// pointing toward the next hex.
   /// </summary>
   private void DrawWalk(Canvas canvas) {
      if (_walk.Count > 0) {
         HexCoor from = _hot;
         foreach (HexCoor to in _walk) {
            DrawArrow(canvas, from, to);
            from = to;
         }
      }
   }

   /// <summary>
   /// Unlike the walk, the path starts at its own first element, so a one-element path draws
   /// nothing.
   /// </summary>
   private void DrawPath(Canvas canvas) {
      if (_path.Count > 0) {
         HexCoor from = _path[0];
         for (int i = 1; i < _path.Count; ++i) {
            HexCoor to = _path[i];
            DrawArrow(canvas, from, to);
            from = to;
         }
      }
   }

   /// <summary>
   /// FromTo gives NoDir for the same hex or a hex that is not adjacent, and then no arrow is
   /// drawn. Otherwise the arrow cell is ArrowCell plus the direction index, drawn 32 by 32 and
   /// centered on the "from" hex.
   /// </summary>
   private void DrawArrow(Canvas canvas, HexCoor from, HexCoor to) {
      DirectionValue dir = Direction.FromTo(from, to);
      if (dir == DirectionValue.NoDir) {
         return;
      }
      int cell = Direction.DirectionToInt(dir);
      int xoff = Xoffset(from)-16;
      int yoff = Yoffset(from)-16;
      _bitmap_dest.Set(xoff, yoff, xoff+32, yoff+32);
      ContactOrigin(ref _bitmap_src, ArrowCell+cell);
      canvas.DrawBitmap(_icons2d, _bitmap_src, _bitmap_dest, null);
   }

   /// <summary>
   /// The walk never contains _hot itself. A hex is accepted only if it differs from, and is
   /// adjacent to, the current end of the walk (or _hot when the walk is empty). Stepping back onto
   /// _hot clears the walk. Stepping onto an earlier walk hex cuts the walk at that entry. For
   /// example, with [A,B,C], moving onto B finds index 1 and leaves [A].
   /// </summary>
   private void AddWalk(HexCoor hex) {
      if (_walk.Count > 0) {
         HexCoor last = _walk[_walk.Count-1];
         if (!hex.Equals(last) && (Direction.FromTo(last,hex) != DirectionValue.NoDir)) {
            if (hex.Equals(_hot)) {
               _walk.Clear();
               return;
            }
            int index = 0;
            // The search stops before the last element, so reaching index Count-1 means the hex is
            // new.
            for (; index < _walk.Count-1; ++index) {
               if (hex.Equals(_walk[index])) {
                  break;
               }
            }
            if (index == _walk.Count-1) {
               _walk.Add(hex);
            }else{
               // Removes from the match to the end, including the matched hex itself.
               while (index < _walk.Count) {
                  _walk.RemoveAt(index);
               }
            }
         }
      }
      else if (!hex.Equals(_hot) && (Direction.FromTo(_hot,hex) != DirectionValue.NoDir)) {
         _walk.Add(hex);
         // _did_move is set only when the first hex is added; OnLongDown resets it.
         _did_move = true;
      }
   }

   /// <summary>
   /// Copies a width-by-height cell from (xorg,yorg) of a sheet, centered on (xoff,yoff). For
   /// example, a 42x36 cell at (100,50) lands on (79,32)-(121,68).
   /// </summary>
   private void Blit(Canvas canvas, Bitmap bitmap,
                     int xoff, int yoff, int width, int height, int xorg, int yorg) {
      _bitmap_src.Set(xorg, yorg, xorg + width, yorg + height);
      int hw = xoff - width/2;
      int hh = yoff - height/2;
      _bitmap_dest.Set(hw, hh, hw + width, hh + height);
      canvas.DrawBitmap(bitmap, _bitmap_src, _bitmap_dest, null);
   }

   /// <summary>
   /// Converts the scroll edges and view size into a range of hexes, using the scaled hex size.
   /// Half a column of margin is added on the left and a row on top, plus extra on the far sides.
   /// Clamping keeps xlow+width at most _map.Width-1 (and likewise for height), which the inclusive
   /// loops in AllPathsDraw rely on.
   /// </summary>
   private void RegionGet(out int xlow, out int ylow, out int width, out int height) {
      float pixelheight = HexHeight * Scale;
      float pixelwidth = HexWidth * Scale;
      xlow = (int)(LeftEdge/pixelwidth - 0.5);
      ylow = (int)(TopEdge/pixelheight - 1.0);
      width = (int)(Width/pixelwidth + 0.5) + 1;
      height = (int)(Height/pixelheight + 1.0) + 1;
      if (xlow < 0) xlow = 0;
      if (ylow < 0) ylow = 0;
      if ((xlow + width) >= _map.Width) {
         width = _map.Width - xlow - 1;
      }
      if ((ylow + height) >= _map.Height) {
         height = _map.Height - ylow - 1;
      }
   }
   
   // Damage
   private void DamageDraw(Canvas canvas, HexCoor hex) {
      // Steps from UpDir through DownLeftDir with Next. Only up, up-right and down-right move the
      // icon to a side; other directions keep the hex center.
      Direction dir = new Direction(DirectionValue.UpDir);
      while (dir.Value <= DirectionValue.DownLeftDir) {
         if (HasBridgeDamage(hex, dir.Value)) {
            int xoff = Xoffset(hex);
            int yoff = Yoffset(hex);
            switch (dir.Value) {

            case DirectionValue.UpDir:
               yoff -= HexHeight_2;
               break;

            case DirectionValue.UpRightDir:
               xoff += HexWidth_2;
               yoff -= HexHeight_2/2;
               break;

            case DirectionValue.DownRightDir:
               xoff += HexWidth_2;
               yoff += HexHeight_2/2;
               break;
            }
            _bitmap_dest.Set(xoff-16, yoff-16, xoff+16, yoff+16);
            ContactOrigin(ref _bitmap_src, DamageCell);
            canvas.DrawBitmap(_icons2d, _bitmap_src, _bitmap_dest, null);
         }
         dir.Next();
      }
   }

   // Ditch
   private void DitchDraw(Canvas canvas, HexCoor hex) {
      DirectionSet set = TankDitch(hex);
      // The low three bits pick one of cells 1 to 7 in DitchRow2D; 0 means there is no ditch. For
      // example, the value 5 becomes cell 4 and is blitted from (168, 468).
      int row = set.Value & 0x07;
      if (row != 0) {
         int xoff = Xoffset(hex);
         int yoff = Yoffset(hex);
         int xorg, yorg;
         SideOrigin(DitchRow2D, row, out xorg, out yorg);
         Blit(canvas, _sides2d, xoff, yoff, SideWidth2D, SideHeight2D, xorg, yorg);
      }
   }

   // Ferry
   private void FerryDraw(Canvas canvas, HexCoor hex) {
      DirectionSet dirset = FerryHas(hex);
      if (dirset.Has(DirectionValue.UpDir)) {
         // Shift 3 selects the second group of three direction columns in the ferry row.
         BridgeDraw(canvas, hex, FerryRow2D, DirectionValue.UpDir, 3);
      }
      if (dirset.Has(DirectionValue.UpRightDir)) {
         BridgeDraw(canvas, hex, FerryRow2D, DirectionValue.UpRightDir, 3);
      }
      if (dirset.Has(DirectionValue.DownRightDir)) {
         BridgeDraw(canvas, hex, FerryRow2D, DirectionValue.DownRightDir, 3);
      }
   }

   // Bridge
   private void BridgeDraw(Canvas canvas, HexCoor hex,
                           int row, DirectionValue dir, int shift) {
      // yorg is the row times SideHeight2D (36). xorg is a direction column (0, 1 or 2) plus the
      // shift in columns. For example, FerryRow2D with up-right and shift 3 gives xorg 42+126 =
      // 168 and yorg 288.
      int x = Xoffset(hex);
      int y = Yoffset(hex);
      int yorg = row*36;
      int xorg = 0;
      switch (dir) {

      case DirectionValue.UpDir:
         xorg = 0;
         break;

      case DirectionValue.UpRightDir:
         xorg = SideWidth2D;
         break;

      case DirectionValue.DownRightDir:
         xorg = 2*SideWidth2D;
         break;
      }
      xorg += shift*SideWidth2D;
      Blit(canvas, _sides2d, x, y, SideWidth2D, SideHeight2D, xorg, yorg);
   }

   /// <summary>
   /// The bounds are inclusive, so these loops rely on RegionGet's clamping to stay inside the map.
   /// </summary>
   private void AllPathsDraw(Canvas canvas, int xlow, int ylow, int width, int height) {
      HexCoor hex = new HexCoor(-1,-1);
      for (int i = xlow; i <= xlow+width; ++i) {
         for (int j = ylow; j <= ylow+height; ++j) {
            hex.Set(i,j);
            DitchDraw(canvas, hex);
            DamageDraw(canvas, hex);
         }
      }
   }

   /// <summary>
   /// Xoffset and Yoffset are unscaled map pixels, so they are multiplied by Scale before half the
   /// view is subtracted. For example, Scale 2, x 300 and Width 800 give 200.
   /// </summary>
   private void GetScrollTo(HexCoor hex, out float xto, out float yto) {
      int x = Xoffset(hex);
      int y = Yoffset(hex);
      xto = Scale*x - Width/2;
      yto = Scale*y - Height/2;
   }

   /// <summary>
   /// When an override returns true, the hot marker is still drawn while the view is blocked.
   /// </summary>
   protected virtual bool IsAI() {
      return false;
   }
   #region "render + gesture handling"

   /// <summary>
   /// The order sets the layering: background and side overlays first, then the hot marker, wire
   /// marks, labels and message, with the walk and path arrows on top.
   /// </summary>
   protected override void OnDraw(Canvas canvas) {
      base.OnDraw(canvas);
      int xlow, ylow, width, height;
      RegionGet(out xlow, out ylow, out width, out height);
      DrawAll(canvas, xlow, ylow, width, height);
      DrawHot(canvas);
      IWiredDraw(canvas);
      ILabelsDraw(canvas);
      IMessageDraw(canvas);
      DrawWalk(canvas);
      DrawPath(canvas);
   }
/// <summary>
/// Virtual so a subclass can add its own drawing around the background and side overlays.
/// </summary>
protected virtual void DrawAll(Canvas canvas, 
                                  int xlow, int ylow, int width, int height) {
       RegionDraw(canvas);
      AllPathsDraw(canvas, xlow, ylow, width, height);
   }

    protected void GrayDraw(Canvas canvas, HexCoor hex) {
      int x = Xoffset(hex);
      int y = Yoffset(hex);
      int xorg = 0;
      // Row 21 of the 30-pixel terrain rows, first column.
      int yorg = 21*30;
      Blit(canvas, _terrain2d, x, y, TerrainWidth2D, TerrainHeight2D, xorg, yorg);
    }

    // Virtual status functions

    protected virtual bool HasWired(HexCoor hex) {
      // The default reports no wire mark. This hook and the ones below return empty state unless a
      // subclass overrides them.
      return false;
   }

    protected virtual bool HasWired(HexCoor hex, DirectionValue dir) {
      return false;
   }

    protected virtual bool IsRubble(HexCoor hex) {
      return false;
   }

    protected virtual bool IsDamaged(HexCoor hex) {
      return false;
   }

    protected virtual bool HasBridgeDamage(HexCoor hex, DirectionValue dir) {
      return false;
   }

    protected virtual DirectionSet TankDitch(HexCoor hex) {
      return new DirectionSet(0);
   }

    protected virtual DirectionSet FerryHas(HexCoor hex) {
      return new DirectionSet(0);
   }

   /// <summary>
   /// Gates entry into fire mode in OnLongSingleUp.
   /// </summary>
   protected virtual bool ForcesInHex(HexCoor hex) {
      return false;
   }

      /// <summary>
      /// The previous hot hex is saved before the comparison, even when nothing changes, so
      /// OnLongSingleUp can compare the hot hex with _old_hot. Resetting _last restarts the blink
      /// in its bright phase.
      /// </summary>
      private void NewHot() {
         _old_hot.Set(_hot);
         if (!_warm.Equals(_hot)) {
            _hot.Set(_warm);
            _last = _watch.ElapsedMilliseconds;
            if (OnPeek != null) {
               OnPeek();
            }
         }
      }

      /// <summary>
      /// In fire mode a tap does not move the hot hex. The target is left in _warm and reported
      /// through OnPoke(false).
      /// </summary>
      protected override void OnSingleUp(float pixel_x, float pixel_y) {
         if (_is_blocked) {
            return;
         }
         base.OnSingleUp(pixel_x, pixel_y);
         Coordinates((int)pixel_x, (int)pixel_y, ref _warm);
         if (_fire_mode) {
            if (OnPoke != null) {
               OnPoke(false);
            }
         }
         else {
            NewHot();
         }
      }
      /// <summary>
      /// Resolves no coordinates; the listener works from the current hot hex.
      /// </summary>
      protected override void OnDoubleDown(float pixel_x, float pixel_y) {
         if (_is_blocked) {
            return;
         }
         base.OnDoubleDown(pixel_x, pixel_y);
         if (OnSelect != null) {
            OnSelect();
         }
      }
      /// <summary>
      /// Starts a drag: shows the big circle, clears the moved flag and makes the pressed hex hot.
      /// _walk is not cleared here.
      /// </summary>
      protected override void OnLongDown(float pixel_x, float pixel_y) {
         if (_is_blocked) {
            return;
         }
         base.OnLongDown(pixel_x, pixel_y);
         Coordinates((int)pixel_x, (int)pixel_y, ref _warm);
         _is_bighot = true;
         _did_move = false;
         NewHot();
      }
      protected override void OnLongMove(float pixel_x, float pixel_y) {
         if (_is_blocked) {
            return;
         }
         base.OnLongMove(pixel_x, pixel_y);
         // A fresh coordinate object is used so _warm is not touched while dragging; a hex is
         // passed to AddWalk only when Inside accepts the point for it.
         HexCoor hex = new HexCoor(-1,-1);
         int x = (int)pixel_x;
         int y = (int)pixel_y;
         Coordinates(x, y, ref hex);
         if (Inside(x, y, hex)) {
            AddWalk(hex);
         }
      }
      /// <summary>
      /// A dragged walk always ends fire mode. Without a drag, fire mode turns on when the released
      /// hex holds forces and either the hot/old-hot comparison finds a difference or fire mode was
      /// off; otherwise fire mode turns off.
      /// </summary>
      protected override void OnLongSingleUp(float pixel_x, float pixel_y) {
         if (_is_blocked) {
            return;
         }
         base.OnLongSingleUp(pixel_x, pixel_y);
         Coordinates((int)pixel_x, (int)pixel_y, ref _warm);
         _is_bighot = false;
         if (_did_move) {
            _fire_mode = false;
         }
         else {
            if (ForcesInHex(_warm) && ((_hot != _old_hot) ||  (!_fire_mode))) {
               _fire_mode = true;
            }
            else {
               _fire_mode = false;
            }
         }
         if (OnPoke != null) {
            OnPoke(false);
         }
      }
      protected override void OnLongDoubleUp(float pixel_x, float pixel_y) {
         if (_is_blocked) {
            return;
         }
         base.OnLongDoubleUp(pixel_x, pixel_y);
         Coordinates((int)pixel_x, (int)pixel_y, ref _warm);
         _is_bighot = false;
         _fire_mode = false;
         if (OnPoke != null) {
            OnPoke(_did_move);
         }
      }
      #endregion

      // Pontoon

       protected void PontoonDraw(Canvas canvas, 
                                 HexCoor hex, DirectionValue dir) {
            // Only water hexes get a pontoon. The column is 0 to 2 by direction, plus 3 for the
            // damaged version; other directions draw nothing. For example, up-right and damaged
            // gives phase 4, which is xorg 144 and yorg 20*30 = 600.
            Terrain ground = _map.Ground(hex);
         if (ground == Terrain.XWaterHex) {
            int yorg = PontoonRow2D;
            int phase = -1;
            switch (dir) {

            case DirectionValue.UpDir:
               phase = 0;
               break;

            case DirectionValue.UpRightDir:
               phase = 1;
               break;

            case DirectionValue.DownRightDir:
               phase = 2;
               break;
            }
            if (phase != -1) {
               int xoff = Xoffset(hex);
               int yoff = Yoffset(hex);
               if (IsDamaged(hex)) {
                  phase += 3;
               }
               int xorg = phase*TerrainWidth2D;
               yorg = yorg*TerrainHeight2D;
               Blit(canvas, _terrain2d, xoff, yoff, TerrainWidth2D, TerrainHeight2D, xorg, yorg);
            }
         }
      }

      /**
      * OnLayout
      *
      */

      protected override void OnLayout(bool changed, int left, int top,
            int right, int bottom) {
         // While tracking is on, the view re-centers on the hot hex after each layout pass, since
         // the view size may have changed.
         base.OnLayout(changed, left, top, right, bottom);
         if (_is_track) {
            ScrollTo(_hot);
         }
      }

      /// <summary>
      /// An empty string means there is no message; IMessageDraw tests for it.
      /// </summary>
      private string _message = "";

      public MapDraw(Context context, Map map) : base(context, map) {
         Initialize(context, map);
      }
      public MapDraw(Context context, IAttributeSet attributes, Map map) :
       base(context, attributes, map) {
         Initialize(context, map);
      }

      /// <summary>
      /// Blink clock, started in Initialize.
      /// </summary>
      private Stopwatch _watch = new Stopwatch();
      private Path _polygon = new Path();
      private bool _is_track = true;
      /// <summary>
      /// Scratch buffer of 7 (x,y) points, filled again by each MapHex, HotHex or HexOutline call
      /// before use.
      /// </summary>
      private float[] _points = new float[14];
      /// <summary>
      /// Receives the neighbor hex from IsHex in AreasDraw.
      /// </summary>
      private HexCoor _thex = new HexCoor(-1,-1);
      protected HexCoor _hot = new HexCoor(0,0);
      /// <summary>
      /// _warm is the last touched hex, _hot the current selection, and _old_hot the hot hex before
      /// the last NewHot.
      /// </summary>
      protected HexCoor _warm = new HexCoor(0,0);
      protected HexCoor _old_hot = new HexCoor(0,0);
      /// <summary>
      /// Hexes dragged through during a long press, in order and excluding _hot.
      /// </summary>
      protected List<HexCoor> _walk = new List<HexCoor>();
      protected List<HexCoor> _path = new List<HexCoor>();

      protected BitmapFactory.Options _options = new BitmapFactory.Options { InScaled = false };
      protected Rect _bitmap_dest = new Rect();
      protected Rect _bitmap_src = new Rect();

      /// <summary>
      /// The map bitmap is reloaded only when the filename changes. The old static bitmap is
      /// dropped and collected first so its memory can be reclaimed before the new decode. The
      /// filename must have been registered with SetMapBitmap, or the dictionary lookup throws. An
      /// invalid hex keeps the previous hot hex.
      /// </summary>
      public virtual void Startup(string filename, HexCoor hex) {
         if (_filename != filename) {
            _filename = filename;
            if (_main_map != null) {
               _main_map = null;
               GC.Collect();
            }
            int id = _map_bitmap[_filename];
            SetMainBitmap(id, 1);
         }
         if (hex.IsValid()) {
            _hot.Set(hex);
         }
         _walk.Clear();
         _center = new HexCoor(1,1);
         _message = "";
         _hex.Set(-1,-1);
         _fire_mode = false;
         _path.Clear();
         // This sets the view size from the bitmap scaled back up to full resolution, matching
         // the size that SetMainBitmap sets.
         SetWidth(_chart_scaling*_main_map.Width);
         SetHeight(_chart_scaling*_main_map.Height);
         // Rescrolls at the current scale so the new size takes effect before centering on the hot
         // hex.
         SetScale(Scale, false);
         ScrollTo(_hot);
      }

      public bool FireMode {
         get { return _fire_mode; }
         set { _fire_mode = value; }
      }

      public bool IsBlocked {
         get { return _is_blocked; }
         set { _is_blocked = value; }
      }

      /// <summary>
      /// Returns the live object, so changing it changes the selection; SetHot copies the value
      /// instead.
      /// </summary>
      public HexCoor Hot {
         get { return _hot; }
      }

      public void SetHot(HexCoor hex) {
         _hot.Set(hex);
      }

      public HexCoor Warm {
         get { return _warm; }
         // Replaces the reference; later taps write into the object supplied here.
         set { _warm = value; }
      }

      public List<HexCoor> Walk {
         get { return _walk; }
         // The list is stored as given, so AddWalk then changes the caller's list.
         set { _walk = value; }
      }

      public List<HexCoor> Path {
         get { return _path; }
         set { _path = value; }
      }

      public bool Contours {
         get { return _contours; }
         set { _contours = value; }
      }

      // Bitmaps
      public static void ContactOrigin(ref Rect rect, int cell) {
         int width = 32;
         int height = 32;
         int columns = 12;
         int xorg = (cell%columns)*width;
         int yorg = (cell/columns)*height;
         rect.Set(xorg, yorg, xorg+width, yorg+height);
      }

      /// <summary>
      /// The value is 1-based and becomes cell value-1 in 7-column rows starting at the given row;
      /// values above 7 wrap onto the next row.
      /// </summary>
      private static void SideOrigin(int row, int value, out int xoff, out int yoff) {
         int cell = value - 1;
         xoff = (cell%SideColumns)*SideWidth2D;
         yoff = row*SideHeight2D + (cell/SideColumns)*SideHeight2D;
      }

       /// <summary>
       /// The first id registered for a filename wins; later registrations are ignored.
       /// </summary>
       public void SetMapBitmap(string filename, int id) {
         if (!_map_bitmap.ContainsKey(filename)) {
            _map_bitmap.Add(filename, id);
          }
      }

       /// <summary>
       /// Decodes only when no map bitmap is loaded; otherwise it reuses the loaded one with its
       /// existing scaling. Each failed decode doubles _chart_scaling and uses it as InSampleSize,
       /// so retries run at 1/2, 1/4 and 1/8 size, and the loop stops before 16. For example, two
       /// failures then a success leave _chart_scaling at 4 times scale. The view size is set to
       /// the bitmap size times that factor, so scroll and hex math stay in full-resolution pixels.
       /// </summary>
       public void SetMainBitmap(int id, int scale) {
         if (_main_map == null) {
           BitmapFactory.Options options = new BitmapFactory.Options 
                                           { InScaled = false };
           _chart_scaling = 1;
            while ((_main_map == null) && (_chart_scaling < 16)) {
               try {
                  _main_map = BitmapFactory.DecodeResource(Resources, id, options);
                  _chart_scaling *= scale;
                  Console.WriteLine("SetMainBitmap {0}", _chart_scaling);
               }
               catch {
                  _chart_scaling *= 2;
                  options.InSampleSize = _chart_scaling;
               }
            }
         }
         int width = _main_map.Width;
         int height = _main_map.Height;
         _window = new Rect(0, 0, width, height);
         SetWidth(_chart_scaling*width);
         SetHeight(_chart_scaling*height);
      }

      /// <summary>
      /// The hex is copied with Set, so later changes to the caller's object do not move the
      /// message.
      /// </summary>
      public void SetMessage(string message, HexCoor hex) {
         _message = message;
         _hex.Set(hex);
      }
      public void ClearMessage() {
         _message = "";
         _hex.Set(-1,-1);
      }

      // Cache public access
      public Bitmap Icons2d { get { return _icons2d; } }

      // Labels
      public bool Labels {
         get { return _labels; }
         set { _labels = value; }
      }

      /**
      * ScrollTo
      *
      */
      public void ScrollTo(HexCoor hex) {
         float x, y;
         GetScrollTo(hex, out x, out y);
         SetLeftEdge(x);
         SetTopEdge(y);
         _hot.Set(hex);
      }

      public void MinimalTo(HexCoor hex) {
         // Passes the hex's pixel offsets to the inherited MinimalTo overload, then makes the hex
         // hot.
         MinimalTo(Xoffset(hex), Yoffset(hex));
         _hot.Set(hex);
      }

      // Track
      public bool IsTrack {
         // Read by OnLayout to decide whether to re-center on the hot hex.
         get { return _is_track; }
         set { _is_track = value; }
      }

      /// <summary>
      /// Maps a map filename to its bitmap resource id; shared by all instances.
      /// </summary>
      private static Dictionary<string, int> _map_bitmap = new Dictionary<string, int>();
      /// <summary>
      /// Filename of the loaded static map bitmap; Startup compares against it to skip reloading.
      /// </summary>
      private static string _filename = "";

      // Defines
       private const string MsgN = "N";
       private const string MsgNE = "NE";
       private const string MsgE = "E";
       private const string MsgSE = "SE";
       private const string MsgS = "S";
       private const string MsgSW = "SW";
       private const string MsgW = "W";
       private const string MsgNW = "NW";
       public const int ContactWidth = 12;
       public const int XCellWidth = 32;
       public const int XCellHeight = 32;
      /// <summary>
      /// Number of points in _points and entries in the contour flags.
      /// </summary>
      private const int NumPoints = 7;

      // Terrain2d
      private const int TerrainColumns2D = 6;
      /// <summary>
      /// Terrain sheet cells are 36 by 30 pixels; PontoonDraw and GrayDraw multiply rows and
      /// columns by these.
      /// </summary>
      private const int TerrainWidth2D = 36;
      private const int TerrainHeight2D = 30;
      private const int RubbleColumns2D = 3;

      // Contact cell constants
      public const int OutlineCell = 0;
      public const int Mine1Cell = 1;
      public const int Mine2Cell = 2;
      public const int Mine3Cell = 3;
      public const int UnknownCell = 4;
      public const int BunkerCell = 5;
      public const int ImprovedCell = 6;
      public const int SourceCell = 7;
      public const int ObstacleCell = 9;
      public const int PillboxCell = 10;
      public const int TrenchCell = 11;
      public const int DamageCell = 12;
      public const int FlashCell = 13;
      public const int TravelCell = 14;
      public const int ArrowCell = 15;
      public const int DisruptedCell = 21;
      public const int BrokenCell = 22;
      public const int SpottedCell = 23;
      public const int CompassCell = 24;
      public const int GreenTimerCell = 25;
      public const int YellowTimerCell = 26;
      public const int RedTimerCell = 27;
      public const int OrangeTimerCell = 28;
      public const int LOSCell = 29;
      public const int HasBridgeCell = 30;
      public const int SchematicCell = 36;
      public const int AxisGraphicalCell = 96;
      public const int AlliedGraphicalCell = 144;
      public const int PartisanCell = 200;
      public const int SAMCell = 201;
      public const int PersistentCell = 203;
      public const int NonPersistCell = 214;
      public const int RadiationCell = 215;
      public const int DeceptionCell = 204;
      public const int CongestionCell = 206;
      public const int DesertedCell = 207;
      public const int FortCell = 208;
      public const int PlottedCell = 209;

      // Side constants
      private const int SideColumns = 7;
      private const int SideWidth2D = 42;
      private const int SideHeight2D = 36;

      private const int StreamRow2D = 0;
      private const int RiverRow2D =  1;
      private const int GullyRow2D =  2;
      private const int LtBridgeRow2D =  3;
      private const int MedBridgeRow2D =  4;
      private const int HvyBridgeRow2D =  5;
      private const int CliffRow2D =  6;
      private const int EmbankRow2D =  7;
      private const int FordRow2D =  8;
      /// <summary>
      /// Shares row 8 with fords; FerryDraw tells them apart through the column shift.
      /// </summary>
      private const int FerryRow2D =  8;
      private const int CanalRow2D =  9;
      private const int DikeRow2D =  10;
      private const int EscarpRow2D =  11;
      private const int DuneRow2D =  12;
      private const int DitchRow2D = 13;

   private const int ForestRow2D = 0;
   private const int OrchardRow2D = 1;
   private const int RoughRow2D = 2;
   private const int MarshRow2D = 3;
   private const int SwampRow2D = 4;
   private const int FieldRow2D = 5;
   private const int IndustrialRow2D = 6;
   private const int CityRow2D = 7;
   private const int TownRow2D = 8;
   private const int VillageRow2D = 9;
   private const int WaterRow2D = 10;
   private const int FrozenRow2D = 11;
   private const int SparseForestRow2D = 12;
   private const int SparseVillageRow2D = 15;
   private const int SparseOrchardRow2D = 17;
   private const int RubbleRow2D = 18;
   private const int BridgeRow2D =  19;
   private const int PontoonRow2D =  20;
   private const int ImpassRow2D = 21;
   /// <summary>
   /// Same row as ImpassRow2D; GrayDraw uses this row number written out directly.
   /// </summary>
   private const int GrayRow2D = 21;
   private const int BocageRow2D = 22;
   private const int VineyardRow2D = 23;
   private const int BrushRow2D = 24;
   private const int SparseBrushRow2D = 25;
   private const int BrokenRow2D = 26;
   private const int JungleRow2D = 27;
   private const int BigFerryRow2D = 28;
}
