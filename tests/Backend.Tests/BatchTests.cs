using System.Text.Json.Nodes;
using Data;

namespace Backend.Tests;

public class BatchTests
{
    [Fact]
    public void ImportNumbersTheNewVmAfterThoseOfTheSameName()
    {
        using var backend = new BackendRun();
        string backup = Path.Combine(backend.Folder, "golden.ldbk");
        File.WriteAllText(backup, "backup");

        for (int i = 0; i < 3; i++)
        {
            Assert.True((bool)backend.Run("batch", "--action", "import", "--path", backup).Json["result"]!["success"]!);
        }

        Assert.Equal(
            new[] { "LDPlayer", "golden", $"golden{Messages.feg()}2", $"golden{Messages.feg()}3" },
            backend.Run("list").Json["devices"]!.AsArray().Select(vm => (string?)vm!["name"]));
        Assert.Equal(backup, File.ReadAllText(backend.ConsoleState("restored/3")).Trim());
    }

    [Fact]
    public void DeleteRemovesTheVmAndItsProfile()
    {
        using var backend = new BackendRun();
        AddVm(backend, "work");
        backend.Run("generate", "--index", "1");

        JsonNode result = backend.Run("batch", "--action", "delete", "--index", "1").Json["result"]!;

        Assert.True((bool)result["success"]!);
        Assert.False(File.Exists(backend.ConsoleState("vms/1")));
        Assert.False(File.Exists(Path.Combine(backend.ConfigDir, "spoof-1.json")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DeleteKeepsDefaultNamedVmsOnlyWithLockGolden(bool lockGolden)
    {
        using var backend = new BackendRun(settings => settings["BatchActions"] = new JsonObject { ["LockGolden"] = lockGolden });

        JsonNode result = backend.Run("batch", "--action", "delete", "--index", "0").Json["result"]!;

        Assert.Equal(!lockGolden, (bool)result["success"]!);
        Assert.Equal(lockGolden, File.Exists(backend.ConsoleState("vms/0")));
    }

    [Fact]
    public void DeleteSummaryCountsSuccessesOfTargetsWhenSomeFail()
    {
        using var backend = new BackendRun();
        AddVm(backend, "work");

        JsonNode result = backend.Run("batch", "--action", "delete", "--index", "0,1,9").Json["result"]!;

        Assert.Equal(-1, (int)result["exitCode"]!);
        Assert.Equal($"{Messages.ffy()}1{Messages.etr()}2{Messages.ffz()}", (string?)result["stderr"]);
        Assert.False(File.Exists(backend.ConsoleState("vms/1")));
    }

    [Fact]
    public void LaunchReportsEachVm()
    {
        using var backend = new BackendRun();

        JsonArray items = backend.Run("batch", "--action", "launch", "--index", "0,5").Json["result"]!.AsArray();

        Assert.Equal(new[] { 0, 1 }, items.Select(item => (int)item!["exitCode"]!));
        Assert.True(File.Exists(backend.ConsoleState("running/0")));
    }

    private static void AddVm(BackendRun backend, string name)
    {
        backend.Run("list");
        File.WriteAllText(backend.ConsoleState("vms/1"), name);
    }
}
