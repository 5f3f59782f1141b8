/// <summary>
/// Unit quality values (Item.QualityString: 6 is A ... 1 is F) that Count.cs switches on.
/// </summary>
public static class MeValue
{
	public const int XVeteranQual = 6;
	public const int XRegularQual = UnitItem.XHighQuality;
	public const int XRabbleQual = UnitItem.XLowQuality;
	public const int XConscriptQual = 2;
	public const int XMilitiaQual = 1;
}
