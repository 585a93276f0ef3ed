using static Buffers.Tests.Window;
using static Resources.StringDecoder;

namespace Buffers.Tests;

public class MainFormTests
{
    // Without a host window to embed, connecting ends here once the device has answered.
    private static readonly string NoWindow = DecodedString341();

    /// <summary>
    /// A host folder with the saved instance "dev" driven by <paramref name="executable"/>.
    /// </summary>
    private static string HostWithInstance(string executable)
    {
        // Each test gets its own host folder. dev.json's port, size and profile are read when the
        // instance opens.
        var host = NewFolder();
        Directory.CreateDirectory(Path.Combine(host, "instances"));
        File.WriteAllText(Path.Combine(host, "instances", "dev.json"),
            "{\"port\":5556,\"width\":500,\"height\":700,\"executablePath\":\"" + executable + "\",\"profile\":{\"manufacturer\":\"Acme\",\"model\":\"One\"}}");
        return host;
    }

    [Fact]
    public void OpensWithProfile()
    {
        using var window = Open(NoWindow, "--profile", Adb);

        // These two entries come from connecting; later tests skip them with Skip(2).
        Assert.Equal(new[] { "get-state", "0" }, window.Log);
    }

    [Fact]
    public void OpensSavedInstanceAndUploadsItsProfile()
    {
        var host = HostWithInstance(Adb);
        using var window = Open(NoWindow, "--instance", "dev", "--host", host);

        // The profile is written as build.prop in the instance folder and then pushed to
        // /data/local/tmp on the device.
        var written = Path.Combine(host, "instances", "dev", "build.prop");
        Assert.Equal(new[] { "get-state", "push " + written + " /data/local/tmp/build.prop", "0" }, window.Log);
        Assert.Contains("ro.product.model=One", File.ReadAllText(Path.Combine(window.Dir, "device/data/local/tmp/build.prop")));
        Assert.Equal(DecodedString334() + "dev" + DecodedString335() + "Acme One", Run(() => window.Form.Text));
        Assert.Equal(new Size(500, 700), Run(() => window.Form.Size));
    }

    [Fact]
    public void OpensDefaultInstanceOfHost()
    {
        var host = NewFolder();
        System.Diagnostics.Process.Start("ln", "-s " + Adb + " " + Path.Combine(host, "adb")).WaitForExit();
        using var window = Open(NoWindow, "--host", host, "--port", "5557");

        Assert.Equal(new[] { "get-state", "0" }, window.Log);
        // Without --instance, the title shows the host's instances folder.
        Assert.Equal(Path.Combine(host, "instances"), Run(() => window.Form.Text));
    }

    [Fact]
    public void RotatesScreen()
    {
        using var window = Open(NoWindow, "--profile", Adb);

        window.Click(DecodedString68());

        // The stand-in answers the rotation query with an error, which counts as rotation 0.
        window.WaitStatus(DecodedString310() + 1);
        Assert.Equal(new[] { DecodedString307(), DecodedString308(), DecodedString309() + 1 }, window.Log.Skip(2));
    }

    [Fact]
    public void RotationWrapsAfterThree()
    {
        // The fake device reports rotation 3, so one more rotation wraps to 0.
        using var window = Open(NoWindow, "--profile", FakeDevice("DecodedString308) echo 3;;"));

        window.Click(DecodedString68());

        window.WaitStatus(DecodedString310() + 0);
    }

    // Home, Back and App switch, then Volume up, Volume down and Power: each sends its key code.
    [Fact]
    public void SendsNavigationVolumeAndPowerKeys()
    {
        using var window = Open(NoWindow, "--profile", Adb);
        var keys = new[] { (DecodedString70(), 3), (DecodedString72(), 4), (DecodedString74(), 187), (DecodedString76(), 24), (DecodedString78(), 25), (DecodedString80(), 26) };

        // Waiting for each log line before the next click makes the log order equal to the button
        // order.
        foreach (var (button, key) in keys)
        {
            window.Click(button);
            window.WaitLog(DecodedString286() + key);
        }

        Assert.Equal(keys.Select(k => DecodedString286() + k.Item2), window.Log.Skip(2));
    }

    // The save and open dialogs take hidden texts as their filters, which are not valid filters.
    [Theory]
    [InlineData(nameof(DecodedString82))]
    [InlineData(nameof(DecodedString84))]
    public void ExportAndImportStopAtTheirDialogFilter(string button)
    {
        using var window = Open(NoWindow, "--profile", Adb);

        var errors = window.ClickCatching(button);

        // The error list is filled from another thread, so it is read under its lock.
        WaitFor(() => { lock (errors) return errors.Count > 0; }, "the dialog's error");
        Assert.Contains("filter string is invalid", errors.Single().Message);
        // No adb call follows the two connect entries, so the click ended at the dialog.
        Assert.Equal(new[] { "get-state", "0" }, window.Log);
    }

    [Fact]
    public void InstallsDroppedMatchingFilesInTurn()
    {
        using var window = Open(NoWindow, "--profile", Adb);
        var folder = NewFolder();
        // b.txt does not match and is skipped; the upper-cased suffix on c still matches, so the
        // match ignores case.
        var files = new[] { "a" + DecodedString272(), "b.txt", "c" + DecodedString272().ToUpper() }.Select(f => Path.Combine(folder, f)).ToArray();

        window.Drop(files);

        window.WaitStatus(DecodedString284() + "adb: error: unknown command: " + DecodedString281() + files[2] + DecodedString282());
        Assert.Equal(new[] { DecodedString281() + files[0] + DecodedString282(), DecodedString281() + files[2] + DecodedString282() }, window.Log.Skip(2));
    }

    // An install succeeds only with exit code 0 and the marker on either output.
    [Theory]
    [InlineData("echo DecodedString283", true)]
    [InlineData("echo DecodedString283 >&2", true)]
    [InlineData("echo DecodedString283; exit 1", false)]
    [InlineData("echo done", false)]
    public void InstallSucceedsOnZeroExitWithMarker(string answer, bool succeeds)
    {
        // FakeDevice answers the install command with the given shell line.
        using var window = Open(NoWindow, "--profile", FakeDevice("DecodedString281*) " + answer + ";;"));
        var file = Path.Combine(NewFolder(), "app" + DecodedString272());

        window.Drop(file);

        WaitFor(() => window.Status.StartsWith(succeeds ? DecodedString285() : DecodedString284()), "install status, is " + window.Status);
    }

    [Fact]
    public void SizeMenuResizesToEachHeight()
    {
        using var window = Open(NoWindow, "--profile", Adb);

        foreach (var (item, height) in new[] { (DecodedString112(), 760), (DecodedString113(), 860), (DecodedString114(), 1000), (DecodedString115(), 1160) })
        {
            window.Click(DecodedString86());
            ClickMenu(item);

            // Width is 0.45 of the height, rounded: 760 gives 342 and 1160 gives 522.
            var width = (int)Math.Round(height * 0.45);
            window.WaitStatus(DecodedString117() + width + DecodedString118() + height);
            // The client area is 56 wider and 22 taller than the screen size shown in the status.
            Assert.Equal(new Size(width + 56, height + 22), Run(() => window.Form.ClientSize));
        }
    }

    [Fact]
    public void TogglesRoundedCorners()
    {
        using var window = Open(NoWindow, "--profile", Adb);
        var presenter = Run(() => window.Form.Controls.OfType<Panel>().Single(p => p.Dock == DockStyle.Fill).Controls[0]);

        window.Click(DecodedString88());
        window.WaitStatus(DecodedString66());
        // Turning the corners off clears the presenter's region; turning them on sets one.
        Assert.Null(Run(() => presenter.Region));

        window.Click(DecodedString88());
        window.WaitStatus(DecodedString67());
        Assert.NotNull(Run(() => presenter.Region));
    }

    [Fact]
    public void FullscreenByButtonF11AndEscape()
    {
        using var window = Open(NoWindow, "--profile", Adb);
        bool Fullscreen() => Run(() => window.Form.FormBorderStyle == FormBorderStyle.None && !window.Rail.Visible);

        window.Click(DecodedString90());
        WaitFor(Fullscreen, "fullscreen by button");
        // F11 toggles, so pressed while fullscreen it leaves; Escape only leaves and never enters.
        window.Key(Keys.F11);
        Assert.False(Fullscreen());
        window.Key(Keys.Escape);
        Assert.False(Fullscreen());
        window.Key(Keys.F11);
        Assert.True(Fullscreen());
        window.Key(Keys.Escape);
        Assert.False(Fullscreen());
    }

    [Fact]
    public void ToolsSendText()
    {
        using var window = Open(NoWindow, "--profile", Adb);

        // An empty text makes no adb call, so only "hi" reaches the log.
        foreach (var text in new[] { "", "hi" })
        {
            window.Click(DecodedString92());
            ClickMenu(DecodedString94());
            Answer(DecodedString296(), d => Enter(d, text));
        }

        window.WaitStatus(DecodedString301() + 2 + DecodedString302());
        Assert.Equal(new[] { DecodedString300() + "hi" + DecodedString299() }, window.Log.Skip(2));
    }

    [Fact]
    public void ToolsForwardPort()
    {
        using var window = Open(NoWindow, "--profile", Adb);

        window.Click(DecodedString92());
        ClickMenu(DecodedString95());
        Answer(DecodedString322(), d => Enter(d, "5000"));
        window.WaitStatus(DecodedString325());
        // Input of "5000" alone makes no adb call, so the log keeps only the two connect entries.
        Assert.Equal(2, window.Log.Length);

        window.Click(DecodedString92());
        ClickMenu(DecodedString95());
        Answer(DecodedString322(), d => Enter(d, "tcp:5000,tcp:6000 tcp:7000"));
        window.WaitLog(string.Join(" ", DecodedString270(), DecodedString326(), DecodedString327(), "tcp:5000", "tcp:6000"));
        WaitFor(() => window.Status.StartsWith(DecodedString328() + "adb: error"), "forward status, is " + window.Status);
    }

    [Fact]
    public void ToolsPresets()
    {
        using var window = Open(NoWindow, "--profile", Adb);

        window.Click(DecodedString92());
        ClickMenu(DecodedString96());
        ClickMenu(DecodedString99());
        window.WaitStatus(DecodedString275() + DecodedString100() + DecodedString276() + DecodedString101() + DecodedString277());
        Assert.Equal(new[] { DecodedString273() + DecodedString100(), DecodedString274() + DecodedString101() }, window.Log.Skip(2));

        window.Click(DecodedString92());
        ClickMenu(DecodedString96());
        ClickMenu(DecodedString108());
        window.WaitStatus(DecodedString278());
    }

    [Fact]
    public void ToolsBundledApp()
    {
        using var window = Open(NoWindow, "--profile", Adb);

        window.Click(DecodedString92());
        ClickMenu(DecodedString97());

        window.WaitStatus(DecodedString295());
        Assert.Equal(new[] { DecodedString291(), DecodedString294() }, window.Log.Skip(2));
    }

    [Fact]
    public void ToolsRunCommandAfterConfirmation()
    {
        using var window = Open(NoWindow, "--profile", Adb);

        window.Click(DecodedString92());
        ClickMenu(DecodedString98());
        // Answering No cancels, so only the Yes pass reaches the log.
        Answer(DecodedString304(), d => Press(d, "No"));
        window.Click(DecodedString92());
        ClickMenu(DecodedString98());
        Answer(DecodedString304(), d => Press(d, "Yes"));

        window.WaitLog(DecodedString306());
        Assert.Equal(new[] { DecodedString306() }, window.Log.Skip(2));
        Assert.Equal(DecodedString305(), window.Status);
    }

    [Fact]
    public void ClosingInstanceSavesSizeAndShutsDownFirst()
    {
        var host = HostWithInstance(Adb);
        using var window = Open(NoWindow, "--instance", "dev", "--host", host);
        // The serial matches the instance's port 5556, which the kill call names with -s.
        File.WriteAllText(Path.Combine(window.Dir, "serial"), "127.0.0.1:5556");
        string[]? logWhenClosed = null;
        string? statusWhenClosed = null;

        Run(() =>
        {
            // Log and status are captured at FormClosed, so the kill must finish before the form
            // has closed.
            window.Form.FormClosed += delegate { logWhenClosed = window.Log; statusWhenClosed = window.Status; };
            window.Form.Size = new Size(520, 720);
            window.Form.Close();
        });

        WaitFor(() => Run(() => window.Form.IsDisposed), "the window to close");
        Assert.Equal("-s 127.0.0.1:5556 emu kill", logWhenClosed!.Last());
        Assert.Equal("dev shut down", statusWhenClosed);
        var devices = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Adb, "devices") { RedirectStandardOutput = true, UseShellExecute = false })!;
        Assert.Equal("List of devices attached", devices.StandardOutput.ReadToEnd().Trim());
        var saved = File.ReadAllText(Path.Combine(host, "instances", "dev.json"));
        // Closing writes the form's size back into dev.json.
        Assert.Contains("\"width\":520", saved);
        Assert.Contains("\"height\":720", saved);
    }

    [Fact]
    public void ClosingWithProfileIsImmediate()
    {
        using var window = Open(NoWindow, "--profile", Adb);

        // With only a profile there is nothing to shut down, so Close disposes the form at once
        // and adds no adb call.
        Assert.True(Run(() => { window.Form.Close(); return window.Form.IsDisposed; }));
        Assert.Equal(new[] { "get-state", "0" }, window.Log);
    }
}
