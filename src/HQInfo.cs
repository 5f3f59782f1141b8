/**
   An HQInfo contains an HQ and the location of that HQ.
 **/
public class HQInfo
{
	Counter _hq;             /** The HQ itself **/
	HexCoor _location;       /** Its location **/

	public HQInfo()
	{
		_hq = null;
		// Location (-1, -1) marks that no HQ has been placed.
		_location = new HexCoor(-1, -1);
	}

	/**
	   Constructor
	   @param hq The HQ
	   @param location Its location
	 **/
	public HQInfo(Counter hq, HexCoor location)
	{
		_hq = hq;
		// The location is copied so later changes to the caller's coordinate do not move this HQ.
		_location = new HexCoor(location);
	}

	/** The HQ **/
	public Counter HQ
	{
		get { return _hq; }
	}

	/** Its location **/
	public HexCoor Location
	{
		get { return _location; }
	}
}
