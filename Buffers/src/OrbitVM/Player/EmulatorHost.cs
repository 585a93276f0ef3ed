using System.Diagnostics;
using System.Runtime.InteropServices;

namespace OrbitVM.Player;

/// <summary>
/// Starts the emulator's host program and embeds its main window into a window of this program.
/// </summary>
internal sealed class EmulatorHost
{
    private const int GwlStyle = -16;
    private const int WsChild = 0x40000000;
    private const int WsCaption = 0x00C00000;
    private const int WsThickFrame = 0x00040000;
    private readonly string _command;
    private readonly Action<string> _status;
    private Process? _process;
    private IntPtr _window;

    public EmulatorHost(string command, Action<string> status)
    {
        _command = command;
        _status = status;
    }

    /// <summary>
    /// Starts the host program for the instance of the given index.
    /// </summary>
    public void Launch(int index)
    {
        _process = Process.Start(new ProcessStartInfo(_command, index.ToString()) { UseShellExecute = false });
        _status("Host started: " + _command + " " + index);
    }

    /// <summary>
    /// Waits for the host's main window; false when the time runs out or the host exits first.
    /// </summary>
    public async Task<bool> WaitForWindowAsync(int timeoutMs, CancellationToken cancellationToken)
    {
        var watch = Stopwatch.StartNew();
        while (_process is not null && watch.ElapsedMilliseconds < timeoutMs)
        {
            if (_process.HasExited)
            {
                _status("Host exited with code " + _process.ExitCode);
                return false;
            }
            _process.Refresh();
            if (_process.MainWindowHandle != IntPtr.Zero)
            {
                _window = _process.MainWindowHandle;
                return true;
            }
            await Task.Delay(200, cancellationToken);
        }
        return false;
    }

    /// <summary>
    /// Makes the host window a borderless child of <paramref name="parent"/> filling width x height.
    /// </summary>
    public void AttachWindow(IntPtr parent, int width, int height)
    {
        SetParent(_window, parent);
        SetWindowLong(_window, GwlStyle, (GetWindowLong(_window, GwlStyle) | WsChild) & ~(WsCaption | WsThickFrame));
        ResizeWindow(width, height);
    }

    public void ResizeWindow(int width, int height)
    {
        if (_window != IntPtr.Zero)
            MoveWindow(_window, 0, 0, width, height, true);
    }

    public void Stop()
    {
        try
        {
            if (_process is { HasExited: false })
                _process.Kill();
        }
        catch (InvalidOperationException)
        {
        }
    }

    [DllImport("user32.dll")]
    private static extern IntPtr SetParent(IntPtr child, IntPtr newParent);

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr window, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr window, int index, int value);

    [DllImport("user32.dll")]
    private static extern bool MoveWindow(IntPtr window, int x, int y, int width, int height, bool repaint);
}
