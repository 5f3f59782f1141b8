// Tests of the data readers the scenarios rest on: order of battle, parameter data and tokens.
using System.IO;
using Clash;
using Xunit;

public class DataTests
{
	private static TextReader Asset(string path) => new StreamReader(Path.Combine(System.AppContext.BaseDirectory, "Assets", path));

	[Fact]
	public void OrderOfBattleReadsBothSidesFormations()
	{
		OB ob = new OB();
		Assert.True(ob.Read(Asset("Oob/Started.oob")));
		// FromIndex walks the units in file order. Index 4 must be the tank company, or the cast
		// throws. Its Up link leads to the battalion above it.
		UnitItem tanks = (UnitItem)ob.FromIndex(4);
		Assert.Equal("A Company", tanks.Name);
		Assert.Equal("M60A1", tanks.Component);
		Assert.Equal(TypeValue.XArmorType, tanks.Type);
		Assert.Equal(SideValue.XAlliedSide, tanks.Side());
		Assert.Equal("7th Armored Battalion", tanks.Up.Name);
		// Index 9 is expected to fall among the second side's formations.
		Assert.Equal(SideValue.XAxisSide, ob.FromIndex(9).Side());
		// A child of a lower category than its parent is refused.
		Assert.False(new OB().Read(new StringReader("2 3\nIsraeli B 1 0 Bn\nBegin\nD. 2 HQ HT 20 4 0 1 0 2 1 0 0 1 0 6 1 4 0 HQ, x\nEnd\n")));
		// A formation line whose first word the reader does not accept fails the read, even with
		// an empty Begin/End body.
		Assert.False(new OB().Read(new StringReader("2 3\nMartian D 1 0 Div\nBegin\nEnd\n")));
	}

	[Fact]
	public void ParameterDataReadsEveryBlockAndRefusesAShortFile()
	{
		Pdata pdata = new Pdata();
		Assert.True(pdata.Read(Asset("Pdt/Started.pdt")));
		Assert.Equal(5, pdata.Dawn());
		Assert.Equal(1600, pdata.MaxStack());
		string text = Asset("Pdt/Started.pdt").ReadToEnd();
		// Half the file leaves later blocks missing, and the read must report that rather than
		// succeed.
		Assert.False(new Pdata().Read(new StringReader(text.Substring(0, text.Length / 2))));
		// The file's first three characters are replaced with "21 ", and the read must refuse that
		// leading value.
		Assert.False(new Pdata().Read(new StringReader("21 " + text.Substring(3))));
	}

	[Fact]
	public void TokensParseInEnUsFormAndABadNumberFailsTheRead()
	{
		// Tokens split on whitespace: "1,000" carries an en-US group separator and "(5)" is the
		// bracketed negative form.
		TextReader istr = new StringReader(" 1,000\n(5) 7x 2.5");
		Assert.True(StreamIO.Read(istr, out int value));
		Assert.Equal(1000, value);
		Assert.True(StreamIO.Read(istr, out value));
		Assert.Equal(-5, value);
		// "7x" is no whole integer, so this read fails. The double read after it gets 2.5, so the
		// bad token was consumed.
		Assert.False(StreamIO.Read(istr, out value));
		Assert.True(StreamIO.Read(istr, out double real));
		Assert.Equal(2.5, real);
		// With the input exhausted the read returns false.
		Assert.False(StreamIO.Read(istr, out value));
	}
}
