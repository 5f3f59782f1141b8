// The start: the activity created and resumed as Android does it shows the first scenario, with the second side
// under the AI and its fog of war, as no battle was saved yet.
using System.IO;
using Android.App;
using Android.Content;
using Xunit;

public class StartTests : System.IDisposable
{
	public void Dispose() { Host.Stop(); }

	[Fact]
	public void FirstStartShowsTheTitleReportBriefingAndGettingStarted()
	{
		Host.Start();
		Assert.False(File.Exists(Path.Combine(Context.DataDir, "battle.btl")));
		Assert.Equal("Getting Started: Test Battle", Host.Activity.Title);
		Assert.Equal(new[] { "Israel Command Report", "Scenario Briefing", "Getting Started" }, Dialog.Shown.ConvertAll(d => d.Title));
		Assert.StartsWith("Author: Test Author", Dialog.Shown[1].Message);
		Assert.Contains("(2, 4)", Host.Layout.GetChildAt(3).LastTexts[0]);
		Assert.False(Host.Control.IsAI(SideValue.XAlliedSide) || Host.Control.IsFOW(SideValue.XAlliedSide));
		Assert.True(Host.Control.IsAI(SideValue.XAxisSide) && Host.Control.IsFOW(SideValue.XAxisSide));
	}
}
