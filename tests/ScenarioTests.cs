// Tests of loading a scenario into the game model through the game's own asset opener.
using System.Linq;
using Xunit;

public class ScenarioTests : System.IDisposable
{
	public ScenarioTests() { Host.Start(); }
	public void Dispose() { Host.Stop(); }

	[Fact]
	public void NewReadsTheFirstScenarioWithBothSidesOnTheMap()
	{
		Control control = Host.NewControl("MDC_Started.scn", out string report);
		Assert.Equal("Getting Started: Test Battle", control.Title);
		Assert.Equal(10, control.Width);
		Assert.Equal(SideValue.XAlliedSide, control.Now.CurrentSide());
		Assert.Equal(6, control.Now.MaximumTurn());
		Counter tanks = control.Counters(new HexCoor(2, 4)).Single();
		Assert.Equal("A Company", tanks.Unit.Name);
		Assert.Equal(10, tanks.Strength);
		Assert.Equal(120, control.Counters(new HexCoor(7, 5)).Single().Strength);
		Assert.Equal(SideValue.XAxisSide, control.TopSide(new HexCoor(9, 5)));
	}
}
