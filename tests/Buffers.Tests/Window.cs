using System.Collections;
using System.Reflection;
using OrbitVM.Player;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Buffers.Tests;

/// <summary>
/// One MainForm on the shared UI thread (an STA thread with a message loop), started with the given
/// arguments against its own adb stand-in folder.
/// </summary>
internal sealed class Window : IDisposable
{
    public static readonly string Adb = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/adb"));
    private static readonly Control Ui = StartUiThread();
    public readonly string Dir = NewFolder();
    public MainForm Form = null!;

    public static Window Open(string waitForStatus, params string[] args)
    {
        var window = new Window();
        Environment.SetEnvironmentVariable("ADB_STUB_DIR", window.Dir);
        Run(() => { window.Form = new MainForm(LaunchOptions.Parse(args)); window.Form.Show(); });
        window.WaitStatus(waitForStatus);
        return window;
    }

    public static string NewFolder()
        => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "buffers-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Writes a device command that answers get-state and the given sh case branches.
    /// </summary>
    public static string FakeDevice(string branches)
    {
        var path = Path.Combine(NewFolder(), "device");
        File.WriteAllText(path, "#!/bin/sh\ncase \"$1\" in get-state) echo device;; " + branches + " esac\n");
        System.Diagnostics.Process.Start("chmod", "+x " + path).WaitForExit();
        return path;
    }

    public static T Run<T>(Func<T> action) => (T)Ui.Invoke(action);

    public static void Run(Action action) => Ui.Invoke(action);

    public string[] Log => File.Exists(Path.Combine(Dir, "calls.log")) ? File.ReadAllLines(Path.Combine(Dir, "calls.log")) : new string[0];

    public string Status => Run(() => Form.Controls.OfType<Label>().Single().Text);

    public static void WaitFor(Func<bool> condition, string what)
    {
        for (var i = 0; i < 200 && !condition(); i++)
            Thread.Sleep(50);
        Assert.True(condition(), "Timed out waiting for " + what);
    }

    public void WaitStatus(string status) => WaitFor(() => Status == status, "status " + status + " (is " + Status + ")");

    public void WaitLog(string line) => WaitFor(() => Log.Contains(line), "log line " + line + " in " + string.Join(" | ", Log));

    /// <summary>
    /// Clicks a rail button without waiting, since its action may open a modal dialog.
    /// </summary>
    public void Click(string text)
        => Ui.BeginInvoke(new Action(() => Rail.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick()));

    /// <summary>
    /// Clicks a rail button and returns the errors its async void action posts back: Mono's
    /// message loop drops those, so the click runs under a context that records them.
    /// </summary>
    public List<Exception> ClickCatching(string text)
    {
        var context = new RecordingContext(Run(() => SynchronizationContext.Current!));
        Ui.BeginInvoke(new Action(() =>
        {
            SynchronizationContext.SetSynchronizationContext(context);
            Rail.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();
            SynchronizationContext.SetSynchronizationContext(context.Ui);
        }));
        return context.Errors;
    }

    public Control Rail => Form.Controls.OfType<FlowLayoutPanel>().Single();

    /// <summary>
    /// Clicks an item of the newest open context menu.
    /// </summary>
    public static void ClickMenu(string text)
    {
        ToolStripItem? item = null;
        WaitFor(() => (item = Run(() => OpenMenus().SelectMany(m => m.Items.Cast<ToolStripItem>()).LastOrDefault(i => i.Text == text))) is not null, "menu item " + text);
        Ui.BeginInvoke(new Action(() => item!.PerformClick()));
    }

    /// <summary>
    /// Waits for the open dialog with this title, then acts on it on the UI thread.
    /// </summary>
    public static void Answer(string title, Action<Form> action)
    {
        Form? dialog = null;
        WaitFor(() => (dialog = Run(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.Visible))) is not null, "dialog " + title);
        Ui.BeginInvoke(action, dialog);
    }

    public static void Press(Form dialog, string button) => dialog.Controls.OfType<Button>().Single(b => b.Text.Replace("&", "") == button).PerformClick();

    public static void Enter(Form dialog, string text)
    {
        dialog.Controls.OfType<TextBox>().Single().Text = text;
        ((Button)dialog.AcceptButton).PerformClick();
    }

    /// <summary>
    /// Drops files on the window the way a drag and drop ends.
    /// </summary>
    public void Drop(params string[] files)
        => Ui.BeginInvoke(new Action(() => typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(Form, new object[] { new DragEventArgs(new DataObject(DataFormats.FileDrop, files), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) })));

    // Under Xvfb without a window manager the form gets no keyboard focus, so SendKeys does not
    // reach it; the key goes to the form's own key handler instead.
    public void Key(Keys key)
        => Run(() => typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(Form, new object[] { new Message(), key }));

    public void Dispose() => Run(() => Form.Dispose());

    // Mono keeps every ToolStrip in this list; a shown context menu is a visible one.
    private static IEnumerable<ContextMenuStrip> OpenMenus()
        => ((IEnumerable)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null))
            .Cast<WeakReference>().Select(w => w.Target).OfType<ContextMenuStrip>().Where(m => m.Visible);

    private sealed class RecordingContext : SynchronizationContext
    {
        public readonly SynchronizationContext Ui;
        public readonly List<Exception> Errors = new();

        public RecordingContext(SynchronizationContext ui) => Ui = ui;

        public override void Post(SendOrPostCallback callback, object? state)
            => Ui.Post(s => { try { callback(s); } catch (Exception e) { lock (Errors) Errors.Add(e); } }, state);
    }

    private static Control StartUiThread()
    {
        Control? ui = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            ui = new Control();
            _ = ui.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return ui!;
    }
}
