using System.Text;

namespace LanvaNo.GUI.Tests;

public class HeadlessModeTests
{
    [Fact]
    public void UiSelfTestPasses()
    {
        var (exitCode, error) = GuiProcess.Run("--ui-self-test");

        Assert.True(exitCode == 0, error);
    }

    [Fact]
    public void UnsignedInstallerIsRefusedWithItsReasonWrittenWithoutBom()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lanvano-verify-" + Guid.NewGuid().ToString("N"))).FullName;
        var installer = Path.Combine(folder, "LanvaNo-Setup.exe");
        File.WriteAllBytes(installer, Encoding.ASCII.GetBytes("MZ this installer carries no signature"));
        var reasonFile = Path.Combine(folder, "reason.txt");

        var (exitCode, _) = GuiProcess.Run("--verify-update-signature", installer, "9.9.0", reasonFile);

        Assert.Equal(42, exitCode);
        var reason = File.ReadAllBytes(reasonFile);
        Assert.NotEmpty(reason);
        Assert.False(reason.Length >= 3 && reason[0] == 0xEF && reason[1] == 0xBB && reason[2] == 0xBF, "the reason file starts with a BOM");
        Assert.Contains("签名", Encoding.UTF8.GetString(reason));
    }

    [Fact]
    public void PreviewScreenshotIsClampedToTheSmallestWidthAndLargestHeight()
    {
        var output = Path.Combine(Path.GetTempPath(), "lanvano-preview-" + Guid.NewGuid().ToString("N") + ".png");

        var (exitCode, error) = GuiProcess.Run("--preview-screenshot", output, "700", "2000");

        Assert.True(exitCode == 0, error);
        using var image = Image.FromFile(output);
        // The client area is clamped to 840 x 1200; the window adds its frame on top.
        Assert.InRange(image.Width, 840, 900);
        Assert.InRange(image.Height, 1200, 1280);
    }
}
