// Tests of the map: neighbours, boxes, the shipped map file and refused files.
using System.IO;
using Xunit;

public class MapTests
{
	private static Map Shipped()
	{
		Map map = new Map(null, 1, 1);
		Assert.True(map.Read(new StreamReader(Path.Combine(System.AppContext.BaseDirectory, "Assets", "Map", "73_Started_Sub.map"))));
		return map;
	}

	[Fact]
	public void NeighboursFollowTheOffsetColumnsAndStopAtTheEdge()
	{
		Map map = Shipped();
		HexCoor result = new HexCoor(-1, -1);
		Assert.True(map.IsHex(DirectionValue.UpRightDir, new HexCoor(2, 4), ref result));
		Assert.Equal(new HexCoor(3, 4), result);
		Assert.True(map.IsHex(DirectionValue.UpRightDir, new HexCoor(3, 4), ref result));
		Assert.Equal(new HexCoor(4, 3), result);
		Assert.True(map.IsHex(DirectionValue.DownLeftDir, new HexCoor(3, 4), ref result));
		Assert.Equal(new HexCoor(2, 4), result);
		Assert.True(map.IsHex(DirectionValue.DownLeftDir, new HexCoor(2, 4), ref result));
		Assert.Equal(new HexCoor(1, 5), result);
		for (DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; dir = Direction.Next(dir))
			if (map.IsHex(dir, new HexCoor(5, 5), ref result))
				Assert.Equal(dir, Direction.FromTo(new HexCoor(5, 5), result));
		Assert.False(map.IsHex(DirectionValue.UpDir, new HexCoor(4, 0), ref result));
		Assert.False(map.IsHex(DirectionValue.UpRightDir, new HexCoor(9, 3), ref result));
		Assert.False(map.IsHex(DirectionValue.NoDir, new HexCoor(4, 4), ref result));
		map.MakeBox(new HexCoor(1, 8), 3, out int min_x, out int max_x, out int min_y, out int max_y);
		Assert.Equal((0, 4, 5, 9), (min_x, max_x, min_y, max_y));
	}

	[Fact]
	public void TheShippedMapReadsAndBadFilesAreRefused()
	{
		Map map = Shipped();
		Assert.Equal(10, map.Width);
		Assert.Equal(10, map.Height);
		Assert.Equal(Terrain.XVillageHex, map.Ground(new HexCoor(7, 5)));
		Assert.Equal(Terrain.XWaterHex, map.Ground(new HexCoor(4, 8)));
		Assert.True(map.Sides(new HexCoor(2, 5), HexSide.XPrimRoadSide, ConditionValue.XNormalCond).Has(DirectionValue.UpLeftDir));
		Assert.Equal(3, map.MapLabels.Count);
		Assert.Equal(" at (7, 5) near Bir Test", map.WhereHex(new HexCoor(7, 5)));
		Assert.True(map.CanRubble(new HexCoor(7, 5)));
		Assert.False(map.Read(new StringReader("2 10 10 10\n")));
		Assert.False(map.Read(new StringReader("1 3 2 10\n   \n   \n")));
		Assert.Equal(3, map.Width);
	}
}
