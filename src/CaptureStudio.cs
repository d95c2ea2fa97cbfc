/*
 * Builds the main capture window: a sidebar of capture options, a preview pane with live-preview
 * and source-control toggles, and a bottom bar for crop, save format, paper, size and folder.
 * Changing the mode or capture-area picker resets any live preview, rebuilds the option panels and
 * reloads the source list. A result is held as an original image plus an optional cropped copy,
 * and display, dimensions and saving all read Current, which prefers the crop. A scrolling capture
 * runs through a RollingSession fed by a wheel-scrolling timer, the registered hotkeys or the tray
 * menu, and it ends in FinishScroll, which installs the stitched image and may auto-save. The busy
 * and liveActive flags decide which controls UpdateButtons enables.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FrameRoll {
internal sealed partial class CaptureStudio : Form {
    /// <summary>
    /// Background, Ink, Muted and Accent are internal and visible to the rest of the assembly;
    /// Surface and Field stay private to this form's panels and inputs.
    /// </summary>
    internal static readonly Color Background = Color.FromArgb(16, 21, 30);
    private static readonly Color Surface = Color.FromArgb(27, 35, 48);
    private static readonly Color Field = Color.FromArgb(36, 46, 61);
    internal static readonly Color Ink = Color.FromArgb(240, 244, 250);
    internal static readonly Color Muted = Color.FromArgb(174, 187, 205);
    internal static readonly Color Accent = Color.FromArgb(107, 232, 189);
    /// <summary>
    /// The mode indices are 0 Monitor, 1 All monitors, 2 Window, 3 Region and 4 Scrolling capture.
    /// BuildSettings, RefreshTargets and the start button text test these numbers, so reordering
    /// the Picker items changes behaviour.
    /// </summary>
    private readonly ComboBox mode;
    private readonly ComboBox source;
    /// <summary>
    /// The rollSource indices are 0 region, 1 window and 2 monitor. They only matter when mode is
    /// 4.
    /// </summary>
    private readonly ComboBox rollSource;
    private readonly ComboBox scrollMethod;
    private readonly ComboBox paper;
    private readonly ComboBox size;
    private readonly ComboBox format;
    /// <summary>
    /// Holds the save folder, the PNG/PDF choice and the auto-save flag. Changes last beyond this
    /// session only after Save succeeds in RememberSavePreferences.
    /// </summary>
    private readonly DesktopSettings preferences;
    private readonly CheckBox autoSave;
    private readonly CheckBox controlSource;
    private readonly Label folderName;
    private readonly ToolTip toolTip;
    private readonly NumberBox delay;
    private readonly NumberBox top;
    private readonly NumberBox bottom;
    private readonly NumberBox ticks;
    private readonly NumberBox interval;
    private readonly CheckBox gpu;
    private readonly CheckBox landscape;
    private readonly FlowLayoutPanel sourcePanel;
    private readonly FlowLayoutPanel rollPanel;
    private readonly Label status;
    private readonly Label info;
    private readonly Label backend;
    private readonly PreviewPane preview;
    private readonly Button start;
    private readonly Button crop;
    private readonly Button reset;
    private readonly Button save;
    private readonly Button chooseFolder;
    private readonly Button openFolder;
    private readonly Button liveButton;
    private readonly Timer liveTimer;
    private readonly PreviewInput previewInput;
    /// <summary>
    /// Cleared by ResetPreviewSource whenever the mode, capture area or source changes.
    /// </summary>
    private Rectangle selectedRegion;
    /// <summary>
    /// liveBounds is the desktop rectangle the current live frame came from. Pointer input is
    /// offset by its top-left, and it is compared with the window's current bounds to detect a
    /// moved target.
    /// </summary>
    private Rectangle liveBounds;
    private Rectangle liveArea;
    /// <summary>
    /// Non-null only while a specific window is being previewed; otherwise the preview covers a
    /// plain screen area.
    /// </summary>
    private WindowTarget liveWindow;
    private bool liveActive;
    private bool grabbingFrame;
    /// <summary>
    /// True while the form has been asked to keep itself out of captures. StopLivePreview reverses
    /// that request before clearing the flag.
    /// </summary>
    private bool excludeStudio;
    /// <summary>
    /// Incremented on every StopLivePreview that does work and on Dispose.
    /// </summary>
    private int liveRevision;
    private readonly Timer rollTimer;
    private readonly NotifyIcon tray;
    private readonly ToolStripMenuItem trayAdd;
    private readonly ToolStripMenuItem trayStop;
    private readonly ToolStripMenuItem trayResume;
    /// <summary>
    /// The form owns both images and disposes each one when it is replaced, reset or the form is
    /// disposed. cropped is null when no crop has been applied.
    /// </summary>
    private CaptureImage original;
    private CaptureImage cropped;
    /// <summary>
    /// Non-null only while a scrolling capture is in progress. The hotkeys, the tray items and the
    /// roll timer all do nothing without it.
    /// </summary>
    private RollingSession rolling;
    private StepsRecorderForm steps;
    private Rectangle rollBounds;
    /// <summary>
    /// Records that a wheel scroll was sent since the last frame, so the next RollTick captures
    /// before it scrolls again.
    /// </summary>
    private bool wheelSent;
    private bool rollAutomatic;
    private bool busy;
    /// <summary>
    /// Counts consecutive automatic frames that were not Added. Reaching 3 ends the capture.
    /// </summary>
    private int unchangedFrames;
    /// <summary>
    /// These flags record which hotkey registrations succeeded, so only those are unregistered.
    /// </summary>
    private bool addHotkey;
    private bool finishHotkey;

    [DllImport("user32.dll", EntryPoint = "RegisterHotKey", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);

    [DllImport("user32.dll", EntryPoint = "UnregisterHotKey")]
    private static extern bool UnregisterHotKey(IntPtr window, int id);

    /// <summary>
    /// Every control is created first because the readonly fields must be assigned in the
    /// constructor. The layout is a 2×2 root table with the banner across the top, the sidebar on
    /// the left and the result area on the right. Events are wired after the layout is built, and
    /// the closing calls bring the labels, option panels and enabled states in line with the loaded
    /// preferences.
    /// </summary>
    internal CaptureStudio() {
        this.Text = "FrameRoll";
        mode = Picker("Monitor", "All monitors", "Window", "Region", "Scrolling capture");
        source = Picker();
        rollSource = Picker("Select a region", "Window", "Monitor");
        scrollMethod = Picker("Automatic wheel scroll", "Manual | add with shortcut");
        paper = Picker("Fit image", "A4", "Letter");
        size = Picker("Native pixels", "4K width (3840 px)");
        format = Picker("PNG", "PDF");
        preferences = new DesktopSettings();
        // Index 1 is PDF in the Picker order. The value is set before the SelectedIndexChanged
        // handler is attached further down, so loading it does not write the preferences back at
        // startup.
        format.SelectedIndex = preferences.SavePdf ? 1 : 0;
        autoSave = Check("Auto-save", true);
        // As with format, the CheckedChanged handler is attached later, so applying the stored
        // value does not trigger a save.
        autoSave.Checked = preferences.AutoSave;
        controlSource = Check("Control source", false);
        folderName = LabelOf(string.Empty, 9, false);
        toolTip = new ToolTip();
        delay = new NumberBox(0, 10, 0);
        top = new NumberBox(0, 2000, 0);
        bottom = new NumberBox(0, 2000, 0);
        // Wheel steps range from 1 to 12 with a default of 2. The wait between scroll and frame
        // ranges from 250 to 5000 ms with a default of 750.
        ticks = new NumberBox(1, 12, 2);
        interval = new NumberBox(250, 5000, 750);
        gpu = Check("Use GPU capture when available", true);
        landscape = Check("Landscape PDF", false);
        sourcePanel = Options();
        rollPanel = Options();
        status = LabelOf("Choose a capture mode to get started.", 9, false);
        info = LabelOf("No screenshot", 10, false);
        backend = LabelOf(string.Empty, 8.5F, false);
        preview = new PreviewPane();
        start = Action("Take screenshot", true);
        crop = Action("Crop", false);
        reset = Action("Reset crop", false);
        save = Action("Save now", true);
        chooseFolder = Action("Change folder", false);
        openFolder = Action("Open folder", false);
        liveButton = Action("Live preview", false);
        // Each tick of this 400 ms timer runs RefreshLiveFrame while a live preview is active.
        liveTimer = new Timer { Interval = 400 };
        previewInput = new PreviewInput();
        rollTimer = new Timer();
        tray = new NotifyIcon();
        trayAdd = new ToolStripMenuItem("Add scroll frame");
        trayStop = new ToolStripMenuItem("Finish scrolling capture");
        trayResume = new ToolStripMenuItem("Resume automatic scrolling");
        // If no icon can be extracted, the tray falls back to the system application icon when it
        // is set up below.
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1100, 735);
        MinimumSize = new Size(820, 570);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 10F);
        BackColor = Background;
        ForeColor = Ink;
        TableLayoutPanel root = new TableLayoutPanel {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2,
            BackColor = Background
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(root);

        Panel banner = new Panel {
            Dock = DockStyle.Fill,
            BackColor = Background,
            Margin = new Padding(0),
            Padding = new Padding(24, 13, 24, 0)
        };
        Label title = LabelOf("FrameRoll", 22, true);
        title.Location = new Point(23, 12);
        Label kicker = LabelOf("SCREENSHOT STUDIO", 8.5F, true);
        kicker.ForeColor = Accent;
        kicker.Location = new Point(27, 51);
        Button stepsButton = Action("Steps recorder", false);
        stepsButton.Width = 142;
        stepsButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        banner.Controls.Add(title);
        banner.Controls.Add(kicker);
        banner.Controls.Add(stepsButton);
        // The button is anchored right, but its position is also set on every resize so it sits 22
        // px from the banner's right edge.
        banner.Resize += delegate {
            stepsButton.Location = new Point(banner.ClientSize.Width - stepsButton.Width - 22, 19);
        };
        // An open recorder is brought back with ShowRecorder. Otherwise the live preview is
        // stopped (returning to the last result) and a new recorder is given a path callback. That
        // callback passes true in the slot that SaveResult fills with the PDF choice.
        stepsButton.Click += delegate {
            if (steps == null || steps.IsDisposed) {
                StopLivePreview(true);
                steps = new StepsRecorderForm(() => preferences.AllocatePath("FrameRoll-Steps", true));
                steps.Show(this);
            } else {
                steps.ShowRecorder();
            }
        };
        root.Controls.Add(banner, 0, 0);
        root.SetColumnSpan(banner, 2);

        Panel sidebar = new Panel {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = Surface,
            Margin = new Padding(16, 0, 9, 16)
        };
        // sourcePanel and rollPanel sit inside this flow, and BuildSettings refills them in place.
        // Their position between Mode and Delay therefore never changes.
        FlowLayoutPanel sidebarFlow = Options();
        sidebarFlow.Location = new Point(14, 13);
        sidebar.Controls.Add(sidebarFlow);
        sidebarFlow.Controls.Add(LabelOf("Capture", 15, true));
        sidebarFlow.Controls.Add(FieldRow("Mode", mode));
        sidebarFlow.Controls.Add(sourcePanel);
        sidebarFlow.Controls.Add(rollPanel);
        sidebarFlow.Controls.Add(FieldRow("Delay before capture (seconds)", delay));
        sidebarFlow.Controls.Add(gpu);
        backend.MaximumSize = new Size(238, 0);
        backend.ForeColor = Muted;
        sidebarFlow.Controls.Add(backend);
        start.Width = 230;
        start.Margin = new Padding(3, 9, 0, 9);
        sidebarFlow.Controls.Add(start);
        root.Controls.Add(sidebar, 0, 1);

        TableLayoutPanel resultArea = new TableLayoutPanel {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Margin = new Padding(7, 0, 16, 16)
        };
        // The rows are the preview header (46 px), the live bar (42 px), the preview (all
        // remaining height), the tool block (123 px) and the status line (36 px).
        resultArea.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        resultArea.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        resultArea.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        resultArea.RowStyles.Add(new RowStyle(SizeType.Absolute, 123));
        resultArea.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        FlowLayoutPanel metaBar = new FlowLayoutPanel {
            Dock = DockStyle.Fill,
            BackColor = Surface,
            WrapContents = false,
            Margin = new Padding(0),
            Padding = new Padding(12, 8, 2, 0)
        };
        Label previewTitle = LabelOf("Preview", 15, true);
        info.ForeColor = Muted;
        info.Margin = new Padding(13, 8, 0, 0);
        metaBar.Controls.Add(previewTitle);
        metaBar.Controls.Add(info);
        resultArea.Controls.Add(metaBar, 0, 0);
        FlowLayoutPanel liveBar = new FlowLayoutPanel {
            Dock = DockStyle.Fill,
            BackColor = Surface,
            WrapContents = false,
            Margin = new Padding(0),
            Padding = new Padding(12, 0, 2, 0)
        };
        liveButton.Width = 126;
        controlSource.Margin = new Padding(10, 9, 0, 3);
        liveBar.Controls.Add(liveButton);
        liveBar.Controls.Add(controlSource);
        toolTip.SetToolTip(
            controlSource,
            "Send clicks, mouse wheel and typing to your selected source. Escape exits control.");
        resultArea.Controls.Add(liveBar, 0, 1);
        preview.Margin = new Padding(0);
        preview.Dock = DockStyle.Fill;
        // The label switches to "Apply crop" once a selection exists, which matches the two-step
        // behaviour of ChangeCrop.
        preview.SelectionChanged += delegate { crop.Text = preview.HasSelection ? "Apply crop" : "Crop"; };
        // Pointer, key-down and key-press events from the preview are forwarded to the source.
        // Each handler does nothing unless a live preview is running with Control source checked.
        preview.SourcePointer += SendPreviewPointer;
        preview.KeyDown += ForwardPreviewKeyDown;
        preview.KeyPress += ForwardPreviewKeyPress;
        resultArea.Controls.Add(preview, 0, 2);
        FlowLayoutPanel bottomTools = new FlowLayoutPanel {
            Dock = DockStyle.Fill,
            BackColor = Surface,
            WrapContents = true,
            Margin = new Padding(0),
            Padding = new Padding(10, 2, 2, 0)
        };

        FlowLayoutPanel actions = new FlowLayoutPanel { Width = 460, Height = 40, WrapContents = false, Margin = new Padding(0) };
        crop.Width = 82; reset.Width = 87; save.Width = 82; format.Width = 65;
        format.AccessibleName = "Save format";
        format.Margin = new Padding(3, 7, 2, 0);
        autoSave.Margin = new Padding(4, 10, 3, 0);
        // AddRange order sets the left-to-right order inside the strip.
        actions.Controls.AddRange(new Control[] { format, autoSave, save, crop, reset });
        bottomTools.Controls.Add(actions);
        // The flow breaks put actions, paper settings and folder controls on separate lines of the
        // wrapping panel.
        bottomTools.SetFlowBreak(actions, true);

        FlowLayoutPanel paperLine = new FlowLayoutPanel { Width = 460, Height = 34, WrapContents = false, Margin = new Padding(0) };
        paper.Width = 89;
        size.Width = 140;
        Label paperLabel = LabelOf("PDF paper", 9, true);
        paperLabel.Margin = new Padding(5, 6, 6, 0);
        Label sizeLabel = LabelOf("Size", 9, true);
        sizeLabel.Margin = new Padding(14, 6, 4, 0);
        paperLine.Controls.AddRange(new Control[] {
            paperLabel, paper, landscape, sizeLabel, size
        });
        bottomTools.Controls.Add(paperLine);
        bottomTools.SetFlowBreak(paperLine, true);
        FlowLayoutPanel folderLine = new FlowLayoutPanel {
            Width = 460,
            Height = 39,
            WrapContents = false,
            Margin = new Padding(0)
        };
        chooseFolder.Width = 112;
        openFolder.Width = 92;
        folderName.Width = 230;
        folderName.Height = 25;
        folderName.AutoSize = false;
        folderName.AutoEllipsis = true;
        folderName.ForeColor = Muted;
        folderName.Margin = new Padding(6, 9, 0, 0);
        folderLine.Controls.AddRange(new Control[] {
            chooseFolder, openFolder, folderName
        });
        bottomTools.Controls.Add(folderLine);
        resultArea.Controls.Add(bottomTools, 0, 3);
        status.ForeColor = Muted;
        status.AutoSize = false;
        status.Dock = DockStyle.Fill;
        status.Margin = new Padding(3, 6, 0, 0);
        resultArea.Controls.Add(status, 0, 4);
        root.Controls.Add(resultArea, 1, 1);

        tray.Icon = Icon ?? SystemIcons.Application;
        tray.Text = "FrameRoll scrolling capture";
        tray.ContextMenuStrip = new ContextMenuStrip();
        tray.ContextMenuStrip.Items.AddRange(new ToolStripItem[] {
            trayAdd, trayResume, trayStop
        });
        // The tray menu and a double-click on the tray icon give the same add, resume and finish
        // controls as the hotkeys.
        trayAdd.Click += delegate { AddScrollFrame(true); };
        trayResume.Click += delegate { ResumeScroll(); };
        trayStop.Click += delegate { FinishScroll(); };
        tray.DoubleClick += delegate { FinishScroll(); };
        rollTimer.Tick += delegate { RollTick(); };
        start.Click += async delegate { await BeginCapture(); };
        // The button toggles the preview. Stopping passes true so a previous result is shown
        // again.
        liveButton.Click += async delegate {
            if (liveActive) {
                StopLivePreview(true);
                Status("Live preview stopped.");
            } else {
                await StartLivePreview();
            }
        };
        liveTimer.Tick += async delegate { await RefreshLiveFrame(); };
        // previewInput is reset on every toggle. The preview is told to pass input through only
        // while a live preview is running, and the status text changes only in that case.
        controlSource.CheckedChanged += delegate {
            previewInput.Reset();
            preview.SetLiveControl(liveActive && controlSource.Checked);
            if (liveActive) {
                Status(controlSource.Checked
                    ? "Click or scroll the preview. Click a target before using the keyboard. Escape exits control."
                    : "Live preview ready. Enable Control source to navigate inside it.");
            }
        };
        // Changing the mode or capture area invalidates any live frame, so the preview is reset
        // before the panels and source list are rebuilt.
        mode.SelectedIndexChanged += delegate {
            ResetPreviewSource();
            BuildSettings();
        };
        rollSource.SelectedIndexChanged += delegate {
            ResetPreviewSource();
            BuildSettings();
        };
        // SelectionChangeCommitted fires only on a user's choice and not on the programmatic
        // selection made in RefreshTargets. A list refresh therefore does not stop the preview.
        source.SelectionChangeCommitted += delegate { ResetPreviewSource(); };
        scrollMethod.SelectedIndexChanged += delegate { UpdateScrollControls(); };
        // The list is reloaded each time the drop-down opens, so newly opened windows or attached
        // monitors appear.
        source.DropDown += delegate { RefreshTargets(); };
        gpu.CheckedChanged += delegate { GpuCapture.PreferGpu = gpu.Checked; };
        crop.Click += async delegate { await ChangeCrop(); };
        // Dropping the crop leaves original as Current again.
        reset.Click += delegate {
            if (cropped != null) cropped.Dispose();
            cropped = null;
            ShowResult();
            Status("Original dimensions restored.");
        };
        save.Click += async delegate { await SaveResult(); };
        chooseFolder.Click += delegate { ChangeSaveFolder(); };
        openFolder.Click += delegate { OpenSaveFolder(); };
        // Index 1 means PDF. UpdateButtons runs again because the paper and landscape controls are
        // enabled only for PDF.
        format.SelectedIndexChanged += delegate {
            preferences.SavePdf = format.SelectedIndex == 1;
            RememberSavePreferences();
            UpdateButtons();
        };
        autoSave.CheckedChanged += delegate {
            // A closed Studio should not revert to a manual-save workflow next launch.
            preferences.AutoSave = autoSave.Checked;
            RememberSavePreferences();
        };
        paper.SelectedIndexChanged += delegate { UpdateButtons(); };
        // Landscape starts disabled; UpdateButtons later enables it only for PDF with a fixed
        // paper size.
        landscape.Enabled = false;
        size.SelectedIndexChanged += delegate { UpdateDimensions(); };
        UpdateFolderLabel();
        BuildSettings(); UpdateButtons();
    }

    /// <summary>
    /// A folder that cannot be created does not stop the window from opening; only the status line
    /// reports it.
    /// </summary>
    protected override void OnShown(EventArgs args) {
        base.OnShown(args);
        try {
            Directory.CreateDirectory(preferences.Folder);
        } catch (Exception exception) {
            Status("Choose a save folder you can write to. " + exception.Message);
        }
    }

    /// <summary>
    /// Hotkeys are tied to the window handle, so they are registered here and registered again if
    /// the handle is recreated. A failed registration leaves its flag false. Id 1 adds a frame and
    /// id 2 finishes, matching the shortcut text shown in BuildSettings.
    /// </summary>
    protected override void OnHandleCreated(EventArgs args) {
        base.OnHandleCreated(args);
        // Ctrl+Shift without auto-repeat.
        uint modifiers = 0x4006;
        addHotkey = RegisterHotKey(Handle, 1, modifiers, 0x77);
        finishHotkey = RegisterHotKey(Handle, 2, modifiers, 0x78);
    }

    /// <summary>
    /// Only successful registrations are undone, and the flags are cleared so a later handle starts
    /// fresh.
    /// </summary>
    protected override void OnHandleDestroyed(EventArgs args) {
        if (addHotkey) UnregisterHotKey(Handle, 1);
        if (finishHotkey) UnregisterHotKey(Handle, 2);
        addHotkey = finishHotkey = false;
        base.OnHandleDestroyed(args);
    }

    /// <summary>
    /// Hotkey messages act only while a scrolling session exists. Every message, handled or not,
    /// still goes to the base WndProc.
    /// </summary>
    protected override void WndProc(ref Message message) {
        if (message.Msg == 0x0312 && rolling != null) {
            if (message.WParam.ToInt32() == 1) AddScrollFrame(true);
            if (message.WParam.ToInt32() == 2) FinishScroll();
        }
        base.WndProc(ref message);
    }

    /// <summary>
    /// Both option panels are emptied and refilled according to mode. For example, mode 4 with area
    /// Window gives "Capture area" and "Window" rows plus the scroll settings, while modes 1 and 3
    /// show no source row. The shared source box is moved into whichever row needs it, because
    /// FieldRow detaches it from its old parent.
    /// </summary>
    private void BuildSettings() {
        sourcePanel.SuspendLayout(); rollPanel.SuspendLayout();
        sourcePanel.Controls.Clear(); rollPanel.Controls.Clear();
        if (mode.SelectedIndex == 0 || mode.SelectedIndex == 2) sourcePanel.Controls.Add(FieldRow(mode.SelectedIndex == 2 ? "Window" : "Display", source));
        if (mode.SelectedIndex == 4) {
            sourcePanel.Controls.Add(FieldRow("Capture area", rollSource));
            if (rollSource.SelectedIndex > 0) sourcePanel.Controls.Add(FieldRow(rollSource.SelectedIndex == 1 ? "Window" : "Display", source));
            rollPanel.Controls.Add(FieldRow("Scrolling method", scrollMethod));
            rollPanel.Controls.Add(FieldRow("Fixed header height (pixels)", top));
            rollPanel.Controls.Add(FieldRow("Fixed footer height (pixels)", bottom));
            rollPanel.Controls.Add(FieldRow("Wheel steps per frame", ticks));
            rollPanel.Controls.Add(FieldRow("Wait between scroll and frame (ms)", interval));
            Label shortcuts = LabelOf("Add frame  Ctrl+Shift+F8\nFinish  Ctrl+Shift+F9\nControls also available from the tray.", 8.5F, false);
            shortcuts.ForeColor = Muted;
            rollPanel.Controls.Add(shortcuts);
        }
        sourcePanel.ResumeLayout(); rollPanel.ResumeLayout();
        start.Text = mode.SelectedIndex == 4 ? "Start scrolling capture" : "Take screenshot";
        // The source list is reloaded after the panels so its contents match the new mode. The
        // wheel settings are enabled to match the scroll method.
        RefreshTargets(); UpdateScrollControls();
    }

    /// <summary>
    /// Wheel steps and the wait only apply to automatic scrolling (index 0), so they are disabled
    /// for the manual shortcut method.
    /// </summary>
    private void UpdateScrollControls() {
        ticks.Enabled = interval.Enabled = scrollMethod.SelectedIndex == 0;
    }

    /// <summary>
    /// The previous selection is kept across the reload by matching windows on Handle and monitors
    /// on Name. The primary monitor is preselected only when nothing was selected before, and
    /// otherwise the first item is used. Example: switching from Window to Monitor leaves previous
    /// as a WindowTarget, so no monitor matches and index 0 is chosen. In modes 1 and 3 the list
    /// ends up empty.
    /// </summary>
    private void RefreshTargets() {
        object previous = source.SelectedItem;
        source.BeginUpdate(); source.Items.Clear();
        bool windows = mode.SelectedIndex == 2 || (mode.SelectedIndex == 4 && rollSource.SelectedIndex == 1);
        bool monitors = mode.SelectedIndex == 0 || (mode.SelectedIndex == 4 && rollSource.SelectedIndex == 2);
        if (windows) foreach (WindowTarget item in CaptureEngine.GetWindows(Handle)) {
                // Never offer the recorder's own window as a capture source.
                if (steps != null && !steps.IsDisposed && steps.IsHandleCreated && item.Handle == steps.Handle) continue;
                source.Items.Add(item);
                if (previous is WindowTarget && ((WindowTarget)previous).Handle == item.Handle) source.SelectedItem = item;
            }
        if (monitors) foreach (MonitorTarget item in CaptureEngine.GetMonitors()) {
                source.Items.Add(item);
                if (previous is MonitorTarget && ((MonitorTarget)previous).Name == item.Name) source.SelectedItem = item;
                else if (previous == null && item.IsPrimary) source.SelectedItem = item;
            }
        if (source.SelectedIndex < 0 && source.Items.Count > 0) source.SelectedIndex = 0;
        source.EndUpdate();
    }

    private void MovePreviewOffSource(Rectangle area) {
        // RestoreBounds supplies the normal-state size when the form is maximized or minimized, so
        // the room check compares the size the window will have.
        Rectangle bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        // Center on the first screen that does not overlap the source and has room.
        foreach (Screen screen in Screen.AllScreens) {
            Rectangle work = screen.WorkingArea;
            // A screen is skipped if its working area touches the source area or is smaller than
            // the window. If no screen qualifies, the form stays where it is.
            if (work.IntersectsWith(area) || work.Width < bounds.Width || work.Height < bounds.Height) continue;
            WindowState = FormWindowState.Normal;
            // Centering uses the size after the switch to Normal. Example: a 1920×1040 working
            // area at (1920,0) and a 1100×735 window give the location (2330,152).
            Location = new Point(work.Left + (work.Width - Width) / 2, work.Top + (work.Height - Height) / 2);
            return;
        }
    }

    /// <summary>
    /// A window is captured through CapturePreviewWindow, which also reports the bounds actually
    /// captured; otherwise the area is captured and captured stays equal to area. The caller owns
    /// the returned Image, while the full-size capture is disposed by the using block.
    /// </summary>
    private static LiveFrame ReadLiveFrame(WindowTarget window, Rectangle area, Rectangle studio) {
        Rectangle captured = area;
        using (Bitmap source = window != null
            ? CaptureEngine.CapturePreviewWindow(window, studio, out captured)
            : CaptureEngine.Capture(area)) {
            // The frame is scaled to fit within 1440×1000 and is never enlarged. Example:
            // 2880×1800 gives min(1, 0.5, 0.556) = 0.5, so the result is 1440×900. Each side is
            // kept at 1 px or more.
            double scale = Math.Min(1D, Math.Min(1440D / source.Width, 1000D / source.Height));
            Bitmap downsized = new Bitmap(
                Math.Max(1, (int)Math.Round(source.Width * scale)),
                Math.Max(1, (int)Math.Round(source.Height * scale)),
                PixelFormat.Format32bppRgb);
            try {
                using (Graphics g = Graphics.FromImage(downsized)) {
                    g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    g.DrawImage(source, new Rectangle(Point.Empty, downsized.Size));
                }
                return new LiveFrame { Bounds = captured, Image = downsized };
            } catch {
                downsized.Dispose();
                throw;
            }
        }
    }

    private void ResetPreviewSource() {
        selectedRegion = Rectangle.Empty;
        // A live frame belongs to the previous source/mode. Restore a prior result instead.
        StopLivePreview(true);
    }

    private void StopLivePreview(bool returnToResult) {
        // Returns early when there is neither a preview nor a capture exclusion to undo.
        if (!liveActive && !excludeStudio) return;
        liveActive = false; liveRevision++; liveTimer.Stop();
        if (excludeStudio) PreviewInput.TryExcludeFromCapture(Handle, false);
        excludeStudio = false;
        liveWindow = null; liveBounds = liveArea = Rectangle.Empty; previewInput.Reset();
        // liveActive is already false here, so the CheckedChanged handler this triggers turns off
        // pass-through without writing a live-preview status.
        controlSource.Checked = false;
        preview.ClearLiveFrame();
        // A result that existed before the preview is shown again; otherwise the info line reports
        // that there is no preview.
        if (returnToResult && Current != null) ShowResult();
        else info.Text = "No live preview";
        UpdateButtons();
    }

    private void SendPreviewPointer(Point point, MouseButtons button, int count, int wheelDelta) {
        if (!liveActive || !controlSource.Checked || liveBounds.IsEmpty) return;
        // Input is refused if the window's bounds no longer equal those of the shown frame,
        // because the offset would then land in the wrong place.
        if (liveWindow != null && CaptureEngine.GetWindowBounds(liveWindow.Handle) != liveBounds) {
            Status("The target window moved. Wait for the preview to refresh.");
            return;
        }
        // The preview point is offset by the frame's desktop origin. Example: liveBounds at
        // (100,200) and point (30,40) give the desktop point (130,240).
        Point desktop = new Point(liveBounds.Left + point.X, liveBounds.Top + point.Y);
        IntPtr window = liveWindow != null ? liveWindow.Handle : IntPtr.Zero;
        // A nonzero wheel delta is sent as a wheel event; anything else is sent as a click with
        // the given button and count.
        bool sent = wheelDelta != 0
            ? previewInput.TryWheel(desktop, liveBounds, window, wheelDelta)
            : previewInput.TryClick(desktop, liveBounds, window, button, count);
        if (!sent) Status("Windows could not send that input. Try a visible area of the source.");
    }

    private void ForwardPreviewKeyDown(object sender, KeyEventArgs args) {
        if (!liveActive || !controlSource.Checked) return;
        // Escape always ends control mode and is not forwarded to the source.
        if (args.KeyCode == Keys.Escape) {
            controlSource.Checked = false;
            args.SuppressKeyPress = true;
            return;
        }
        // Editing and navigation keys are sent here as full key data and suppressed, because they
        // produce no usable KeyPress character. All other text arrives through
        // ForwardPreviewKeyPress.
        if (args.KeyCode == Keys.Back || args.KeyCode == Keys.Delete || args.KeyCode == Keys.Tab || args.KeyCode == Keys.Enter
            || args.KeyCode == Keys.Up || args.KeyCode == Keys.Down || args.KeyCode == Keys.Left || args.KeyCode == Keys.Right
            || args.KeyCode == Keys.PageUp || args.KeyCode == Keys.PageDown || args.KeyCode == Keys.Home || args.KeyCode == Keys.End) {
            previewInput.TryKey(args.KeyData, null);
            args.SuppressKeyPress = true;
        }
    }

    private void ForwardPreviewKeyPress(object sender, KeyPressEventArgs args) {
        // Control characters are skipped because Back, Tab and Enter were already sent from
        // KeyDown.
        if (!liveActive || !controlSource.Checked || char.IsControl(args.KeyChar)) return;
        previewInput.TryKey(Keys.None, args.KeyChar);
        args.Handled = true;
    }

    /// <summary>
    /// Each tick alternates the work. If a wheel scroll is pending, a frame is captured first, and
    /// the tick stops there if that capture ends or pauses the session. Otherwise the area is
    /// scrolled. After a start or resume, wheelSent is false, so the first tick only scrolls and
    /// the next captures and scrolls again.
    /// </summary>
    private void RollTick() {
        if (rolling == null) return;
        try {
            if (wheelSent && !AddScrollFrame(false)) return;
            CaptureEngine.ScrollDown(rollBounds, (int)ticks.Value);
            wheelSent = true;
        } catch (Exception exception) {
            PauseScroll(exception.Message);
        }
    }

    /// <summary>
    /// Returns true only while the session should go on. explicitFrame is true for hotkey and tray
    /// frames, and those never count toward the automatic finish.
    /// </summary>
    private bool AddScrollFrame(bool explicitFrame) {
        if (rolling == null) return false;
        try {
            RollingFrameStatus result = rolling.CaptureNext();
            tray.Text = "FrameRoll - " + rolling.CapturedFrames + " frames";
            // Frames that share no overlap pause the timer instead of ending the session, so the
            // user can scroll back and add a frame by hand.
            if (result == RollingFrameStatus.Unmatched) {
                PauseScroll("The frames did not overlap. Scroll up slightly, then press Ctrl+Shift+F8 to add a frame.");
                return false;
            }
            if (result == RollingFrameStatus.Added) unchangedFrames = 0;
            else if (!explicitFrame && ++unchangedFrames >= 3) {
                FinishScroll();
                return false;
            }
            // Reports false if the session was cleared during the capture.
            return rolling != null;
        } catch (Exception exception) {
            // Pause so the frames gathered so far are kept.
            PauseScroll(exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Only the timer stops; the session and its frames are kept. Resume is offered only for
    /// automatic sessions, and the warning balloon is requested for 5 seconds.
    /// </summary>
    private void PauseScroll(string message) {
        rollTimer.Stop(); trayResume.Enabled = rollAutomatic;
        tray.ShowBalloonTip(5000, "Scrolling capture", message, ToolTipIcon.Warning);
    }

    private void ResumeScroll() {
        if (rolling == null || !rollAutomatic) return;
        // The counters are cleared so earlier unchanged frames do not cut the resumed run short.
        // wheelSent is false so the next tick scrolls before it captures.
        unchangedFrames = 0; wheelSent = false; trayResume.Enabled = false;
        rollTimer.Start();
    }

    /// <summary>
    /// The frame count is read before Finish. The finally block disposes the session, clears
    /// rolling and shows the studio whether or not stitching succeeded. Auto-save runs only after a
    /// successful finish.
    /// </summary>
    private async void FinishScroll() {
        if (rolling == null) return;
        rollTimer.Stop(); tray.Visible = false; bool completed = false;
        try {
            int frames = rolling.CapturedFrames;
            SetResult(rolling.Finish()); completed = true;
            Status(frames + (frames == 1 ? " frame captured." : " frames stitched."));
        } catch (Exception exception) { Status(exception.Message); }
        finally {
            rolling.Dispose(); rolling = null; RestoreStudio(); UpdateButtons();
        }
        if (completed && preferences.AutoSave) await SaveResult();
    }

    private void RestoreStudio() { Show(); Activate(); }

    /// <summary>
    /// The form takes ownership of image and disposes any older crop and original first, so image
    /// must be a different object from either of them.
    /// </summary>
    private void SetResult(CaptureImage image) {
        if (cropped != null) cropped.Dispose();
        if (original != null) original.Dispose();
        cropped = null; original = image; ShowResult();
    }

    /// <summary>
    /// The crop takes precedence over the original whenever one exists.
    /// </summary>
    private CaptureImage Current { get { return cropped ?? original; } }

    private void ShowResult() {
        if (Current == null) return;
        CaptureImage image = Current;
        // The preview receives the full size and a callback that renders any requested area from
        // this image.
        preview.SetImage(image.Width, image.Height, area => image.Preview(area, 1800, 2100));
        UpdateDimensions(); backend.Text = GpuCapture.Backend; UpdateButtons();
    }

    private void UpdateDimensions() {
        // While a live preview runs, the info line belongs to the live frame and is left alone.
        if (Current == null || liveActive) return;
        info.Text = Current.Width.ToString("N0") + " × " + Current.Height.ToString("N0") + " px";
        // Example: a 2560×1440 image with the 4K option shows "2,560 × 1,440 px  |  Export scales
        // to 3,840 px wide". N0 uses the current culture's group separator.
        if (size.SelectedIndex == 1 && Current.Width != 3840)
            info.Text += "  |  Export scales to 3,840 px wide";
    }

    private void ChangeSaveFolder() {
        if (busy) return;
        FolderBrowserDialog dialog = new FolderBrowserDialog {
            Description = "Choose the folder for FrameRoll screenshots",
            ShowNewFolderButton = true,
            SelectedPath = preferences.Folder
        };
        using (dialog) {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            try {
                // The folder is adopted only after CreateDirectory succeeds. It stays in use for
                // this session even if persisting it fails, in which case RememberSavePreferences
                // reports the problem.
                Directory.CreateDirectory(dialog.SelectedPath);
                preferences.Folder = dialog.SelectedPath;
                UpdateFolderLabel();
                if (RememberSavePreferences()) Status("Screenshot folder updated.");
            } catch (Exception exception) {
                Status("Could not use that folder. " + exception.Message);
            }
        }
    }

    private void OpenSaveFolder() {
        try {
            // The folder is created first so opening it does not fail when it is missing. Shell
            // execution opens a directory path in the system file browser.
            Directory.CreateDirectory(preferences.Folder);
            Process.Start(new ProcessStartInfo { FileName = preferences.Folder, UseShellExecute = true });
        } catch (Exception exception) {
            Status("Could not open the save folder. " + exception.Message);
        }
    }

    private void UpdateFolderLabel() {
        folderName.Text = preferences.Folder;
        toolTip.SetToolTip(folderName, preferences.Folder);
    }

    private bool RememberSavePreferences() {
        try {
            preferences.Save();
            return true;
        } catch (Exception exception) {
            // Auto-save can still use the chosen folder. The user gets a clear notice if
            // Windows will not persist the setting for the next app launch.
            Status("Save settings will apply during this session. " + exception.Message);
            return false;
        }
    }

    private async Task ChangeCrop() {
        if (Current == null || busy || liveActive) return;
        // Without a selection the button toggles selection mode; with a selection it applies the
        // crop.
        if (!preview.HasSelection) {
            preview.SetSelecting(!preview.Selecting);
            Status(preview.Selecting
                ? "Drag over the area to keep. Scroll the preview to reach extra rows."
                : "Crop selection canceled.");
            return;
        }
        // The selection and image are captured before the await, so later UI changes cannot alter
        // what gets cropped. Each crop starts from Current, so repeated crops narrow the result,
        // while original stays available for Reset crop.
        Rectangle selection = preview.Selection; CaptureImage current = Current;
        await RunWork(async () => {
            CaptureImage next = await Task.Run(() => current.Crop(selection));
            // The previous crop is disposed only after the new one exists. It may be the image
            // that was just cropped from.
            if (cropped != null) cropped.Dispose(); cropped = next;
            ShowResult(); Status("Crop applied.");
        });
    }

    private async Task SaveResult() {
        CaptureImage image = Current; if (busy || image == null || liveActive) return;
        // All UI values are read here on the UI thread, before the work moves to a pool thread.
        // layout is the paper text: "Fit image", "A4" or "Letter".
        bool document = preferences.SavePdf; string layout = paper.Text; bool wide = landscape.Checked;
        // Example: a 1920 px wide image with the 4K option is resized to 3840 wide before export,
        // while a 3840 px image is written as is.
        bool resize = size.SelectedIndex == 1 && image.Width != 3840;
        await RunWork(async () => {
            string filename = await Task.Run(() => {
                // The destination is allocated on the worker thread, and the PDF flag chooses the
                // kind of file.
                string destination = preferences.AllocatePath("FrameRoll", document);
                CaptureImage output = resize ? image.ResizeWidth(3840) : null;
                try {
                    CaptureImage selected = output ?? image;
                    if (document) Export.WritePdf(selected, destination, layout, wide, null);
                    else Export.WritePng(selected, destination);
                } finally { if (output != null) output.Dispose(); }
                return Path.GetFileName(destination);
            });
            Status("Saved " + filename + "  •  Use Open folder to find it.");
        });
    }

    /// <summary>
    /// All enable rules live here. Capture and source pickers lock while busy, crop and save need a
    /// result and no live preview, and Control source needs an active preview that the pane reports
    /// as live.
    /// </summary>
    private void UpdateButtons() {
        start.Enabled = rollSource.Enabled = source.Enabled = mode.Enabled = !busy;
        liveButton.Text = liveActive ? "Stop preview" : "Live preview";
        liveButton.Enabled = !busy;
        controlSource.Enabled = liveActive && preview.Live && !busy;
        crop.Enabled = save.Enabled = Current != null && !busy && !liveActive;
        reset.Enabled = cropped != null && !busy && !liveActive;
        chooseFolder.Enabled = size.Enabled = format.Enabled = autoSave.Enabled = !busy;
        // Paper applies only to PDF. Landscape applies only with a fixed paper size (index above
        // 0), so it stays disabled for "Fit image".
        paper.Enabled = preferences.SavePdf && !busy;
        landscape.Enabled = paper.Enabled && paper.SelectedIndex > 0;
    }

    private void Status(string message) { status.Text = message; }

    protected override void OnFormClosing(FormClosingEventArgs args) {
        // Do not discard a capture or save that is still running on another thread.
        if (busy) { args.Cancel = true; return; }
        base.OnFormClosing(args);
    }

    /// <summary>
    /// The live state is cleared and the revision bumped before the timers and tray are disposed.
    /// Any running session and both images are disposed too.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposing) {
            liveActive = false; liveRevision++;
            liveTimer.Dispose();
            toolTip.Dispose();
            rollTimer.Dispose(); tray.Dispose();
            if (rolling != null) rolling.Dispose();
            if (cropped != null) cropped.Dispose();
            if (original != null) original.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Boxes are drop-down lists, so users can only pick listed items. When items are given, index
    /// 0 is selected. The source box starts empty with index -1 until RefreshTargets fills it.
    /// </summary>
    private static ComboBox Picker(params string[] items) {
        ComboBox combo = new ComboBox {
            BackColor = Field, ForeColor = Ink, FlatStyle = FlatStyle.Flat,
            DropDownStyle = ComboBoxStyle.DropDownList, Width = 230,
            Margin = new Padding(3, 2, 0, 4)
        };
        combo.Items.AddRange(items);
        if (items.Length > 0) {
            combo.SelectedIndex = 0;
        }
        return combo;
    }

    private sealed class NumberBox : NumericUpDown {
        /// <summary>
        /// Minimum and Maximum are set before Value so the initial value is inside the new range.
        /// For example, 750 is accepted only after Maximum has become 5000.
        /// </summary>
        public NumberBox(int min, int max, int initial) {
            BackColor = Field; ForeColor = Ink; BorderStyle = BorderStyle.FixedSingle; Width = 230;
            Minimum = min; Maximum = max; Value = initial;
        }
    }

    private static CheckBox Check(string text, bool checkedValue) {
        return new CheckBox {
            Text = text, Checked = checkedValue, ForeColor = Ink, AutoSize = true,
            Margin = new Padding(4, 7, 0, 4)
        };
    }

    private static Label LabelOf(string text, float size, bool bold) {
        return new Label {
            Text = text, AutoSize = true, ForeColor = Ink,
            Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular)
        };
    }
    private static FlowLayoutPanel Options() {
        return new FlowLayoutPanel {
            Width = 250, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0),
            Padding = new Padding(0)
        };
    }
    /// <summary>
    /// The control is detached from any earlier row so one instance can be moved between rows each
    /// time BuildSettings runs. The new row stacks the label above the control.
    /// </summary>
    private static Control FieldRow(string label, Control control) {
        if (control.Parent != null) control.Parent.Controls.Remove(control);
        FlowLayoutPanel row = Options();
        row.Margin = new Padding(0, 2, 0, 4);
        row.Controls.Add(LabelOf(label, 9, false));
        row.Controls.Add(control);
        return row;
    }
    /// <summary>
    /// Primary buttons get the accent fill with dark text; the others use the field colour with
    /// light text.
    /// </summary>
    internal static Button Action(string text, bool primary) {
        Button button = new Button {
            Text = text, FlatStyle = FlatStyle.Flat, ForeColor = primary ? Background : Ink,
            BackColor = primary ? Accent : Field, Font = new Font("Segoe UI Semibold", 9.5F),
            Height = 34, UseVisualStyleBackColor = false, Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderSize = 0;
        return button;
    }

    /// <summary>
    /// Pairs a downsized preview image with the desktop bounds it was taken from, and the receiver
    /// owns Image.
    /// </summary>
    private sealed class LiveFrame {
        internal Rectangle Bounds;
        internal Bitmap Image;
    }
}
}
