/*
 * Describes per-organization orders and the rectangles they refer to. An Order ties an
 * organization to a destination, a bounding box, an HQ counter and its location, bit flags, two
 * flank hexes, and a scan direction that is recomputed whenever the destination or flanks change.
 * OrderSet keeps one order list per side. BoundingBox tracks an inclusive hex rectangle that grows
 * as hexes are included. Orders and boxes are saved as space-separated text, and Read consumes
 * fields in the same order Write emits them.
 */
using System.IO;
using Clash;

public class Order
{
	public const int NumberProcDir = 8;

	/// <summary>
	/// Single-bit flags combined into _flags and tested with HasFlag.
	/// </summary>
	public const uint XAIOrder = (1 << 0);
	public const uint XHoldOrder = (1 << 1);
	public const uint XDirectOrder = (1 << 2);
	public const uint XParentOrder = (1 << 3);

	public Order()
	{
		_org = null;
		_box = new BoundingBox(-1, -1, -1, -1);
		_hq = new Counter(null);
		_scan_dir = ProcDir.XTopLeft;
		_flags = 0;
		_flank[0] = new HexCoor(-1, -1);
		_flank[1] = new HexCoor(-1, -1);
	}

	/// <summary>
	/// The box is stored by reference, not copied, so later changes to the caller's box also move
	/// this order's center.
	/// </summary>
	public Order(Item org, HexCoor dest, BoundingBox box, Counter hq, HexCoor location, uint flags)
	{
		_org = org;
		_dest.Set(dest);
		_box = box;
		_hq = hq;
		_location.Set(location);
		// _box must already be assigned, since Center reads it.
		_scan_dir = DirectionToLine(Center(), Dest());
		_flags = flags;
		_flank[0] = new HexCoor(-1, -1);
		_flank[1] = new HexCoor(-1, -1);
	}

	/// <summary>
	/// Copies coordinates into the existing HexCoor and box objects, but the HQ counter is shared
	/// with the source order.
	/// </summary>
	public void Set(Order order)
	{
		_org = order.Org();
		_dest.Set(order.Dest());
		_box.Set(order.Box());
		_hq = order.HQ();
		_location.Set(order.Location());
		_scan_dir = order.ScanDir();
		_flags = order.Flags();
		_flank[0].Set(order.Flank(0));
		_flank[1].Set(order.Flank(1));
	}

	public Item Org()
	{
		return _org;
	}

	public HexCoor Dest()
	{
		return _dest;
	}

	public BoundingBox Box()
	{
		return _box;
	}

	public HexCoor Flank(int idx)
	{
		return _flank[idx];
	}

	public Counter HQ()
	{
		return _hq;
	}

	public HexCoor Location()
	{
		return _location;
	}

	public ProcDir ScanDir()
	{
		return _scan_dir;
	}

	public uint Flags()
	{
		return _flags;
	}

	public bool HasFlag(uint flag)
	{
		return (_flags & flag) != 0;
	}

	public void AddFlag(uint flag)
	{
		_flags |= flag;
	}

	public void DelFlag(uint flag)
	{
		_flags &= ~flag;
	}

	public HexCoor Center()
	{
		// Integer midpoint: x bounds 3 and 8 give column 5.
		int x = (_box.LowerX + _box.UpperX) / 2;
		int y = (_box.LowerY + _box.UpperY) / 2;
		return new HexCoor(x, y);
	}

	public bool Read(TextReader istr, OB oob, int version)
	{
		int index;

		// If no leading index can be read, the method returns true with nothing else read.
		if (!StreamIO.Read(istr, out index))
			return true;
		_org = oob.FromIndex(index);
		if (!_dest.Read(istr) ||
			!_box.Read(istr) ||
			!_hq.Read(istr, oob, version))
			return false;
		int scan_dir;
		if (!StreamIO.Read(istr, out scan_dir))
			return false;
		// The int is cast to ProcDir without a range check.
		_scan_dir = (ProcDir) scan_dir;
		if (!_location.Read(istr) ||
			!StreamIO.Read(istr, out _flags) ||
			!_flank[0].Read(istr) ||
			!_flank[1].Read(istr))
			return false;

		return true;
	}

	public bool Write(TextWriter ostr)
	{
		// _org must be set, and a default-constructed order has none.
		ostr.Write(_org.Index);
		ostr.Write(' ');
		_dest.Write(ostr);
		ostr.Write(' ');
		_box.Write(ostr);
		ostr.Write(' ');
		_hq.Write(ostr);
		ostr.Write(' ');
		ostr.Write((int) _scan_dir);
		ostr.Write(' ');
		_location.Write(ostr);
		ostr.Write(' ');
		ostr.Write(_flags);
		ostr.Write(' ');
		_flank[0].Write(ostr);
		ostr.Write(' ');
		_flank[1].Write(ostr);

		return true;
	}

	public void UpdateHQ(Counter hq, HexCoor location)
	{
		_hq = hq;
		_location.Set(location);
	}

	public void SetDest(HexCoor dest)
	{
		_dest.Set(dest);
		_scan_dir = DirectionToLine(Center(), Dest());
	}

	public void SetFlanks(HexCoor[] flank)
	{
		_flank[0].Set(flank[0]);
		_flank[1].Set(flank[1]);
		// A flank pair spread more in y than in x, such as (4,2) and (5,9), gives XTopLeft. Ties
		// and wider x spreads give XRightTop.
		if (System.Math.Abs(_flank[0].X - _flank[1].X) <
			System.Math.Abs(_flank[0].Y - _flank[1].Y))
			_scan_dir = ProcDir.XTopLeft;
		else
			_scan_dir = ProcDir.XRightTop;
	}

	public static Order FindOrder(Item org, System.Collections.Generic.List<Order> orders)
	{
		foreach (Order order in orders) {
			if (order.Org() == org)
				return order;
		}
		return null;
	}

	public static ProcDir DirectionToLine(HexCoor hex, HexCoor dest)
	{
		// Splits by the signs of the x and y differences and by whether the y gap is at most the x
		// gap, giving one of eight directions; equal x falls to the left-side branches. For (2,2)
		// to (7,4), the y gap of 2 is within the x gap of 5, so the result is XBottomRight.
		if (hex.X < dest.X) {
			if (hex.Y < dest.Y) {
				if (dest.Y - hex.Y <= dest.X - hex.X)
					return ProcDir.XBottomRight;
				else
					return ProcDir.XRightBottom;
			}
			else {
				if (hex.Y - dest.Y <= dest.X - hex.X)
					return ProcDir.XTopRight;
				else
					return ProcDir.XRightTop;
			}
		}
		else {
			if (hex.Y < dest.Y) {
				if (dest.Y - hex.Y <= hex.X - dest.X)
					return ProcDir.XBottomLeft;
				else
					return ProcDir.XLeftBottom;
			}
			else {
				if (hex.Y - dest.Y <= hex.X - dest.X)
					return ProcDir.XTopLeft;
				else
					return ProcDir.XLeftTop;
			}
		}
	}

	private Item _org;
	private HexCoor _dest = new HexCoor(-1, -1);
	private BoundingBox _box;
	private Counter _hq;
	private HexCoor _location = new HexCoor(-1, -1);
	private uint _flags;
	private ProcDir _scan_dir;
	private HexCoor[] _flank = new HexCoor[2];
}

public class OrderSet
{
	public OrderSet()
	{
		_orders[0] = new System.Collections.Generic.List<Order>();
		_orders[1] = new System.Collections.Generic.List<Order>();
	}

	public System.Collections.Generic.List<Order> OrderList(SideValue side)
	{
		// side must convert to 0 or 1, because only two lists exist.
		return _orders[(int) side];
	}

	private System.Collections.Generic.List<Order>[] _orders =
		new System.Collections.Generic.List<Order>[2];
}

public class BoundingBox
{
	public BoundingBox(HexCoor hex)
	{
		_lx = _ux = hex.X;
		_ly = _uy = hex.Y;
	}

	public BoundingBox(int lx = -1, int ly = -1, int ux = -1, int uy = -1)
	{
		_lx = lx;
		_ly = ly;
		_ux = ux;
		_uy = uy;
	}

	public void Set(BoundingBox box)
	{
		_lx = box.LowerX;
		_ly = box.LowerY;
		_ux = box.UpperX;
		_uy = box.UpperY;
	}

	public int LowerX { get { return _lx; } }
	public int UpperX { get { return _ux; } }
	public int LowerY { get { return _ly; } }
	public int UpperY { get { return _uy; } }

	public void UpperLeft(ref HexCoor hex)
	{
		// Upper corners use the lower y bound _ly.
		hex.Set(_lx, _ly);
	}

	public void UpperRight(ref HexCoor hex)
	{
		hex.Set(_ux, _ly);
	}

	public void LowerLeft(ref HexCoor hex)
	{
		hex.Set(_lx, _uy);
	}

	public void LowerRight(ref HexCoor hex)
	{
		hex.Set(_ux, _uy);
	}

	public void Center(ref HexCoor hex)
	{
		hex.Set((_lx + _ux) / 2, (_ly + _uy) / 2);
	}

	public bool IsEmpty()
	{
		return _lx == -1 && _ux == -1 && _ly == -1 && _uy == -1;
	}

	public void Include(HexCoor hex)
	{
		// An empty box has all four bounds at -1, and the first hex collapses it to that single
		// point.
		if (IsEmpty()) {
			_lx = _ux = hex.X;
			_ly = _uy = hex.Y;
		}
		else {
			if (hex.X < _lx)
				_lx = hex.X;
			if (_ux < hex.X)
				_ux = hex.X;

			if (hex.Y < _ly)
				_ly = hex.Y;
			if (_uy < hex.Y)
				_uy = hex.Y;
		}
	}

	public bool Read(TextReader istr)
	{
		// Bounds travel in the order lower x, upper x, lower y, upper y, which differs from the
		// constructor's argument order.
		if (!StreamIO.Read(istr, out _lx) ||
			!StreamIO.Read(istr, out _ux) ||
			!StreamIO.Read(istr, out _ly) ||
			!StreamIO.Read(istr, out _uy))
			return false;
		return true;
	}

	public void Write(TextWriter ostr)
	{
		ostr.Write(_lx);
		ostr.Write(' ');
		ostr.Write(_ux);
		ostr.Write(' ');
		ostr.Write(_ly);
		ostr.Write(' ');
		ostr.Write(_uy);
	}

	public bool Contains(HexCoor hex)
	{
		// Bounds are inclusive on all four sides.
		return _lx <= hex.X && hex.X <= _ux && _ly <= hex.Y && hex.Y <= _uy;
	}

	private int _lx;
	private int _ux;
	private int _ly;
	private int _uy;
}
