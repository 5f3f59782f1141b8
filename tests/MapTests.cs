// Tests of the map file reader: files with a bad header or too few rows are refused.
using System.IO;
using Xunit;

public class MapTests
{
	[Fact]
	public void BadMapFilesAreRefused()
	{
		Map map = new Map(null, 1, 1);
		Assert.False(map.Read(new StringReader("2 10 10 10\n")));
		Assert.False(map.Read(new StringReader("1 3 2 10\n   \n   \n")));
		Assert.Equal(3, map.Width);
	}
}
