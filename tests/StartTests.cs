public class StartTests
{
    [Fact]
    public void ThePreviewOpensTheWindowAndTakesAScreenshot()
    {
        var shot = Path.Combine(Support.Scratch("shot"), "preview.png");
        Assert.Equal(0, Support.Run("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "MercysWake.exe")}\" --preview login --shot \"{shot}\""));
        using var image = Image.FromFile(shot);
        Assert.Equal(new Size(960, 540), image.Size);
    }
}
