using static Buffers.Tests.Window;
using static Resources.StringDecoder;

namespace Buffers.Tests;

public class MainFormTests
{
    // Without a host window to embed, connecting ends here once the device has answered.
    private static readonly string NoWindow = DecodedString341();

    [Fact]
    public void OpensWithProfile()
    {
        using var window = Open(NoWindow, "--profile", Adb);

        Assert.Equal(new[] { "get-state", "0" }, window.Log);
    }

    [Fact]
    public void ToolsRunCommandAfterConfirmation()
    {
        using var window = Open(NoWindow, "--profile", Adb);

        window.Click(DecodedString92());
        ClickMenu(DecodedString98());
        Answer(DecodedString304(), d => Press(d, "No"));
        window.Click(DecodedString92());
        ClickMenu(DecodedString98());
        Answer(DecodedString304(), d => Press(d, "Yes"));

        window.WaitLog(DecodedString306());
        Assert.Equal(new[] { "get-state", "0", DecodedString306() }, window.Log);
        Assert.Equal(DecodedString305(), window.Status);
    }
}
