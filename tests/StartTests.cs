/// <summary>
/// Runs the built launcher and the start script as separate processes and checks the pixel font.
/// The preview run must exit 0 and write a 960×540 screenshot. The start.sh run gets a free PORT, a
/// scratch DATA folder and 180 s instead of the 60 s default. It must leave the screenshot, and
/// pgrep must end with exit code 1 (no match) for the server on that port. Pixel.Font must give the
/// expected family in regular and bold.
/// </summary>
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

    [Fact]
    public void TheStartCommandEndsWithTheLauncherAndStopsItsServer()
    {
        var data = Support.Scratch("start");
        var shot = Path.Combine(data, "preview.png");
        var port = Support.FreePort();
        Assert.Equal(0, Support.Run("bash", $"-c \"PORT={port} DATA='{data}' bash '{Support.Repo}/stubs/start.sh' --preview login --shot '{shot}'\"", 180000));
        Assert.True(File.Exists(shot));
        int FindServer() => Support.Run("pgrep", $"-f \"Server.dll --port {port} \"");
        for (var i = 0; i < 50 && FindServer() == 0; i++) Thread.Sleep(100);
        Assert.Equal(1, FindServer());
    }

    [Fact]
    public void PixelFontIsSilkscreenInBothWeights()
    {
        using var regular = Pixel.Font(16);
        using var bold = Pixel.Font(16, bold: true);
        Assert.Equal("Silkscreen", regular.FontFamily.Name);
        Assert.False(regular.Bold);
        Assert.Equal("Silkscreen", bold.FontFamily.Name);
        Assert.True(bold.Bold);
        Assert.True(regular.Height > 0);
    }
}
