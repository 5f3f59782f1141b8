/*
 * A hex grid position, with -1 marking an unset coordinate, that reads and writes itself as text
 * and compares by value. Static helpers give Cartesian centers, the step distance between two
 * positions, and the line through two centers.
 */
using System.IO;
using Clash;

public class HexCoor
{
	public HexCoor(int x = -1, int y = -1)
	{
		_x = x;
		_y = y;
	}

	public HexCoor(HexCoor hex)
	{
		_x = hex._x;
		_y = hex._y;
	}

	public int X { get { return _x; } set { _x = value; } }
	public int Y { get { return _y; } set { _y = value; } }

	public bool IsValid()
	{
		return _x != -1 && _y != -1;
	}

	public void Set(int x, int y)
	{
		_x = x;
		_y = y;
	}

	public void Set(HexCoor hex)
	{
		_x = hex._x;
		_y = hex._y;
	}

	public bool Read(TextReader istr)
	{
		if (!StreamIO.Read(istr, out _x) ||
			!StreamIO.Read(istr, out _y))
			return false;

		return true;
	}

	public void Write(TextWriter ostr)
	{
		ostr.Write(_x);
		ostr.Write(' ');
		ostr.Write(_y);
	}

	public override bool Equals(object obj)
	{
		if (obj == null || this.GetType() != obj.GetType())
			return false;

		HexCoor hex = (HexCoor) obj;
		return X == hex.X && Y == hex.Y;
	}

	public override int GetHashCode()
	{
		return _x ^ _y;
	}

	public static bool operator==(HexCoor hex0, HexCoor hex1)
	{
		// Casting to object keeps these null checks from calling this operator again.
		object obj0 = hex0;
		object obj1 = hex1;

		if (obj0 == null && obj1 == null)
			return true;

		if (obj0 == null || obj1 == null)
			return false;

		return hex0.X == hex1.X && hex0.Y == hex1.Y;
	}

	public static bool operator!=(HexCoor hex0, HexCoor hex1)
	{
		return !(hex0 == hex1);
	}

	public static double Xcoor(HexCoor hex)
	{
		// Columns are √3/2 apart in x when rows are one unit apart.
		return 0.8660254037844386 * (double) hex.X;
	}

	public static double Ycoor(HexCoor hex)
	{
		double y_coor = (double) hex.Y;
		// Even columns, and negative ones because % keeps the sign, sit half a row further in y.
		if (hex.X % 2 == 1)
			y_coor += 0.0;
		else
			y_coor += 0.5;
		return y_coor;
	}

	public static int Range(HexCoor from, HexCoor to)
	{
		int x0 = from.X;
		int y0 = from.Y;
		int x1 = to.X;
		int y1 = to.Y;

		// Each of the four branches covers a region where diagonal steps close the column gap and
		// the rest is vertical; otherwise the column gap alone is the distance. From (0,0) to
		// (2,5), the second branch gives 2 + 5 - 1 = 6.
		if (x1 >= x0 && y1 <= y0 - (x1 - x0 + (x0 % 2)) / 2)
			return x1 - x0 + (y0 - (x1 - x0 + (x0 % 2)) / 2) - y1;

		if (x1 >= x0 && y1 >= y0 + (x1 - x0 + 1 - (x0 % 2)) / 2)
			return x1 - x0 + y1 - (y0 + (x1 - x0 + 1 - (x0 % 2)) / 2);

		if (x1 <= x0 && y1 >= y0 + (x0 - x1 + 1 - (x0 % 2)) / 2)
			return x0 - x1 + y1 - (y0 + (x0 - x1 + 1 - (x0 % 2)) / 2);

		if (x1 <= x0 && y1 <= y0 - (x0 - x1 + (x0 % 2)) / 2)
			return x0 - x1 + (y0 - (x0 - x1 + (x0 % 2)) / 2) - y1;

		if (x1 >= x0)
			return x1 - x0;

		return x0 - x1;
	}

	public static void LineEquation(HexCoor from, HexCoor to,
			out double m, out double b)
	{
		double x0 = Xcoor(from);
		double y0 = Ycoor(from);
		double x1 = Xcoor(to);
		double y1 = Ycoor(to);

		// Two hexes in one column give a zero denominator, so m comes out infinite or NaN rather
		// than throwing.
		m = (y1 - y0) / (x1 - x0);
		b = y0 - m * x0;
	}

	private int _x;
	private int _y;
}
