using System.Diagnostics;

namespace LanvaNo.GUI.Tests;

/// <summary>
/// The window's jobs against the client core stand-in, each started from its own control as the
/// program wires it.
/// </summary>
public class ClientCoreJobTests
{
    internal static void SignInThroughCore(string email = "demo@lanvano.test", string password = "LanvaNo-demo-2026")
    {
        var startInfo = new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "LanvaNo.exe")}\" login --email {email} --password-stdin")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        using var process = Process.Start(startInfo)!;
        process.StandardInput.WriteLine(password);
        process.StandardInput.Close();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    [Fact]
    public void StartupCheckShowsAccountRegionsLatenciesAndRecommendation()
    {
        UiSession.Run(async session =>
        {
            await session.Started();

            Assert.True(session.Get<bool>("authenticated"));
            Assert.Contains("专业版", session.Get<Label>("subscriptionSummary").Text);
            var regions = session.Get<ComboBox>("regionBox").Items.Cast<object>().Select(item => item.ToString()).ToArray();
            Assert.Contains(regions, text => text!.Contains("香港") && text.Contains("ms"));
            Assert.Contains(regions, text => text!.Contains("美国西部") && text.Contains("测速超时"));
            var quickNodes = session.Get<Button[]>("quickNodeButtons");
            Assert.All(quickNodes, button => Assert.NotNull(button.Tag));
            Assert.Contains(quickNodes, button => button.Enabled);
            Assert.StartsWith("智能推荐 · ", session.Get<Label>("safetyNote").Text);
            Assert.Contains(" ms", session.Get<Label>("safetyNote").Text);
            Assert.DoesNotContain(session.Messages, message => !message.StartsWith("LanvaNo 更新"));
        }, beforeStart: () => SignInThroughCore());
    }
}
