/// <summary>
/// A hex position carrying a distance and a link to a previous PathHex; following Previous walks
/// back along the chain.
/// </summary>
public class PathHex : HexCoor
{
	public PathHex() : base(-1, -1)
	{
		_distance = 0;
		_previous = null;
	}

	public PathHex(HexCoor hex, int distance, PathHex previous) : base(-1, -1)
	{
		Set(hex.X, hex.Y);
		_distance = distance;
		_previous = previous;
	}

	public int Distance { get { return _distance; } }
	public PathHex Previous { get { return _previous; } }

	private int _distance;
	private PathHex _previous;
}
