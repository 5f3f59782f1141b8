// The start: the activity created and resumed as Android does it shows the first scenario.
using Android.App;
using Xunit;

public class StartTests : System.IDisposable
{
	public void Dispose() { Host.Stop(); }

	[Fact]
	public void FirstStartShowsTheTitleReportBriefingAndGettingStarted()
	{
		Host.Start();
		Assert.Equal("Getting Started: Test Battle", Host.Activity.Title);
		Assert.Equal(new[] { "Israel Command Report", "Scenario Briefing", "Getting Started" }, Dialog.Shown.ConvertAll(d => d.Title));
		Assert.StartsWith("Author: Test Author", Dialog.Shown[1].Message);
		Assert.Contains("(2, 4)", Host.Layout.GetChildAt(3).LastTexts[0]);
	}
}
