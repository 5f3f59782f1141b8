/*
 * Draws the unit layer of a hex map on an Android canvas, on top of what the MapDraw base draws.
 * DrawAll runs the base drawing first. RegionDraw then visits each hex of the visible rectangle
 * and, for hexes with units, markers, objectives, sources or sites, stacks icon cells from
 * per-nation sheets and the shared _icons2d sheet. DrawSpecial adds the assault, block, flash and
 * fire-line overlays last. DoHighlight picks which counters get a highlight cell from the mode set
 * through SetHighlight, SetOwner, SetRange and Org. Nation sheets live in a static array that
 * Initialize clears and LoadIcons fills, so LoadIcons must run after construction before counters
 * appear.
 */
using System.Collections.Generic;
using System.Text;
using Android.Content;
using Android.Graphics;
using Android.Util;

public class ForcesDraw : MapDraw
{
	/// <summary>
	/// Cell indices into a nation's icon sheet. 0 is the plain counter background, and 1 and 2 are
	/// the two highlight variants chosen by AltHighlight. NationCell is used as an index into the
	/// shared _icons2d sheet, as the face of units that are not identified.
	/// </summary>
	public const int CounterCell = 0;
	public const int HighlightCell = 1;
	public const int AltHighlightCell = 2;
	public const int ObjectiveCell = 3;
	public const int NationCell = 4;
	
	/// <summary>
	/// Both flags gate overlays in DrawSpecial and start on.
	/// </summary>
	bool _assault_on = true;
	bool _flash_on = true;
	Scenario _scenario;
	/// <summary>
	/// When false, occupied hexes are drawn only as outline icons and objectives are skipped.
	/// </summary>
	bool _is_draw;
	bool _is_objective;
	bool _is_source;
	/// <summary>
	/// When true, markers, sites and sources take precedence over units in CounterDraw.
	/// </summary>
	bool _special;
	/// <summary>
	/// Firing hex that range highlighting measures from, filled by SetRange.
	/// </summary>
	HexCoor _location = new HexCoor(-1, -1);
	bool _is_division;
	Paint _fire_line;
	Paint _small_font;
	StringBuilder _builder = new StringBuilder();
	/// <summary>
	/// Current highlight mode, read by DoHighlight and RangeHighlight.
	/// </summary>
	HighlightValue _highlight;
	bool _alt_highlight;
	/// <summary>
	/// Organisation used by the spotter, org and unit highlight modes. Every mode change clears it.
	/// </summary>
	Item _org;
	/// <summary>
	/// Lists compared by IsOwned in owner highlight mode, replaced by SetOwner.
	/// </summary>
	List<Item> _owner = new List<Item>();
	List<Item> _other = new List<Item>();
	/// <summary>
	/// Firing counter for range highlighting. While it is null, both range checks return false.
	/// </summary>
	Counter _counter;
	Paint _div_paint;

	/// <summary>
	/// Scratch values reused across calls. RegionDraw overwrites _hex for every cell, so callees
	/// must not hold on to it.
	/// </summary>
	HexCoor _hex = new HexCoor(-1, -1);
	Direction _dir = new Direction(DirectionValue.UpDir);
	HexCoor _thex = new HexCoor(-1, -1);
	
	/// <summary>
	/// One icon sheet per nation, indexed by the NationValue cast to int. The array is static, so
	/// all instances share it.
	/// </summary>
	static Bitmap[] _icons2dx = new Bitmap[54];
	bool _ai_running;

	public ForcesDraw(Context context, Scenario scenario) : base(context, scenario)
	{
		Initialize(scenario);
	}
	
	public ForcesDraw(Context context, IAttributeSet attributes, Scenario scenario) : base(context, attributes, scenario)
	{
		Initialize(scenario);
	}
	
	/// <summary>
	/// Because _icons2dx is static, constructing any ForcesDraw clears the nation sheets for every
	/// instance, and they must be loaded again through LoadIcons.
	/// </summary>
	void Initialize(Scenario scenario)
	{
		_scenario = scenario;
		
		for (var i = 0; i < 54; ++i)
		{
			_icons2dx[i] = null;
		}
		_is_draw = true;
		_is_objective = true;
		_is_source = true;
		_special = false;
		
		// Red two-pixel stroke that DrawFire uses between the shoot and flash hexes.
		_fire_line = new Paint();
		_fire_line.Color = Color.Rgb(255,0,0);
		_fire_line.StrokeWidth = 2;
		_fire_line.SetStyle(Paint.Style.Stroke);
		
		// Eight-pixel centred text for the numbers printed on objectives.
		_small_font = new Paint();
		_small_font.TextSize = 8;
		_small_font.Color = Color.Black;
		_small_font.TextAlign = Paint.Align.Center;
		_small_font.AntiAlias = true;
		
		// Its colour is set per counter in DrawDivision just before each use.
		_div_paint = new Paint();

		_highlight = HighlightValue.XNoHigh;
		_org = null;
		_alt_highlight = false;
		_is_division = false;
	}
	
	/// <summary>
	/// Bounds are inclusive, so a width of 10 visits 11 columns. GrayDraw runs after TopDraw for
	/// the same hex, so the gray is laid on top of anything drawn there.
	/// </summary>
	void RegionDraw(Canvas canvas, int xlow, int ylow, int width, int height)
	{
		for (var x = xlow; x <= xlow + width; ++x)
		{
			for (var y = ylow; y <= ylow + height; ++y)
			{
				_hex.Set(x, y);
				if (SomethingToDraw(_hex))
				{
					TopDraw(canvas, _hex);
				}
				if (_scenario.HasHexFlag(_hex, Units.XImpassibleHex))
				{
					GrayDraw(canvas, _hex);
				}
			}
		}
	}

	/// <summary>
	/// Lets RegionDraw skip hexes with nothing to show. Returns true when SomethingInHexTS reports
	/// contents or there is an objective, marker, source or site to draw.
	/// </summary>
	bool SomethingToDraw(HexCoor hex)
	{
		if (_scenario.SomethingInHexTS(hex) || ObjectiveToDraw(hex) || MarkerToDraw(hex) || SourceToDraw(hex) || SiteToDraw(hex))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// An objective value of zero means the hex has no objective to show.
	/// </summary>
	bool ObjectiveToDraw(HexCoor hex)
	{
		return _is_objective && _scenario.GetObjective(hex).Value != 0;
	}
	
	/// <summary>
	/// Bits in the first mask count only in hexes that IsVisibleHex accepts, while bits in the
	/// second mask count whatever the visibility. A deception counts only when IsFOW is false for
	/// its side.
	/// </summary>
	bool MarkerToDraw(HexCoor hex)
	{
		if (_scenario.IsVisibleHex(hex))
		{
			uint flag = _scenario.HexFlags(hex);
			if ((flag & 52560127u) != 0)
			{
				return true;
			}
		}
		if (_scenario.HasHexFlag(hex, 1064960u))
		{
			return true;
		}
		if (_scenario.HasDeception(hex, SideValue.XAlliedSide) && !_scenario.IsFOW(SideValue.XAlliedSide))
		{
			return true;
		}
		if (_scenario.HasDeception(hex, SideValue.XAxisSide) && !_scenario.IsFOW(SideValue.XAxisSide))
		{
			return true;
		}
		return false;
	}
	
	/// <summary>
	/// A source is shown only if source display is on, the source belongs to a side, and IsFOW is
	/// false for that side.
	/// </summary>
	bool SourceToDraw(HexCoor hex)
	{
		var source = _scenario.Source(hex);
		var side = source.Side;
		return _is_source && side != SideValue.XNoSide && !_scenario.IsFOW(side);
	}
	
	/// <summary>
	/// Sites are shown for any owning side, with no IsFOW check.
	/// </summary>
	bool SiteToDraw(HexCoor hex)
	{
		var site = _scenario.Site(hex);
		var side = site.Side;
		return side != SideValue.XNoSide;
	}
	
	/// <summary>
	/// Chooses a single marker cell for the hex. The 1048576 bit is honoured even in hexes that are
	/// not visible. Every other bit needs a visible hex, and the first set bit in the listed order
	/// wins, so a hex with both 16 and 1 set uses cell 1. Returns false and leaves rect untouched
	/// when no handled bit applies.
	/// </summary>
	bool MarkerOrigin(HexCoor hex, ref Rect rect)
	{
		uint flag = _scenario.HexFlags(hex);
		
		if ((flag & 1048576u) != 0)
		{
			ContactOrigin(ref rect, 206);
			return true;
		}
		if (!_scenario.IsVisibleHex(hex))
		{
			return false;
		}
		if ((flag & 131072u) != 0)
		{
			ContactOrigin(ref rect, 203);
		}
		else if ((flag & 16777216u) != 0)
		{
			ContactOrigin(ref rect, 214);
		}
		else if ((flag & 33554432u) != 0)
		{
			ContactOrigin(ref rect, 215);
		}
		else if ((flag & 128u) != 0)
		{
			ContactOrigin(ref rect, 9);
		}
		else if ((flag & 16u) != 0)
		{
			ContactOrigin(ref rect, 1);
		}
		else if ((flag & 32u) != 0)
		{
			ContactOrigin(ref rect, 2);
		}
		else if ((flag & 64u) != 0)
		{
			ContactOrigin(ref rect, 3);
		}
		else if ((flag & 1u) != 0)
		{
			ContactOrigin(ref rect, 6);
		}
		else if ((flag & 2u) != 0)
		{
			ContactOrigin(ref rect, 11);
		}
		else if ((flag & 8u) != 0)
		{
			ContactOrigin(ref rect, 5);
		}
		else if ((flag & 4u) != 0)
		{
			ContactOrigin(ref rect, 10);
		}
		else if ((flag & 2097152u) != 0)
		{
			ContactOrigin(ref rect, 208);
		}
		else
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// With drawing off, occupied hexes get only cell 0 of _icons2d as an outline.
	/// </summary>
	void TopDraw(Canvas canvas, HexCoor hex)
	{
		if (_is_draw)
		{
			CounterDraw(canvas, hex);
			ObjectiveDraw(canvas, hex);
		}
		else if (_scenario.SomethingInHexTS(hex))
		{
			UnitOutlineDraw(canvas, hex);
		}
	}
	
	void UnitOutlineDraw(Canvas canvas, HexCoor hex)
	{
		// Icons are 32 pixels square and centred on the hex point, so the corner sits 16 pixels up
		// and to the left. Every blit in this class uses the same layout.
		int x = Xoffset(hex) - 16;
		int y = Yoffset(hex) - 16;
		ContactOrigin(ref _bitmap_src, 0);
		_bitmap_dest.Set(x, y, x + 32, y + 32);
		IconBlit(canvas, _icons2d, _bitmap_dest, _bitmap_src);		
	}
	
	/// <summary>
	/// The branch order decides what is shown. In special mode, markers, sites and sources replace
	/// units. Otherwise known forces are drawn over their marker, and unidentified units are drawn
	/// as a blank counter. Empty hexes show their marker, site and source. Pontoons go first, under
	/// everything, and engineer bridges go last, on top.
	/// </summary>
	void CounterDraw(Canvas canvas, HexCoor hex)
	{
		PontoonDraw(canvas, hex);
		if (_special && (MarkerToDraw(hex) || SourceToDraw(hex) || SiteToDraw(hex)))
		{
			TopMarkerDraw(canvas, hex);
			SiteDraw(canvas, hex);
			SourceDraw(canvas, hex);
		}
		else if (_scenario.ForcesInHexTS(hex))
		{
			if (MarkerToDraw(hex))
			{
				TopMarkerDraw(canvas, hex);
			}
			TopUnitDraw(canvas, hex);
		}
		else if (_scenario.UnknownInHexTS(hex))
		{
			UnknownDraw(canvas, hex);
		}
		else if (MarkerToDraw(hex))
		{
			TopMarkerDraw(canvas, hex);
			SiteDraw(canvas, hex);
			SourceDraw(canvas, hex);
		}
		else
		{
			SiteDraw(canvas, hex);
			SourceDraw(canvas, hex);
		}
		EngBridgeDraw(canvas, hex);
	}
	
	/// <summary>
	/// Walks the directions from UpDir until Valid fails. For hexes with forces, it draws cell 30
	/// plus the direction index for each direction where HasEngBridge reports a bridge.
	/// </summary>
	void EngBridgeDraw(Canvas canvas, HexCoor hex)
	{
		_dir.Value = DirectionValue.UpDir;
		while (_dir.Valid())
		{
			if (_scenario.ForcesInHexTS(hex))
			{
				if (_scenario.HasEngBridge(hex, _dir.Value, SideValue.XNoSide))
				{
					int x = Xoffset(hex) - 16;
					int y = Yoffset(hex) - 16;
					_bitmap_dest.Set(x, y, x + 32, y + 32);	
					int offset = Direction.DirectionToInt(_dir.Value);
					ContactOrigin(ref _bitmap_src, 30 + offset);
					IconBlit(canvas, _icons2d, _bitmap_dest, _bitmap_src);
				}
			}
			_dir.Next();
		}
	}
	
	/// <summary>
	/// Draws the objective cell from the owning nation's sheet and prints the value at the centre,
	/// 3 pixels low. A negative value prints as ? when IsFOW is true for the objective's side, and
	/// otherwise as (-value - 1) / 100. For example, -250 prints 2 and -100 prints 0.
	/// </summary>
	void ObjectiveDraw(Canvas canvas, HexCoor hex)
	{
		if (ObjectiveToDraw(hex))
		{
			int x = Xoffset(hex) - 16;
			int y = Yoffset(hex) - 16;
			var objective = _scenario.GetObjective(hex);
			NationValue nation = objective.Nation;
			ContactOrigin(ref _bitmap_src, ObjectiveCell);
			_bitmap_dest.Set(x, y, x + 32, y + 32);
			Bitmap nation_icons = NationIcons(nation);
			IconBlit(canvas, nation_icons, _bitmap_dest, _bitmap_src);
			
			_builder.Clear();
			int value = objective.Value;
			SideValue side = objective.Side();
			if (value < 0 && _scenario.IsFOW(side))
			{
				_builder.Append("?");
			}
			else
			{
				if (value < 0)
				{
					value = (-value - 1) / 100;
				}
				_builder.Append(value);
			}
			string text = _builder.ToString();
			int xx = Xoffset(hex);
			int yy = Yoffset(hex) + 3;
			canvas.DrawText(text, xx, yy, _small_font);
		}
	}
	
	/// <summary>
	/// Range test for hexes whose units are not identified. It uses the hex-based CanFire overload
	/// from _location and counts only hexes whose top side differs from the firing unit's side.
	/// </summary>
	bool RangeHighlight(HexCoor hex)
	{
		var counter = _counter;
		if (counter == null)
		{
			return false;
		}
		UnitItem unit = counter.Unit;
		return _highlight == HighlightValue.XRangeHigh && _scenario.TopSide(hex) != unit.Side() && 
			_scenario.CanFire(counter, _location, hex, AltFireValue.XNormalFire, false);
	}
	
	/// <summary>
	/// Uses the first counter only to pick the nation. It draws that nation's counter background,
	/// highlighted when in range, and then NationCell from _icons2d as the face instead of a unit
	/// symbol.
	/// </summary>
	void UnknownDraw(Canvas canvas, HexCoor hex)
	{
		int x = Xoffset(hex) - 16;
		int y = Yoffset(hex) - 16;
		_bitmap_dest.Set(x, y, x + 32, y + 32);	
		if (_scenario.Counters(hex).Count > 0)
		{
			var counter = _scenario.Counters(hex)[0];
			UnitItem unit = counter.Unit;
			NationValue nation = unit.Nation;
			int index = 0;
			if (RangeHighlight(hex))
			{
				index = _alt_highlight ? AltHighlightCell : HighlightCell;
			}
	
			ContactOrigin(ref _bitmap_src, index);
			Bitmap nation_icons = NationIcons(nation);
			IconBlit(canvas, nation_icons, _bitmap_dest, _bitmap_src);
			ContactOrigin(ref _bitmap_src, NationCell);
			IconBlit(canvas, _icons2d, _bitmap_dest, _bitmap_src);
		}
	}
	
	/// <summary>
	/// Checks only three neighbours: up, up-right and down-right. For each, it asks
	/// HasPontoonBridge about the neighbour in _thex and this hex, and draws through the
	/// three-argument PontoonDraw.
	/// </summary>
	void PontoonDraw(Canvas canvas, HexCoor hex)
	{
		if (_scenario.IsHex(DirectionValue.UpDir, hex, ref _thex) && _scenario.HasPontoonBridge(_thex, hex))
		{	
			PontoonDraw(canvas, hex, DirectionValue.UpDir);
		}
		if (_scenario.IsHex(DirectionValue.UpRightDir, hex, ref _thex) && _scenario.HasPontoonBridge(_thex, hex))
		{	
			PontoonDraw(canvas, hex, DirectionValue.UpRightDir);
		}
		if (_scenario.IsHex(DirectionValue.DownRightDir, hex, ref _thex) && _scenario.HasPontoonBridge(_thex, hex))
		{	
			PontoonDraw(canvas, hex, DirectionValue.DownRightDir);
		}
	}

	/// <summary>
	/// A deception icon replaces the marker entirely. MarkerOrigin can still return false for a hex
	/// that MarkerToDraw accepted, and then nothing is drawn. Cell 14 is laid over the marker when
	/// the penetrated flag is set and none of the XWMDFlags bits are.
	/// </summary>
	void TopMarkerDraw(Canvas canvas, HexCoor hex)
	{
		if (!DeceptionDraw(canvas, hex) && MarkerOrigin(hex, ref _bitmap_src))
		{
			int x = Xoffset(hex) - 16;
			int y = Yoffset(hex) - 16;
			_bitmap_dest.Set(x, y, x + 32, y + 32);
			IconBlit(canvas, _icons2d, _bitmap_dest, _bitmap_src);
			if (_scenario.HasHexFlag(hex, Units.XPenetratedHex) &&
				!_scenario.HasHexFlag(hex, Units.XWMDFlags))
			{
				ContactOrigin(ref _bitmap_src, 14);
				IconBlit(canvas, _icons2d, _bitmap_dest, _bitmap_src);
			}
		}	
	}
	
	/// <summary>
	/// The allied deception is checked first, so when both sides qualify only the allied icon is
	/// drawn. Returns whether an icon was drawn.
	/// </summary>
	bool DeceptionDraw(Canvas canvas, HexCoor hex)
	{
		if (_scenario.HasDeception(hex, SideValue.XAlliedSide) && !_scenario.IsFOW(SideValue.XAlliedSide))
		{
			DeceptionDraw(canvas, hex, SideValue.XAlliedSide);
		}
		else if (_scenario.HasDeception(hex, SideValue.XAxisSide) && !_scenario.IsFOW(SideValue.XAxisSide))
		{
			DeceptionDraw(canvas, hex, SideValue.XAxisSide);
		}
		else
		{
			return false;
		}
		return true;
	}
	
	/// <summary>
	/// Cells from 204 upward are indexed by the side value.
	/// </summary>
	void DeceptionDraw(Canvas canvas, HexCoor hex, SideValue side)
	{
		ContactOrigin(ref _bitmap_src, 204 + (int)side);
		int x = Xoffset(hex) - 16;
		int y = Yoffset(hex) - 16;
		_bitmap_dest.Set(x, y, x + 32, y + 32);
		IconBlit(canvas, _icons2d, _bitmap_dest, _bitmap_src);
	}
	
	/// <summary>
	/// Cell 7 plus the side value, from _icons2d.
	/// </summary>
	void SourceDraw(Canvas canvas, HexCoor hex)
	{
		if (SourceToDraw(hex))
		{
			int x = Xoffset(hex) - 16;
			int y = Yoffset(hex) - 16;
			var source = _scenario.Source(hex);
			SideValue side = source.Side;
			ContactOrigin(ref _bitmap_src, 7 + (int)side);
			_bitmap_dest.Set(x, y, x + 32, y + 32);
			IconBlit(canvas, _icons2d, _bitmap_dest, _bitmap_src);
		}
	}
	
	/// <summary>
	/// Cell 201 plus the side value, from _icons2d.
	/// </summary>
	void SiteDraw(Canvas canvas, HexCoor hex)
	{
		if (SiteToDraw(hex))
		{
			int x = Xoffset(hex) - 16;
			int y = Yoffset(hex) - 16;
			var site = _scenario.Site(hex);
			SideValue side = site.Side;
			ContactOrigin(ref _bitmap_src, 201 + (int)side);
			_bitmap_dest.Set(x, y, x + 32, y + 32);
			IconBlit(canvas, _icons2d, _bitmap_dest, _bitmap_src);
		}
	}
	
	/// <summary>
	/// Stacks up to four counters from the back. The rectangle starts offset by (-(n-1), n-1) and
	/// moves 2 right and 2 up between counters. With four counters, counter 3 is drawn at (-3, +3)
	/// and counter 0 at (+3, -3), where the face is then drawn. Relies on Counters(hex) holding at
	/// least the capped TotalUnits count.
	/// </summary>
	void TopUnitDraw(Canvas canvas, HexCoor hex)
	{
		int x = Xoffset(hex) - 16;
		int y = Yoffset(hex) - 16;
		_bitmap_dest.Set(x, y, x + 32, y + 32);	
		int num = _scenario.TotalUnits(hex);
		if (num > 4)
		{
			num = 4;
		}
		int pasle = 2;
		int paste = num - 1;
		_bitmap_dest.Offset(-paste, paste);
		for (var i = num - 1; i >= 0; --i)
		{
			var counter = _scenario.Counters(hex)[i];
			CounterDraw(canvas, counter, hex, _bitmap_dest);
			if (i != 0)
			{
				_bitmap_dest.Offset(pasle, -pasle);
			}
		}
		var face_counter = _scenario.Counters(hex)[0];
		DrawFace(canvas, face_counter, hex, _bitmap_dest, _icons2d);
	}
		
	/// <summary>
	/// The division bar is drawn before the symbol. Counter flag 256 blits cell 14 first, and flag
	/// 2097152 replaces the type symbol with cell 22. A null sheet draws nothing but the bar.
	/// </summary>
	void DrawFace(Canvas canvas, Counter counter, HexCoor hex, Rect dest, Bitmap bitmap)
	{
		UnitItem unit = counter.Unit;
		
		DrawDivision(canvas, counter, hex, dest);
		
		if (bitmap != null)
		{
			if (counter.HasFlag(256u))
			{
				ContactOrigin(ref _bitmap_src, 14);
				IconBlit(canvas, bitmap, dest, _bitmap_src);
			}
			int index = SchematicOffset(counter);
			if (counter.HasFlag(2097152u))
			{
				index = 22;
			}
			ContactOrigin(ref _bitmap_src, index);
			IconBlit(canvas, bitmap, dest, _bitmap_src);
		}
	}
	
	/// <summary>
	/// Finds the nearest ancestor for which IsDivisional is true, falling back to the unit itself,
	/// and fills a bar in its name-derived colour. The bar is drawn only in division mode, when
	/// IsFOW is false for the side or InZOC holds. For a 32-pixel rectangle, the bar starts 11
	/// pixels in from left and top and is 11 wide and 8 high.
	/// </summary>
	void DrawDivision(Canvas canvas, Counter counter, HexCoor hex, Rect dest)
	{
		UnitItem unit = counter.Unit;
		SideValue side = unit.Side();
		if (_is_division)
		{
			if (!_scenario.IsFOW(side) || _scenario.InZOC(hex, side))
			{
				Item org = unit.Up;
				while (org != null && !org.IsDivisional())
				{
					org = org.Up;
				}
				_div_paint.Color = ColorVal((org != null) ? org : unit);
				int xx = dest.Left + dest.Width() / 3 + 1;
				int yy = dest.Top + dest.Height() / 3 + 1;
				int ww = dest.Width() / 3 + 1;
				int hh = dest.Height() / 4;
				canvas.DrawRect(xx, yy, xx + ww, yy + hh, _div_paint);
			}
		}
	}
	
	/// <summary>
	/// Draws only the counter background from the nation sheet; the unit symbol is added by
	/// DrawFace.
	/// </summary>
	void CounterDraw(Canvas canvas, Counter counter, HexCoor hex, Rect dest)
	{
		UnitItem unit = counter.Unit;
		NationValue nation = unit.Nation;
		int index = 0;
		if (DoHighlight(counter, hex))
		{
			index = _alt_highlight ? AltHighlightCell : HighlightCell;
		}
		ContactOrigin(ref _bitmap_src, index);
		Bitmap nation_icons = NationIcons(nation);
		IconBlit(canvas, nation_icons, dest, _bitmap_src);
	}
	
	/// <summary>
	/// Returns null for a nation whose sheet was never loaded, and IconBlit then skips the blit.
	/// </summary>
	Bitmap NationIcons(NationValue nation)
	{
		return _icons2dx[(int)nation];
	}

	/// <summary>
	/// A null sheet leaves a gap instead of drawing.
	/// </summary>
	void IconBlit(Canvas canvas, Bitmap bitmap, Rect dest, Rect src)
	{
		if (bitmap != null)
		{
			canvas.DrawBitmap(bitmap, src, dest, null);
		}
	}
	
	/// <summary>
	/// The assault marker is drawn only when AssaultOn is set, and the block marker always. The
	/// flash and fire line are drawn only when FlashOn is set. Each needs a valid hex from the
	/// scenario.
	/// </summary>
	void DrawSpecial(Canvas canvas)
	{
		HexCoor def = _scenario.Defend;
		if (def.IsValid() && _assault_on)
		{
			DrawAssault(canvas, def);
		}
		HexCoor block = _scenario.Block;
		if (block.IsValid())
		{
			DrawBlock(canvas, block);
		}
		if (_flash_on)
		{
			HexCoor flash = _scenario.Flash;
			if (flash.IsValid())
			{
				DrawFlash(canvas, flash);
			}
			HexCoor shoot = _scenario.Shoot;
			if (shoot.IsValid())
			{
				DrawFire(canvas, shoot, flash);
			}
		}
	}

	void DrawAssault(Canvas canvas, HexCoor def)
	{
		ContactOrigin(ref _bitmap_src, 13);
		int x = Xoffset(def) - 16;
		int y = Yoffset(def) - 16;
		_bitmap_dest.Set(x, y, x + 32, y + 32);
		IconBlit(canvas, _icons2d, _bitmap_dest, _bitmap_src);
	}
	
	void DrawBlock(Canvas canvas, HexCoor block)
	{
		ContactOrigin(ref _bitmap_src, 29);
		int x = Xoffset(block) - 16;
		int y = Yoffset(block) - 16;
		_bitmap_dest.Set(x, y, x + 32, y + 32);
		IconBlit(canvas, _icons2d, _bitmap_dest, _bitmap_src);
	}
	
	/// <summary>
	/// Uses cell 13, the same cell as DrawAssault.
	/// </summary>
	void DrawFlash(Canvas canvas, HexCoor flash)
	{
		ContactOrigin(ref _bitmap_src, 13);
		int x = Xoffset(flash) - 16;
		int y = Yoffset(flash) - 16;
		_bitmap_dest.Set(x, y, x + 32, y + 32);
		IconBlit(canvas, _icons2d, _bitmap_dest, _bitmap_src);
	}
	
	/// <summary>
	/// The line runs centre to centre. No line is drawn when both hexes are equal or the shooter is
	/// off the map.
	/// </summary>
	void DrawFire(Canvas canvas, HexCoor shoot, HexCoor flash)
	{
		if (!shoot.Equals(flash) && _scenario.OnMap(shoot))
		{
			int x1 = Xoffset(shoot);
			int y1 = Yoffset(shoot);
			int x0 = Xoffset(flash);
			int y0 = Yoffset(flash);
			canvas.DrawLine(x1, y1, x0, y0, _fire_line);
		}
	}

	/// <summary>
	/// Decides whether a known counter gets the highlight cell under the current mode. Modes
	/// combined with !fow never highlight units of a side for which IsFOW is true. Even in XNoHigh,
	/// a counter with scratch bit 1 set is highlighted.
	/// </summary>
	bool DoHighlight(Counter counter, HexCoor hex)
	{
		var counter2 = _counter;
		UnitItem unit = counter.Unit;
		UnitItem unit2 = (counter2 != null) ? counter2.Unit : null;
		bool fow = _scenario.IsFOW(unit.Side());
		switch (_highlight)
		{
		case HighlightValue.XNoHigh:
			{
				return counter.HasScratch(1u);
			}
		case HighlightValue.XSpottedHigh:
			{
				return _scenario.IsSpotted(hex) == SpottedValue.SpottedYes;
			}
		case HighlightValue.XUsedHigh:
			{
				return counter.Movement != 0 && !fow;
			}
		// Flag 2097152 counts as disrupted here and also swaps the face to cell 22 in DrawFace.
		case HighlightValue.XDisruptedHigh:
			{
				return counter.HasFlag(2097152u) || _scenario.ReportDisrupted(counter);
			}
		case HighlightValue.XHQHigh:
			{
				return unit.IsHQ();
			}
		case HighlightValue.XEngHigh:
			{
				return (unit.Type == TypeValue.XEngineerType || unit.HasFlag(18u)) && !fow;
			}
		// Any strength different from FullStrength triggers this, whether above or below it.
		case HighlightValue.XStrengthHigh:
			{
				return counter.Strength != counter.FullStrength() && !fow;
			}
		case HighlightValue.XFixedHigh:
			{
				return counter.HasFlag(64u) && !fow;
			}
		case HighlightValue.XIsolatedHigh:
			{
				return counter.HasFlag(512u);
			}
		case HighlightValue.XArtSpotHigh:
			{
				return _scenario.IsObserver(counter, _org) && !fow;
			}
		// True for counters whose unit lies under _org, according to IsAbove.
		case HighlightValue.XOrgHigh:
			{
				return _org != null && _org.IsAbove(unit) && !fow;
			}
		case HighlightValue.XLowAmmoHigh:
			{
				return counter.HasFlag(32896u) && !fow;
			}
		case HighlightValue.XFatiguedHigh:
			{
				// Triggers at medium fatigue or worse, by FatigueValue ordering.
				return _scenario.FatigueLevel(counter) >= FatigueValue.XMedFatigue && !fow;
			}
		case HighlightValue.XDetachedHigh:
			{
				return counter.HasFlag(1024u) && !fow;
			}
		// Needs the counter from SetRange, a unit on the opposing side, and the counter-based
		// CanFire from _location.
		case HighlightValue.XRangeHigh:
			{
				return unit2 != null && unit.Side() != unit2.Side() && _scenario.CanFire(counter2, _location, counter, hex, false);
			}
		case HighlightValue.XOwnerHigh:
			{
				return IsOwned(unit);
			}
		// Highlights hexes for which RoadStack is false.
		case HighlightValue.XRoadHigh:
			{
				return !_scenario.RoadStack(hex) && !fow;
			}
		case HighlightValue.XSingleHigh:
			{
				return unit.HasFlag(32u);
			}
		case HighlightValue.XUnitHigh:
			{
				return (_org != null && _org == unit) && !fow;
			}
		case HighlightValue.XTravelHigh:
			{
				return counter.HasFlag(256u);
			}
		default:
			{
				return false;
			}
		}
	}
	
	/// <summary>
	/// A unit is owned when some owner-list entry is above it and either no other-list entry is, or
	/// the nearest other entry lies above the nearest owner, so the closer claim wins. For example,
	/// if owner holds a corps, other holds that corps's army, and the unit is in the corps, the
	/// army is above the corps, so the unit is owned.
	/// </summary>
	bool IsOwned(Item org)
	{
		Item owner = ParentOf(_owner, org);
		Item other = ParentOf(_other, org);
		return owner != null && (other == null || (other != null && other.IsAbove(owner)));
	}
	
	/// <summary>
	/// Returns the lowest list entry above org, because a candidate replaces the current pick only
	/// when the current pick is above it. With an army and one of its corps both above org, the
	/// corps is returned. An empty list, or no match, gives null.
	/// </summary>
	Item ParentOf(List<Item> list, Item org)
	{
		Item parent = null;
		foreach (var item in list)
		{
			if (item.IsAbove(org))
			{
				if (parent == null || parent.IsAbove(item))
				{	
					parent = item;
				}
			}
		}
		return parent;
	}
	
	/// <summary>
	/// Reloads the map through the base and drops any org-based highlight. A mode set without _org
	/// is kept.
	/// </summary>
	public void Startup(HexCoor hex)
	{
		base.Startup(_scenario.MapFile, hex);
		if (_org != null)
		{
			_org = null;
			_highlight = HighlightValue.XNoHigh;
		}
	}

	/// <summary>
	/// Loads each nation's sheet once. Later calls for a nation that already has a sheet ignore the
	/// new id.
	/// </summary>
	public void LoadIcons(int id, NationValue nation)
	{
		if (_icons2dx[(int)nation] == null)
		{
			_icons2dx[(int)nation] = BitmapFactory.DecodeResource(Resources, id, _options);
		}
	}
	
	/// <summary>
	/// Same lookup as NationIcons, so it returns null for nations never loaded.
	/// </summary>
	public Bitmap Icons2D(NationValue nation)
	{
		return _icons2dx[(int)nation];
	}
	
	public bool Special
	{
		get
		{
			return _special;
		}
		set
		{
			_special = value;
		}
	}

	public bool AssaultOn
	{
		get
		{
			return _assault_on;
		}
		set
		{
			_assault_on = value;
		}
	}
	
	public bool FlashOn
	{
		get
		{
			return _flash_on;
		}
		set
		{
			_flash_on = value;
		}
	}
	
	public HighlightValue Highlight
	{
		get
		{
			return _highlight;
		}
	}
	
	/// <summary>
	/// Choosing the current mode again turns highlighting off. Every call drops _org and _counter,
	/// so Org or SetRange must be applied after it.
	/// </summary>
	public void SetHighlight(HighlightValue highlight)
	{
		_highlight = _highlight == highlight ? HighlightValue.XNoHigh : highlight;
		_org = null;
		_counter = null;
	}
	
	public Item Org
	{
		get
		{
			return  _org;
		}
		set
		{
			_org = value;
		}
	}
	
	/// <summary>
	/// Switches to owner highlighting and keeps the given list references.
	/// </summary>
	public void SetOwner(List<Item> owner, List<Item> other)
	{
		_highlight = HighlightValue.XOwnerHigh;
		_org = null;
		_owner = owner;
		_other = other;
	}
	
	/// <summary>
	/// Switches to range highlighting, firing with counter from location.
	/// </summary>
	public void SetRange(Counter counter, HexCoor location)
	{
		_highlight = HighlightValue.XRangeHigh;
		_org = null;
		_counter = counter;
		_location.Set(location);
	}
	
	public bool IsDivision
	{
		get
		{
			return _is_division;
		}
		set
		{
			_is_division = value;
		}
	}
	
	public bool IsDraw
	{
		get
		{
			return _is_draw;
		}
		set
		{
			_is_draw = value;
		}
	}

	public bool IsObjective
	{
		get
		{
			return _is_objective;
		}
		set
		{
			_is_objective = value;
		}
	}
	
	public bool AIRunning
	{
		get
		{
			return _ai_running;
		}
		set
		{
			_ai_running = value;
		}
	}

	public bool AltHighlight
	{
		get
		{
			return _alt_highlight;
		}
		set
		{
			_alt_highlight = value;
		}
	}

	/// <summary>
	/// The AI check is delegated with XNoSide.
	/// </summary>
	protected override bool IsAI()
	{
		return _scenario.IsAI(SideValue.XNoSide);
	}

	/// <summary>
	/// Order matters: base layer first, then units and markers, then overlays on top. An exception
	/// at any point stops the rest of this frame's drawing and is discarded.
	/// </summary>
	protected override void DrawAll(Canvas canvas, int xlow, int ylow, int width, int height)
	{
		try
		{
			base.DrawAll(canvas, xlow, ylow, width, height);
			RegionDraw(canvas, xlow, ylow, width, height);
			DrawSpecial(canvas);
		}
		catch
		{
		}
	}
	
	/// <summary>
	/// This and the overrides below let the base drawing read bridge, rubble, ditch, ferry and
	/// force data from the scenario.
	/// </summary>
	protected override bool HasWired(HexCoor hex)
	{
		return _scenario.HasHexFlag(hex, Units.XWiredBridgeHex);
	}
	
	protected override bool HasWired(HexCoor hex, DirectionValue dir)
	{
		return _scenario.WiredBridge(hex).Has(dir);
	}
	
	protected override bool IsRubble(HexCoor hex)
	{
		return _scenario.HasHexFlag(hex, Units.XRubbleHex);
	}
	
	protected override bool IsDamaged(HexCoor hex)
	{
		return _scenario.HasHexFlag(hex, Units.XBridgeDamageHex);
	}
	
	protected override DirectionSet TankDitch(HexCoor hex)
	{
		return _scenario.TankDitch(hex);
	}

	protected override DirectionSet FerryHas(HexCoor hex)
	{
		return _scenario.FerryHas(hex);
	}
	
	protected override bool HasBridgeDamage(HexCoor hex, DirectionValue dir)
	{
		return _scenario.BridgeDamage(hex).Has(dir);
	}

	protected override bool ForcesInHex(HexCoor hex)
	{
		return _scenario.ForcesInHex(hex);
	}
		
	/// <summary>
	/// The face cell is 36 plus the type offset. For example, a division HQ gets 36 + 3 = 39.
	/// </summary>
	static int SchematicOffset(Counter counter)
	{
		const int SchematicType = 36;
		return SchematicType + IconOffset(counter);
	}

	/// <summary>
	/// Counter flag 524288 overrides the type with offset 57, and unlisted types give 0. Fighters,
	/// bombers and heavy bombers share one offset, and siege guns reuse the heavy artillery
	/// offsets.
	/// </summary>
	static int IconOffset(Counter counter)
	{
		UnitItem unit = counter.Unit;
		if (counter.HasFlag(524288u))
		{
			return 57;
		}
		switch (unit.Type)
		{
		case TypeValue.XHQType:
			return HQOffset(counter);
		case TypeValue.XInfantryType:
			return InfantryOffset(counter);
		case TypeValue.XArmorType:
			return ArmorOffset(counter);
		case TypeValue.XArtilleryType:
			return ArtilleryOffset(counter);
		case TypeValue.XHvyArtilleryType:
			return HeavyArtilleryOffset(counter);
		case TypeValue.XRocketType:
			return RocketOffset(counter);
		case TypeValue.XAntiTankType:
			return AntiTankOffset(counter);
		case TypeValue.XEngineerType:
			return EngineerOffset(counter);
		case TypeValue.XReconType:
			return ReconOffset(counter);
		case TypeValue.XAntiAirType:
			return AntiAirOffset(counter);
		case TypeValue.XHvyAntiAirType:
			return HvyAntiAirOffset(counter);
		case TypeValue.XHeavyWeaponType:
			return HeavyWeaponOffset(counter);
		case TypeValue.XMortarType:
			return MortarOffset(counter);
		case TypeValue.XMachineGunType:
			return MachineGunOffset(counter);
		case TypeValue.XParatroopType:
			return ParatroopOffset(counter);
		case TypeValue.XCommandoType:
			return CommandoOffset(counter);
		case TypeValue.XDestroyerType:
			return DestroyerOffset(counter);
		case TypeValue.XBattleshipType:
			return BattleshipOffset(counter);
		case TypeValue.XFighterType:
			return AircraftOffset(counter);
		case TypeValue.XBomberType:
			return AircraftOffset(counter);
		case TypeValue.XHvyBomberType:
			return AircraftOffset(counter);
		case TypeValue.XReconAirType:
			return AirReconOffset(counter);
		case TypeValue.XSupplyType:
			return SupplyOffset(counter);
		case TypeValue.XGuidedType:
			return GuidedOffset(counter);
		case TypeValue.XSiegeGunType:
			return HeavyArtilleryOffset(counter);
		case TypeValue.XPartisanType:
			return PartisanOffset(counter);
		default:
			return 0;
		}
	}

	/// <summary>
	/// Offset by organisation level. A missing org gives 10, the same as a task force. Army group,
	/// platoon and unlisted categories give 0, so their face is cell 36.
	/// </summary>
	static int HQOffset(Counter counter)
	{
		var org = counter.Org();
		if (org == null)
		{
			return 10;
		}
		switch (org.Category)
		{
		case CategoryValue.XArmyGroupValue:
			{
				break;
			}
		case CategoryValue.XArmyValue:
			{
				return 1;
			}
		case CategoryValue.XCorpsValue:
			{
				return 2;
			}
		case CategoryValue.XDivisionValue:
			{
				return 3;
			}
		case CategoryValue.XBrigadeValue:
			{
				return 4;
			}
		case CategoryValue.XRegimentValue:
			{
				return 5;
			}
		case CategoryValue.XBattalionValue:
			{
				return 6;
			}
		case CategoryValue.XCompanyValue:
			{
				return 7;
			}
		case CategoryValue.XPlatoonValue:
			{
				break;
			}
		case CategoryValue.XKampfgruppe:
			{
				return 8;
			}
		case CategoryValue.XCombatCommand:
			{
				return 9;
			}
		case CategoryValue.XTaskForce:
			{
				return 10;
			}
		default:
			break;
		}
		return 0;
	}
	
	/// <summary>
	/// Foot, rail, aircraft, naval and unlisted classes give 11. The two half-track classes,
	/// armoured car and tracked share 17, and helicopters use 161.
	/// </summary>
	static int InfantryOffset(Counter counter)
	{
		UnitItem unit = counter.Unit;
		switch (unit.Class)
		{
		case ClassValue.XFootClass:
			{
				break;
			}
		case ClassValue.XSkiClass:
			{
				return 12;
			}
		case ClassValue.XBicycleClass:
			{
				return 13;
			}
		case ClassValue.XHorseClass:
			{
				return 14;
			}
		case ClassValue.XMotorcycleClass:
			{
				return 15;
			}
		case ClassValue.XMotorizedClass:
			{
				return 16;
			}
		case ClassValue.XSoftHalfClass:
			{
				return 17;
			}
		case ClassValue.XArmoredCarClass:
			{
				return 17;
			}
		case ClassValue.XHardHalfClass:
			{
				return 17;
			}
		case ClassValue.XTrackedClass:
			{
				return 17;
			}
		case ClassValue.XRailClass:
			{
				return 11;
			}
		case ClassValue.XAircraftClass:
			{
				break;
			}
		case ClassValue.XNavalClass:
			{
				break;
			}
		case ClassValue.XHelicopterClass:
			{
				return 161;
			}
		default:
			break;
		}
		return 11;
	}
	
	/// <summary>
	/// Armor, heavy weapons, machine guns, paratroops, partisans, destroyers and battleships ignore
	/// class and return fixed offsets.
	/// </summary>
	static int ArmorOffset(Counter counter)
	{
		return 18;
	}

	/// <summary>
	/// Without unit flag 1, the class is ignored and 58 is used. Otherwise foot-like classes give
	/// 19, motorized and soft half-tracks 20, armoured car and hard half-tracks 21, and tracked 22.
	/// </summary>
	static int ArtilleryOffset(Counter counter)
	{
		UnitItem unit = counter.Unit;
		if (!unit.HasFlag(1u))
		{
			return 58;
		}
		switch (unit.Class)
		{
		case ClassValue.XFootClass:
			{
				break;
			}
		case ClassValue.XSkiClass:
			{
				return 19;
			}
		case ClassValue.XBicycleClass:
			{
				return 19;
			}
		case ClassValue.XHorseClass:
			{
				return 19;
			}
		case ClassValue.XMotorcycleClass:
			{
				return 19;
			}
		case ClassValue.XMotorizedClass:
			{
				return 20;
			}
		case ClassValue.XSoftHalfClass:
			{
				return 20;
			}
		case ClassValue.XArmoredCarClass:
			{
				return 21;
			}
		case ClassValue.XHardHalfClass:
			{
				return 21;
			}
		case ClassValue.XTrackedClass:
			{
				return 22;
			}
		case ClassValue.XRailClass:
			{
				return 19;
			}
		case ClassValue.XAircraftClass:
			{
				break;
			}
		case ClassValue.XNavalClass:
			{
				break;
			}
		case ClassValue.XHelicopterClass:
			{
				return 162;
			}
		default:
			break;
		}
		return 19;
	}
	
	/// <summary>
	/// Same class pattern as artillery, but in the 53 to 56 range and with no flag check.
	/// </summary>
	static int HeavyArtilleryOffset(Counter counter)
	{
		UnitItem unit = counter.Unit;
		switch (unit.Class)
		{
		case ClassValue.XFootClass:
			{
				break;
			}
		case ClassValue.XSkiClass:
			{
				return 53;
			}
		case ClassValue.XBicycleClass:
			{
				return 53;
			}
		case ClassValue.XHorseClass:
			{
				return 53;
			}
		case ClassValue.XMotorcycleClass:
			{
				return 53;
			}
		case ClassValue.XMotorizedClass:
			{
				return 54;
			}
		case ClassValue.XSoftHalfClass:
			{
				return 54;
			}
		case ClassValue.XArmoredCarClass:
			{
				return 55;
			}
		case ClassValue.XHardHalfClass:
			{
				return 55;
			}
		case ClassValue.XTrackedClass:
			{
				return 56;
			}
		case ClassValue.XRailClass:
			{
				return 53;
			}
		case ClassValue.XAircraftClass:
			{
				break;
			}
		case ClassValue.XNavalClass:
			{
				break;
			}
		case ClassValue.XHelicopterClass:
			{
				return 162;
			}
		default:
			break;
		}
		return 53;
	}
	
	/// <summary>
	/// Armoured cars share 24 with motorized, and both half-tracks share 25 with tracked. Other
	/// classes apart from helicopters give 23.
	/// </summary>
	static int RocketOffset(Counter counter)
	{
		UnitItem unit = counter.Unit;
		switch (unit.Class)
		{
		case ClassValue.XFootClass:
			{
				break;
			}
		case ClassValue.XSkiClass:
			{
				return 23;
			}
		case ClassValue.XBicycleClass:
			{
				return 23;
			}
		case ClassValue.XHorseClass:
			{
				return 23;
			}
		case ClassValue.XMotorcycleClass:
			{
				return 23;
			}
		case ClassValue.XMotorizedClass:
			{
				return 24;
			}
		case ClassValue.XSoftHalfClass:
			{
				return 25;
			}
		case ClassValue.XArmoredCarClass:
			{
				return 24;
			}
		case ClassValue.XHardHalfClass:
			{
				return 25;
			}
		case ClassValue.XTrackedClass:
			{
				return 25;
			}
		case ClassValue.XRailClass:
			{
				return 23;
			}
		case ClassValue.XAircraftClass:
			{
				break;
			}
		case ClassValue.XNavalClass:
			{
				break;
			}
		case ClassValue.XHelicopterClass:
			{
				return 162;
			}
		default:
			break;
		}
		return 23;
	}

	/// <summary>
	/// Gives 27 for motorized and armoured car, 28 for both half-tracks and 29 for tracked. Other
	/// classes apart from helicopters give 26.
	/// </summary>
	static int AntiTankOffset(Counter counter)
	{
		UnitItem unit = counter.Unit;
		switch (unit.Class)
		{
		case ClassValue.XFootClass:
			{
				break;
			}
		case ClassValue.XSkiClass:
			{
				return 26;
			}
		case ClassValue.XBicycleClass:
			{
				return 26;
			}
		case ClassValue.XHorseClass:
			{
				return 26;
			}
		case ClassValue.XMotorcycleClass:
			{
				return 26;
			}
		case ClassValue.XMotorizedClass:
			{
				return 27;
			}
		case ClassValue.XSoftHalfClass:
			{
				return 28;
			}
		case ClassValue.XArmoredCarClass:
			{
				return 27;
			}
		case ClassValue.XHardHalfClass:
			{
				return 28;
			}
		case ClassValue.XTrackedClass:
			{
				return 29;
			}
		case ClassValue.XRailClass:
			{
				return 26;
			}
		case ClassValue.XAircraftClass:
			{
				break;
			}
		case ClassValue.XNavalClass:
			{
				break;
			}
		case ClassValue.XHelicopterClass:
			{
				return 162;
			}
		default:
			break;
		}
		return 26;
	}
	
	/// <summary>
	/// Only tracked engineers differ, at 31. Helicopters give 162, and every other class gives 30.
	/// </summary>
	static int EngineerOffset(Counter counter)
	{
		UnitItem unit = counter.Unit;
		switch (unit.Class)
		{
		case ClassValue.XFootClass:
			{
				break;
			}
		case ClassValue.XSkiClass:
			{
				return 30;
			}
		case ClassValue.XBicycleClass:
			{
				return 30;
			}
		case ClassValue.XHorseClass:
			{
				return 30;
			}
		case ClassValue.XMotorcycleClass:
			{
				return 30;
			}
		case ClassValue.XMotorizedClass:
			{
				return 30;
			}
		case ClassValue.XSoftHalfClass:
			{
				return 30;
			}
		case ClassValue.XArmoredCarClass:
			{
				return 30;
			}
		case ClassValue.XHardHalfClass:
			{
				return 30;
			}
		case ClassValue.XTrackedClass:
			{
				return 31;
			}
		case ClassValue.XRailClass:
			{
				return 30;
			}
		case ClassValue.XAircraftClass:
			{
				break;
			}
		case ClassValue.XNavalClass:
			{
				break;
			}
		case ClassValue.XHelicopterClass:
			{
				return 162;
			}
		default:
			break;
		}
		return 30;
	}

	/// <summary>
	/// Gives 33 for motorized, 34 for armoured car, 35 for both half-tracks and 36 for tracked.
	/// Helicopters give 161 and the rest 32.
	/// </summary>
	static int ReconOffset(Counter counter)
	{
		UnitItem unit = counter.Unit;
		switch (unit.Class)
		{
		case ClassValue.XFootClass:
			{
				break;
			}
		case ClassValue.XSkiClass:
			{
				return 32;
			}
		case ClassValue.XBicycleClass:
			{
				return 32;
			}
		case ClassValue.XHorseClass:
			{
				return 32;
			}
		case ClassValue.XMotorcycleClass:
			{
				return 32;
			}
		case ClassValue.XMotorizedClass:
			{
				return 33;
			}
		case ClassValue.XSoftHalfClass:
			{
				return 35;
			}
		case ClassValue.XArmoredCarClass:
			{
				return 34;
			}
		case ClassValue.XHardHalfClass:
			{
				return 35;
			}
		case ClassValue.XTrackedClass:
			{
				return 36;
			}
		case ClassValue.XRailClass:
			{
				return 32;
			}
		case ClassValue.XAircraftClass:
			{
				break;
			}
		case ClassValue.XNavalClass:
			{
				break;
			}
		case ClassValue.XHelicopterClass:
			{
				return 161;
			}
		default:
			break;
		}
		return 32;
	}
	
	/// <summary>
	/// Gives 38 for motorized, 39 for armoured car, 40 for both half-tracks and 41 for tracked.
	/// Helicopters give 162 and the rest 37.
	/// </summary>
	static int AntiAirOffset(Counter counter)
	{
		UnitItem unit = counter.Unit;
		switch (unit.Class)
		{
		case ClassValue.XFootClass:
			{
				break;
			}
		case ClassValue.XSkiClass:
			{
				return 37;
			}
		case ClassValue.XBicycleClass:
			{
				return 37;
			}
		case ClassValue.XHorseClass:
			{
				return 37;
			}
		case ClassValue.XMotorcycleClass:
			{
				return 37;
			}
		case ClassValue.XMotorizedClass:
			{
				return 38;
			}
		case ClassValue.XSoftHalfClass:
			{
				return 40;
			}
		case ClassValue.XArmoredCarClass:
			{
				return 39;
			}
		case ClassValue.XHardHalfClass:
			{
				return 40;
			}
		case ClassValue.XTrackedClass:
			{
				return 41;
			}
		case ClassValue.XRailClass:
			{
				return 37;
			}
		case ClassValue.XAircraftClass:
			{
				break;
			}
		case ClassValue.XNavalClass:
			{
				break;
			}
		case ClassValue.XHelicopterClass:
			{
				return 162;
			}
		default:
			break;
		}
		return 37;
	}

	/// <summary>
	/// Same layout as AntiAirOffset, shifted to 48 through 52.
	/// </summary>
	static int HvyAntiAirOffset(Counter counter)
	{
		UnitItem unit = counter.Unit;
		switch (unit.Class)
		{
		case ClassValue.XFootClass:
			{
				break;
			}
		case ClassValue.XSkiClass:
			{
				return 48;
			}
		case ClassValue.XBicycleClass:
			{
				return 48;
			}
		case ClassValue.XHorseClass:
			{
				return 48;
			}
		case ClassValue.XMotorcycleClass:
			{
				return 48;
			}
		case ClassValue.XMotorizedClass:
			{
				return 49;
			}
		case ClassValue.XSoftHalfClass:
			{
				return 51;
			}
		case ClassValue.XArmoredCarClass:
			{
				return 50;
			}
		case ClassValue.XHardHalfClass:
			{
				return 51;
			}
		case ClassValue.XTrackedClass:
			{
				return 52;
			}
		case ClassValue.XRailClass:
			{
				return 48;
			}
		case ClassValue.XAircraftClass:
			{
				break;
			}
		case ClassValue.XNavalClass:
			{
				break;
			}
		case ClassValue.XHelicopterClass:
			{
				return 162;
			}
		default:
			break;
		}
		return 48;
	}
	
	static int HeavyWeaponOffset(Counter counter)
	{
		return 42;
	}
	
	static int MortarOffset(Counter counter)
	{
		UnitItem unit = counter.Unit;
		switch (unit.Class)
		{
		case ClassValue.XFootClass:
			{
				break;
			}
		case ClassValue.XSkiClass:
			{
				return 43;
			}
		case ClassValue.XBicycleClass:
			{
				return 43;
			}
		case ClassValue.XHorseClass:
			{
				return 43;
			}
		case ClassValue.XMotorcycleClass:
			{
				return 43;
			}
		case ClassValue.XMotorizedClass:
			{
				return 20;
			}
		case ClassValue.XSoftHalfClass:
			{
				return 44;
			}
		case ClassValue.XArmoredCarClass:
			{
				return 45;
			}
		case ClassValue.XHardHalfClass:
			{
				return 44;
			}
		case ClassValue.XTrackedClass:
			{
				return 45;
			}
		case ClassValue.XRailClass:
			{
				return 43;
			}
		case ClassValue.XAircraftClass:
			{
				break;
			}
		case ClassValue.XNavalClass:
			{
				break;
			}
		case ClassValue.XHelicopterClass:
			{
				return 162;
			}
		default:
			break;
		}
		return 43;
	}
	
	static int MachineGunOffset(Counter counter)
	{
		return 42;
	}
	
	static int ParatroopOffset(Counter counter)
	{
		return 46;
	}
	
	/// <summary>
	/// Helicopter commandos use 161; all others use 47.
	/// </summary>
	static int CommandoOffset(Counter counter)
	{
		UnitItem unit = counter.Unit;
		switch (unit.Class)
		{
		case ClassValue.XHelicopterClass:
			{
				return 161;
			}
		default:
			return 47;
		}
	}
	
	static int DestroyerOffset(Counter counter)
	{
		return 59;
	}
	
	static int BattleshipOffset(Counter counter)
	{
		return 59;
	}
	
	/// <summary>
	/// Every class path returns 96 + 67 = 163, so the class has no effect on the result.
	/// </summary>
	static int SupplyOffset(Counter counter)
	{
		UnitItem unit = counter.Unit;
		int offset = 96;
		switch (unit.Class)
		{
		case ClassValue.XFootClass:
			{
				break;
			}
		case ClassValue.XSkiClass:
			{
				return offset + 67;
			}
		case ClassValue.XBicycleClass:
			{
				return offset + 67;
			}
		case ClassValue.XHorseClass:
			{
				return offset + 67;
			}
		case ClassValue.XMotorcycleClass:
			{
				return offset + 67;
			}
		case ClassValue.XMotorizedClass:
			{
				return offset + 67;
			}
		case ClassValue.XSoftHalfClass:
			{
				return offset + 67;
			}
		case ClassValue.XArmoredCarClass:
			{
				return offset + 67;
			}
		case ClassValue.XHardHalfClass:
			{
				return offset + 67;
			}
		case ClassValue.XTrackedClass:
			{
				return offset + 67;
			}
		case ClassValue.XRailClass:
			{
				return offset + 67;
			}
		case ClassValue.XAircraftClass:
			{
				break;
			}
		case ClassValue.XNavalClass:
			{
				break;
			}
		case ClassValue.XHelicopterClass:
			{
				return offset + 67;
			}
		default:
			break;
		}
		return offset + 67;
	}
	
	/// <summary>
	/// Base 96 plus a per-class step. This gives 156 for foot-like and rail classes, 157 for
	/// motorized, 158 for armoured car, 159 for half-tracks, 160 for tracked and 162 for
	/// helicopters.
	/// </summary>
	static int GuidedOffset(Counter counter)
	{
		UnitItem unit = counter.Unit;
		int offset = 96;
		switch (unit.Class)
		{
		case ClassValue.XFootClass:
			{
				break;
			}
		case ClassValue.XSkiClass:
			{
				return offset + 60;
			}
		case ClassValue.XBicycleClass:
			{
				return offset + 60;
			}
		case ClassValue.XHorseClass:
			{
				return offset + 60;
			}
		case ClassValue.XMotorcycleClass:
			{
				return offset + 60;
			}
		case ClassValue.XMotorizedClass:
			{
				return offset + 61;
			}
		case ClassValue.XSoftHalfClass:
			{
				return offset + 63;
			}
		case ClassValue.XArmoredCarClass:
			{
				return offset + 62;
			}
		case ClassValue.XHardHalfClass:
			{
				return offset + 63;
			}
		case ClassValue.XTrackedClass:
			{
				return offset + 64;
			}
		case ClassValue.XRailClass:
			{
				return offset + 60;
			}
		case ClassValue.XAircraftClass:
			{
				break;
			}
		case ClassValue.XNavalClass:
			{
				break;
			}
		case ClassValue.XHelicopterClass:
			{
				return offset + 66;
			}
		default:
			break;
		}
		return offset + 60;
	}
	
	static int PartisanOffset(Counter counter)
	{
		return 164;
	}
	
	/// <summary>
	/// All aircraft types share 103; air recon uses 104.
	/// </summary>
	static int AircraftOffset(Counter counter)
	{
		return 103;
	}
	
	static int AirReconOffset(Counter counter)
	{
		return 104;
	}
	
	/// <summary>
	/// Hashes the name into a colour on a six-level grid. Each character plus 36 times the next
	/// character (0 after the last) is XORed in, and the base-6 digits of the result give red,
	/// green and blue, each scaled by 51. For AB: 65 + 36 * 66 = 2441, and XOR 66 gives 2507, so
	/// the digits are 3, 3 and 5 and the colour is (153, 153, 255). When the digits sum to 4 or
	/// less, each is raised by one, so black never results.
	/// </summary>
	static Color ColorVal(Item org)
	{
		string name = org.Name;
		int ind = 0;
		for (var i = 0; i < name.Length; ++i)
		{
			char a = name[i];
			char b = (i + 1 != name.Length) ? name[i + 1] : (char)0;
			ind ^= (a + 36 * b);
		}
		int r = (ind / 36) % 6;
		int g = (ind / 6) % 6;
		int b2 = ind % 6;
		if (r + g + b2 <= 4)
		{
			r += 1;
			g += 1;
			b2 += 1;
		}
		return Color.Rgb(r * 51, g * 51, b2 * 51);
	}
}
