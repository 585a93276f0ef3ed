using System.Drawing.Drawing2D;
using OrbitVM.Player;
using Resources;

namespace Buffers;

internal sealed class MainForm : Form
{
    private static readonly Color DarkBackground = Color.FromArgb(0x0B, 0x0D, 0x12);
    private static readonly Color LightBackground = Color.FromArgb(0x11, 0x14, 0x1B);
    private static readonly Color AccentBlue = Color.FromArgb(0x58, 0x82, 0xF6);
    private static readonly Color TextColor = Color.FromArgb(0xE4, 0xE7, 0xEE);
    private static readonly string LaunchLog = Path.Combine(Path.GetTempPath(), StringDecoder.DecodedString123());
    private readonly LaunchOptions _options;
    private readonly Panel _viewport;
    private readonly Panel _presenter;
    private readonly FlowLayoutPanel _iconRail;
    private readonly Label _status;
    private const int IconRailWidth = 56;
    private const int HorizontalGap = 12;
    private const int VerticalGap = 18;
    private const int CornerRadius = 26;
    private InstanceSession? _session;
    private EmulatorHost? _host;
    private ProcessRunner? _client;
    private Instance? _instance;
    private bool _fullscreen;
    private FormBorderStyle _previousBorder;
    private FormWindowState _previousState;
    private readonly CancellationTokenSource _cts = new();
    private bool _closing;
    private bool _visibleChrome = true;
    private const double WidthRatio = 0.45;

    public MainForm(LaunchOptions options)
    {
        _options = options;
        Text = options.GetDataFolder();
        BackColor = DarkBackground;
        ForeColor = TextColor;
        MinimumSize = new Size(420, 640);
        Size = new Size(460, 900);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = SystemIcons.Application;
        DoubleBuffered = true;

        _viewport = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(8, 9, 12),
            Padding = new Padding(HorizontalGap, VerticalGap, HorizontalGap, VerticalGap)
        };
        _presenter = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Black
        };
        // Each size change of the presenter rebuilds its rounded clip region and resizes the
        // attached host window to match.
        _presenter.Resize += delegate { ApplyRoundedWindow(); PositionPresenter(); };
        _viewport.Controls.Add(_presenter);

        _iconRail = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            Width = IconRailWidth,
            BackColor = LightBackground,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(6, 10, 6, 10)
        };
        BuildIconRail();

        _status = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 22,
            BackColor = LightBackground,
            ForeColor = Color.FromArgb(150, 156, 168),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(10, 0, 0, 0),
            Text = StringDecoder.DecodedString65()
        };

        // Docking order matters: the fill panel is added first, so the right rail and bottom
        // status line are laid out before it and it takes the remaining space.
        Controls.Add(_viewport);
        Controls.Add(_iconRail);
        Controls.Add(_status);

        // Connecting starts on Load, after the handles exist, because the host window is later
        // attached to the presenter's handle.
        Load += async delegate { await ConnectAsync(); };
        FormClosing += OnFormClosing;
    }

    /// <summary>
    /// Switches the presenter between the rounded, padded look and the plain full-size look.
    /// </summary>
    private void ToggleRoundedWindow()
    {
        _visibleChrome = !_visibleChrome;
        _viewport.Padding = _visibleChrome
            ? new Padding(HorizontalGap, VerticalGap, HorizontalGap, VerticalGap)
            : new Padding(0);
        ApplyRoundedWindow();
        // Posted so the presenter is resized after the layout for the new padding has run.
        BeginInvoke(new Action(PositionPresenter));
        SetStatus(_visibleChrome ? StringDecoder.DecodedString67() : StringDecoder.DecodedString66());
    }

    // ============================================================
    //  Icon rail
    // ============================================================

    private void BuildIconRail()
    {
        AddIcon(StringDecoder.DecodedString68(), StringDecoder.DecodedString69(), RotateScreen);
        AddIcon(StringDecoder.DecodedString70(), StringDecoder.DecodedString71(), PressHomeAsync);
        AddIcon(StringDecoder.DecodedString72(), StringDecoder.DecodedString73(), PressBackAsync);
        AddIcon(StringDecoder.DecodedString74(), StringDecoder.DecodedString75(), PressAppSwitchAsync);

        AddSeparator();

        AddIcon(StringDecoder.DecodedString76(), StringDecoder.DecodedString77(), PressVolumeUpAsync);
        AddIcon(StringDecoder.DecodedString78(), StringDecoder.DecodedString79(), PressVolumeDownAsync);
        AddIcon(StringDecoder.DecodedString80(), StringDecoder.DecodedString81(), PressPowerAsync);

        AddSeparator();

        AddIcon(StringDecoder.DecodedString82(), StringDecoder.DecodedString83(), ExportToFile);
        AddIcon(StringDecoder.DecodedString84(), StringDecoder.DecodedString85(), ImportFile);

        AddSeparator();

        AddIcon(StringDecoder.DecodedString86(), StringDecoder.DecodedString87(), ShowSizeMenu);
        AddIcon(StringDecoder.DecodedString88(), StringDecoder.DecodedString89(), ToggleRoundedWindow);
        AddIcon(StringDecoder.DecodedString90(), StringDecoder.DecodedString91(), ToggleFullscreen);

        AddSeparator();

        AddIcon(StringDecoder.DecodedString92(), StringDecoder.DecodedString93(), ShowToolsMenu);
    }

    private void ShowToolsMenu()
    {
        var menu = new ContextMenuStrip { ShowImageMargin = false };
        menu.Items.Add(StringDecoder.DecodedString94()).Click += delegate { SendText(); };
        menu.Items.Add(StringDecoder.DecodedString95()).Click += delegate { ForwardPort(); };
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(StringDecoder.DecodedString96()).Click += delegate { ShowPresetMenu(); };
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(StringDecoder.DecodedString97()).Click += delegate { EnsureBundledApp(); };
        menu.Items.Add(StringDecoder.DecodedString98()).Click += delegate { ConfirmAndRunCommand(); };
        ShowOnce(menu);
    }

    /// <summary>
    /// Each click builds a new menu, so it is disposed once closed, after the clicked item's
    /// handler has run.
    /// </summary>
    private static void ShowOnce(ContextMenuStrip menu)
    {
        menu.Closed += delegate { menu.BeginInvoke(new Action(menu.Dispose)); };
        menu.Show(Cursor.Position);
    }

    private async void EnsureBundledApp()
    {
        if (_client is null)
            return;

        var bundledPath = Path.Combine(PathLocator.GetDefaultHost(), StringDecoder.DecodedString289(), StringDecoder.DecodedString290());
        // Only the standard output of this query is used, and it is searched for the bundled
        // package marker. The install step runs only when that marker is missing and the bundled
        // file exists locally.
        var (_, installed, _) = await _client.RunAsync(StringDecoder.DecodedString291(), 8000, _cts.Token);
        if (!installed.Contains(StringDecoder.DecodedString292()) && File.Exists(bundledPath))
        {
            SetStatus(StringDecoder.DecodedString293());
            await _client.RunAsync(StringDecoder.DecodedString281() + bundledPath + StringDecoder.DecodedString282(), 120000, _cts.Token);
        }

        await _client.RunAsync(StringDecoder.DecodedString294(), _cts.Token);
        SetStatus(StringDecoder.DecodedString295());
    }

    private async void SendText()
    {
        if (_client is null)
            return;

        var text = Prompt(StringDecoder.DecodedString296(), StringDecoder.DecodedString297(), StringDecoder.DecodedString8());
        if (string.IsNullOrEmpty(text))
            return;

        // Characters are replaced in the typed text before it is appended to the command between
        // the quote-like pieces.
        var escaped = text.Replace(StringDecoder.DecodedString121(), StringDecoder.DecodedString298())
            .Replace(StringDecoder.DecodedString299(), StringDecoder.DecodedString8());
        await _client.RunAsync(StringDecoder.DecodedString300() + escaped + StringDecoder.DecodedString299(), _cts.Token);
        SetStatus(StringDecoder.DecodedString301() + text.Length + StringDecoder.DecodedString302());
    }

    private async void ForwardPort()
    {
        // Forwarding needs a session or an executable path. The command uses _client, which is
        // still null before ConnectAsync sets it.
        if (_session is null && _options.ExecutablePath is null)
            return;

        var input = Prompt(StringDecoder.DecodedString322(), StringDecoder.DecodedString323(), StringDecoder.DecodedString324());
        if (string.IsNullOrWhiteSpace(input))
            return;

        // Splits on spaces or commas and uses the first two tokens; any extra tokens are ignored.
        var parts = input.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
        {
            SetStatus(StringDecoder.DecodedString325());
            return;
        }

        var (exitCode, _, error) = await new ProcessRunner(_client!.Command()).RunAsync(
            new[] { StringDecoder.DecodedString270(), StringDecoder.DecodedString326(), StringDecoder.DecodedString327(), parts[0], parts[1] },
            8000,
            _cts.Token);
        SetStatus(exitCode == 0
            ? StringDecoder.DecodedString329() + parts[0] + StringDecoder.DecodedString330() + parts[1]
            : StringDecoder.DecodedString328() + error);
    }

    private void ShowPresetMenu()
    {
        if (_client is null)
            return;

        var menu = new ContextMenuStrip { ShowImageMargin = false };
        var entries = new[] {
            (StringDecoder.DecodedString99(), StringDecoder.DecodedString100(), StringDecoder.DecodedString101()),
            (StringDecoder.DecodedString102(), StringDecoder.DecodedString103(), StringDecoder.DecodedString104()),
            (StringDecoder.DecodedString105(), StringDecoder.DecodedString106(), StringDecoder.DecodedString107()),
            (StringDecoder.DecodedString108(), StringDecoder.DecodedString109(), StringDecoder.DecodedString109()),
        };
        foreach (var (label, source, destination) in entries)
            menu.Items.Add(label).Click += async delegate { await ApplyPresetAsync(source, destination); };

        ShowOnce(menu);
    }

    private async Task ApplyPresetAsync(string source, string destination)
    {
        if (_client is null)
            return;

        await _client.RunAsync(StringDecoder.DecodedString273() + source, _cts.Token);
        await _client.RunAsync(StringDecoder.DecodedString274() + destination, _cts.Token);
        // When the chosen source equals the preset whose source and destination are the same
        // value, a separate status text is shown.
        SetStatus(source == StringDecoder.DecodedString109()
            ? StringDecoder.DecodedString278()
            : StringDecoder.DecodedString275() + source + StringDecoder.DecodedString276() + destination + StringDecoder.DecodedString277());
    }

    private async void ConfirmAndRunCommand()
    {
        if (_client is null)
            return;

        if (MessageBox.Show(this, StringDecoder.DecodedString303(), StringDecoder.DecodedString304(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        SetStatus(StringDecoder.DecodedString305());
        await _client.RunAsync(StringDecoder.DecodedString306(), _cts.Token);
    }

    /// <summary>
    /// Returns the entered text on OK, including empty text, and null on cancel or close.
    /// </summary>
    private string? Prompt(string title, string message, string defaultValue = "")
    {
        using var dialog = new Form
        {
            Text = title,
            Width = 420,
            Height = 170,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            BackColor = DarkBackground,
            ForeColor = TextColor
        };
        var label = new Label
        {
            Left = 12, Top = 12, Width = 380,
            Text = message,
            ForeColor = TextColor
        };
        var input = new TextBox
        {
            Left = 12, Top = 42, Width = 380,
            Text = defaultValue
        };

        var okButton = new Button
        {
            Text = StringDecoder.DecodedString110(),
            Left = 236,
            Top = 82,
            Width = 75,
            DialogResult = DialogResult.OK
        };
        var cancelButton = new Button
        {
            Text = StringDecoder.DecodedString111(),
            Left = 317,
            Top = 82,
            Width = 75,
            DialogResult = DialogResult.Cancel
        };
        dialog.Controls.AddRange([label, input, okButton, cancelButton]);
        dialog.AcceptButton = okButton;
        dialog.CancelButton = cancelButton;

        return dialog.ShowDialog(this) == DialogResult.OK ? input.Text : null;
    }

    private void ShowSizeMenu()
    {
        var menu = new ContextMenuStrip { ShowImageMargin = false };
        var entries = new[] {
            (StringDecoder.DecodedString112(), 760),
            (StringDecoder.DecodedString113(), 860),
            (StringDecoder.DecodedString114(), 1000),
            (StringDecoder.DecodedString115(), 1160),
        };
        foreach (var (label, height) in entries)
            menu.Items.Add(label).Click += delegate { ResizeToHeight(height); };

        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(StringDecoder.DecodedString116()).Enabled = false;
        ShowOnce(menu);
    }

    /// <summary>
    /// Height is the target client height for the device area. Width comes from WidthRatio, e.g.
    /// 860 gives Math.Round(860 * 0.45) = 387. The rail width, status height and the window frame
    /// measured from the current Size minus ClientSize are then added.
    /// </summary>
    private void ResizeToHeight(int height)
    {
        // Leaving fullscreen first restores the frame, so the frame size measured below is the
        // normal one.
        if (_fullscreen)
            ToggleFullscreen();

        var width = (int)Math.Round(height * WidthRatio);
        var frameWidth = Width - ClientSize.Width;
        var frameHeight = Height - ClientSize.Height;
        WindowState = FormWindowState.Normal;
        Width = width + IconRailWidth + frameWidth;
        Height = height + _status.Height + frameHeight;
        SetStatus(StringDecoder.DecodedString117() + width + StringDecoder.DecodedString118() + height);
    }

    private async void ImportFile()
    {
        if (_client is null)
            return;
        using var dialog = new OpenFileDialog { Filter = StringDecoder.DecodedString288(), Multiselect = false };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        await InstallAsync(dialog.FileName);
    }

    private async void ExportToFile()
    {
        if (_client is null)
            return;
        using var dialog = new SaveFileDialog
        {
            Filter = StringDecoder.DecodedString311(),
            FileName = StringDecoder.DecodedString312() + DateTime.Now.ToString(StringDecoder.DecodedString313()) + StringDecoder.DecodedString314()
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        // The capture command runs between two commands that bracket it. The closing one runs even
        // when the capture fails, and the status reflects only the capture's exit code.
        await _client.RunAsync(StringDecoder.DecodedString315(), _cts.Token);
        var (exitCode, _, error) = await _client.RunAsync(
            StringDecoder.DecodedString316() + StringDecoder.DecodedString317() + StringDecoder.DecodedString318() + dialog.FileName + StringDecoder.DecodedString282(),
            30000,
            _cts.Token);
        await _client.RunAsync(StringDecoder.DecodedString319(), _cts.Token);
        SetStatus(exitCode == 0
            ? StringDecoder.DecodedString321() + Path.GetFileName(dialog.FileName)
            : StringDecoder.DecodedString320() + error);
    }

    private async void RotateScreen()
    {
        if (_client is null)
            return;

        await _client.RunAsync(StringDecoder.DecodedString307(), _cts.Token);
        var (_, output, _) = await _client.RunAsync(StringDecoder.DecodedString308(), 10000, _cts.Token);
        // Output that does not parse counts as rotation 0, so the next step becomes 1. The value
        // cycles 0 to 3.
        var rotation = int.TryParse(output.Trim(), out var current) ? current : 0;
        rotation = (rotation + 1) % 4;
        await _client.RunAsync(StringDecoder.DecodedString309() + rotation, _cts.Token);
        SetStatus(StringDecoder.DecodedString310() + rotation);
    }

    private Task PressHomeAsync() => SendKeyEventAsync(3);

    private Task PressBackAsync() => SendKeyEventAsync(4);

    private Task PressAppSwitchAsync() => SendKeyEventAsync(187);

    private Task PressVolumeUpAsync() => SendKeyEventAsync(24);

    private Task PressVolumeDownAsync() => SendKeyEventAsync(25);

    private Task PressPowerAsync() => SendKeyEventAsync(26);

    private async Task SendKeyEventAsync(int keyCode)
    {
        if (_client is null)
            return;
        await _client.RunAsync(StringDecoder.DecodedString286() + keyCode, _cts.Token);
    }

    private async Task InstallAsync(string filePath)
    {
        if (_client is null)
            return;

        SetStatus(StringDecoder.DecodedString279() + Path.GetFileName(filePath) + StringDecoder.DecodedString280());
        int exitCode;
        string output, error;
        // Closing the window cancels a running install; there is nothing left to report then.
        try
        {
            (exitCode, output, error) = await _client.RunAsync(
                StringDecoder.DecodedString281() + filePath + StringDecoder.DecodedString282(),
                180000,
                _cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // Success needs both a zero exit code and the marker text in either stream, since the
        // marker may be written to either output.
        var succeeded = exitCode == 0
            && (output.Contains(StringDecoder.DecodedString283()) || error.Contains(StringDecoder.DecodedString283()));
        SetStatus(succeeded
            ? StringDecoder.DecodedString285() + Path.GetFileName(filePath)
            : StringDecoder.DecodedString284() + (error + output).Trim());
    }

    /// <summary>
    /// Picks the target from the options in order: an explicit executable path, then a named
    /// instance, then a default instance built from host and port. It then waits for the device,
    /// syncs the profile, launches the host and embeds its window.
    /// </summary>
    private async Task ConnectAsync()
    {
        try
        {
            string command;
            if (!string.IsNullOrEmpty(_options.ExecutablePath))
            {
                command = _options.ExecutablePath;
                SetStatus(StringDecoder.DecodedString331() + command + StringDecoder.DecodedString280());
            }
            else if (!string.IsNullOrEmpty(_options.InstanceName))
            {
                var manager = new InstanceManager(_options.Host, null);
                SetStatus(StringDecoder.DecodedString332() + _options.InstanceName + StringDecoder.DecodedString333());
                _instance = manager.Load(_options.InstanceName);
                Text = StringDecoder.DecodedString334() + _instance.Name + StringDecoder.DecodedString335() + _instance.GetProfile().GetDisplayName();
                // The saved size is applied only when both sides reach the form's minimum size, so
                // an unset or too small stored size leaves the default in place.
                if (_instance.Width >= MinimumSize.Width && _instance.Height >= MinimumSize.Height)
                {
                    Size = new Size(_instance.Width, _instance.Height);
                    SetStatus(StringDecoder.DecodedString336() + _instance.Width + StringDecoder.DecodedString118() + _instance.Height);
                }

                _session = new InstanceSession(_instance, SetStatus) { Title = _options.Title, Verbose = _options.Verbose };
                command = _instance.ExecutablePath;
            }
            else
            {
                var instance = new Instance { Name = StringDecoder.DecodedString337(), Host = _options.Host, Port = _options.Port };
                _session = new InstanceSession(instance, SetStatus) { Title = _options.Title, Verbose = _options.Verbose };
                command = instance.ExecutablePath;
            }

            _client = new ProcessRunner(command);
            SetStatus(StringDecoder.DecodedString338());
            // Waits up to 180000 ms. If the device is not ready, a status is shown but the launch
            // still goes on; only the profile sync is skipped.
            var ready = await _client.WaitUntilReadyAsync(180000, SetStatus, _cts.Token);
            if (!ready)
                SetStatus(StringDecoder.DecodedString339());

            if (ready && _instance is not null)
            {
                try
                {
                    // Writing the profile files locally may fail without stopping the upload that
                    // follows.
                    try
                    {
                        ProfileWriter.WriteProfileFiles(_instance.ProfileFolder, _instance.GetProfile());
                    }
                    catch
                    {
                    }

                    await new ProfileUploader(_client, _instance.GetProfile(), _instance.ProfileFolder, SetStatus).SyncAsync(_cts.Token);
                }
                catch (Exception ex)
                {
                    SetStatus(StringDecoder.DecodedString340() + ex.Message);
                }
            }

            _host = new EmulatorHost(command, SetStatus);
            _host.Launch(0);
            // If no host window appears within 25000 ms, the method returns without attaching
            // anything and the presenter stays empty.
            if (!await _host.WaitForWindowAsync(25000, _cts.Token))
            {
                SetStatus(StringDecoder.DecodedString341());
                return;
            }

            // The host window is sized to the presenter's current client area; later resizes go
            // through PositionPresenter.
            _host.AttachWindow(_presenter.Handle, _presenter.ClientSize.Width, _presenter.ClientSize.Height);
            ApplyRoundedWindow();
            var output = await _client.ReadOutputAsync(StringDecoder.DecodedString139(), _cts.Token);
            SetStatus(StringDecoder.DecodedString342() + output + StringDecoder.DecodedString335() + command);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            SetStatus(StringDecoder.DecodedString343() + ex.Message);
        }
    }

    /// <summary>
    /// Writes to the temporary log first, then updates the label. A log write failure is ignored,
    /// so a status update never throws. Callers can be on any thread, so off-thread calls are
    /// marshalled with BeginInvoke.
    /// </summary>
    private void SetStatus(string text)
    {
        try
        {
            var line = DateTime.Now.ToString(StringDecoder.DecodedString120()) + StringDecoder.DecodedString121() + text + StringDecoder.DecodedString122();
            File.AppendAllText(LaunchLog, line);
        }
        catch
        {
        }

        // Status callbacks from the session or host can arrive after the form is disposed; the log
        // still gets the line but the label is left alone.
        if (IsDisposed)
            return;
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => _status.Text = text));
            return;
        }
        _status.Text = text;
    }

    /// <summary>
    /// Saves the window size and shuts the running instance down before the form closes.
    /// </summary>
    private async void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // OnFormClosing cancels the first close and re-issues Close after an async shutdown; this
        // flag lets that second pass through without shutting the session down twice.
        if (_closing)
            return;
        _closing = true;

        // Size is saved only in the normal state, so a maximized or minimized window never
        // overwrites the stored width and height.
        if (_instance is not null && WindowState == FormWindowState.Normal)
        {
            _instance.Width = Width;
            _instance.Height = Height;
            // A failed save is ignored so that closing always proceeds.
            try
            {
                _instance.Save();
            }
            catch
            {
            }
        }

        // With an executable path or no session there is nothing to shut down gracefully, so the
        // form only cancels pending work, stops the host and closes at once.
        if (_options.ExecutablePath is not null || _session is null)
        {
            try
            {
                _cts.Cancel();
            }
            catch
            {
            }
            _host?.Stop();
            return;
        }

        // The close is cancelled here because the awaited shutdown below would otherwise outlive
        // the form. Close is queued again at the end, and the _closing flag makes that second call
        // return at once so the form actually closes.
        e.Cancel = true;
        SetStatus(StringDecoder.DecodedString287());
        // The host window is stopped before the session shutdown, which may wait up to 12000 ms.
        _host?.Stop();

        try
        {
            await _session.ShutdownAsync(12000);
        }
        catch
        {
        }

        try
        {
            _cts.Cancel();
        }
        catch
        {
        }

        // Close is posted rather than called so it runs after this handler has returned and the
        // cancelled close has finished.
        BeginInvoke(new Action(Close));
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        AllowDrop = true;
        DragEnter += AllowDragEnter;
        DragDrop += OnDragDrop;
    }

    private static void AllowDragEnter(object? sender, DragEventArgs e)
    {
        if (e.Data?.GetDataPresent(DataFormats.FileDrop) ?? false)
            e.Effect = DragDropEffects.Copy;
    }

    /// <summary>
    /// Dropped files are filtered by a case-insensitive name ending; others are skipped without a
    /// status.
    /// </summary>
    private static bool IsMatchingFile(string path)
        => path.EndsWith(StringDecoder.DecodedString272(), StringComparison.OrdinalIgnoreCase);

    private async void OnDragDrop(object? sender, DragEventArgs e)
    {
        if (e.Data?.GetData(DataFormats.FileDrop) is not string[] files)
            return;

        // Files are installed one after another, each awaited before the next.
        foreach (var file in files.Where(IsMatchingFile))
            await InstallAsync(file);
    }

    /// <summary>
    /// Clips the presenter to rounded corners. It is skipped while the size is zero, because arcs
    /// of zero size cannot form a region.
    /// </summary>
    private void ApplyRoundedWindow()
    {
        var size = _presenter.ClientSize;
        if (size.Width <= 0 || size.Height <= 0)
            return;

        // With chrome off, clearing the region shows the full rectangle.
        if (!_visibleChrome)
        {
            _presenter.Region = null;
            return;
        }

        var width = size.Width;
        var height = size.Height;
        // The radius is capped at half the shorter side so opposite arcs never overlap, e.g. a 40
        // px wide presenter gets radius 20 instead of 26.
        var radius = Math.Min(CornerRadius, Math.Min(width, height) / 2);
        using var path = new GraphicsPath();
        path.AddArc(0, 0, radius * 2, radius * 2, 180, 90);
        path.AddArc(width - radius * 2, 0, radius * 2, radius * 2, 270, 90);
        path.AddArc(width - radius * 2, height - radius * 2, radius * 2, radius * 2, 0, 90);
        path.AddArc(0, height - radius * 2, radius * 2, radius * 2, 90, 90);
        path.CloseFigure();
        _presenter.Region = new Region(path);
    }

    // ============================================================
    //  Helpers
    // ============================================================

    private void AddIcon(string text, string tooltip, Func<Task> action)
    {
        AddIcon(text, tooltip, () => { _ = action(); });
    }

    private void AddIcon(string text, string tooltip, Action action)
    {
        var button = new Button
        {
            Text = text,
            Width = 44,
            Height = 40,
            Margin = new Padding(0, 3, 0, 3),
            FlatStyle = FlatStyle.Flat,
            BackColor = LightBackground,
            ForeColor = TextColor,
            Font = new Font(StringDecoder.DecodedString119(), 13F),
            Cursor = Cursors.Hand,
            TabStop = false
        };
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, 35, 46);
        button.FlatAppearance.MouseDownBackColor = AccentBlue;
        button.Click += delegate { action(); };
        new ToolTip().SetToolTip(button, tooltip);
        _iconRail.Controls.Add(button);
    }

    private void AddSeparator()
    {
        _iconRail.Controls.Add(new Panel
        {
            Width = 40,
            Height = 1,
            Margin = new Padding(2, 8, 2, 8),
            BackColor = Color.FromArgb(38, 43, 54)
        });
    }

    private void PositionPresenter()
    {
        // Skipped until the host window exists and the presenter has a nonzero size.
        if (_host is null || _presenter.ClientSize is not { Width: > 0, Height: > 0 } dst)
            return;

        _host.ResizeWindow(dst.Width, dst.Height);
    }

    private void ToggleFullscreen()
    {
        if (!_fullscreen)
        {
            _previousBorder = FormBorderStyle;
            _previousState = WindowState;
            FormBorderStyle = FormBorderStyle.None;
            // Setting Normal before Maximized makes the borderless window re-maximize over the
            // whole screen, including when it was already maximized.
            WindowState = FormWindowState.Normal;
            WindowState = FormWindowState.Maximized;
            _iconRail.Visible = false;
            _status.Visible = false;
            _fullscreen = true;
        }
        else
        {
            // Restores the border and state captured when fullscreen was entered.
            FormBorderStyle = _previousBorder;
            WindowState = _previousState;
            _iconRail.Visible = true;
            _status.Visible = true;
            _fullscreen = false;
        }

        BeginInvoke(new Action(PositionPresenter));
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.F11)
        {
            ToggleFullscreen();
            return true;
        }

        // Escape is consumed only in fullscreen; otherwise it passes on to the base handler.
        if (keyData == Keys.Escape && _fullscreen)
        {
            ToggleFullscreen();
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }
}
