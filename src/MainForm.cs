/*
 * Implements the main window of the scanning station. It builds every control in code, then runs a
 * small state machine (Idle, SessionActive, Scanning) that gates buttons and handlers. Start
 * connects the chosen scanner and resets the PDF service. Each acquired page then goes through
 * ProcessAndSaveImageAsync: enhancement, a one-time ID lookup (local OCR, web fallback, then
 * manual dialog), a credit check, a PDF save and a temp copy, and finally a thumbnail. Once the
 * window is shown, the licence login runs and leftover temp PNGs are replayed through the same
 * pipeline. Drag reordering keeps the thumbnail grid, _sessionFiles, _sessionBitmaps and the PDF
 * service's page order at the same indexes.
 */
using DocumentScanner.Forms;
using DocumentScanner.Services;
using System;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace DocumentScanner;

public class MainForm : Form
{
    // ── Services ───────────────────────────────────────────────────
    private readonly ScannerService _scannerService = new();
    /// <summary>
    /// Only constructed here; InitializeServices calls Initialize later and stores the outcome in
    /// _ocrReady, and a thrown exception counts the same as false.
    /// </summary>
    private readonly OcrService _ocrService = new("");
    private readonly PdfService _pdfService = new();
    private readonly AuthService _authService = new();
    /// <summary>
    /// Supplies the blank-page test used when Skip Blank is checked and the contrast enhancement
    /// used when Auto-Enhance is checked.
    /// </summary>
    private ProcessingService _processingService = new();

    /// <summary>
    /// Default output folder. OnStartSession creates it on each start, and OnChangeOutputDir can
    /// replace it, but only while idle, because the Folder button is disabled in other states.
    /// </summary>
    private string _outputDir = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "ScannedDocuments");

    // ── State ──────────────────────────────────────────────────────
    private AppState _state = AppState.Idle;
    /// <summary>
    /// Paths returned by SavePage, one per saved page. Its index matches _sessionBitmaps and the
    /// thumbnail grid's child order, and the drag-drop handler moves entries in all three the same
    /// way.
    /// </summary>
    private List<string> _sessionFiles = new();
    /// <summary>
    /// Runs in step with the _cmbScanner items: slot 0 holds an empty string for the dialog entry,
    /// so SelectedIndex indexes this list directly to get a device ID.
    /// </summary>
    private List<string> _scannerIds = new();
    private bool _ocrReady;
    /// <summary>
    /// Full-size clones owned by the form; each thumbnail keeps a reference to its entry and clones
    /// it again for the preview. Cleared at session start and finish.
    /// </summary>
    private List<Bitmap> _sessionBitmaps = new();

    // ── Controls ───────────────────────────────────────────────────
    private Panel _toolbarPanel;
    /// <summary>
    /// Buttons and separators are added here by the factory methods, so it must exist before the
    /// first MakeToolbarButton call.
    /// </summary>
    private FlowLayoutPanel _toolbarFlow;
    private Panel _settingsBar;
    /// <summary>
    /// Wrapping flow of the settings controls; AdjustLayoutForWidth measures its children to size
    /// the settings bar's height.
    /// </summary>
    private FlowLayoutPanel _settingsFlow;
    private Panel _infoBar;
    private Panel _mainPanel;
    private SplitContainer _splitContainer;
    private ComboBox _cmbScanner;
    private ComboBox _cmbDpi;
    private ComboBox _cmbSaveMode;
    private CheckBox _chkUseAdf;
    private CheckBox _chkAutoEnhance;
    private CheckBox _chkSearchable;
    private CheckBox _chkSkipBlank;
    private NumericUpDown _numAutoScanCount;
    private Button _btnStart;
    private Button _btnScan;
    private Button _btnFinish;
    private Button _btnAutoScan;
    private Button _btnChangeFolder;
    /// <summary>
    /// Child order here is the page order that drag-drop reordering reads and mirrors into the
    /// lists and the PDF service.
    /// </summary>
    private FlowLayoutPanel _thumbnailGrid;
    private Label _lblAadhaar;
    private Label _lblPages;
    private PictureBox _previewBox;
    private Label _lblCredits;
    private Label _lblClientName;
    private Label _lblCreditsUsed;
    private Label _lblLastScan;
    private StatusStrip _statusBar;
    private ToolStripStatusLabel _tsStatus;
    private ToolStripProgressBar _tsProgress;
    private ToolTip _toolTip;
    /// <summary>
    /// Floating panel, not docked; SetScanning shows it and CenterProgressOverlay places it over
    /// the thumbnail side.
    /// </summary>
    private Panel _progressOverlay;
    private ProgressBar _overlayBar;
    private Label _lblProgressPerc;
    private Label _lblProgressTask;

    // ── Color Palette ──
    private static class Colors
    {
        public static readonly Color PrimaryBg = SystemColors.Control;           // #F0F0F0
        public static readonly Color ContentBg = Color.White;                    // #FFFFFF
        public static readonly Color TertiaryBg = Color.FromArgb(245, 245, 245); // #F5F5F5
        public static readonly Color CardBg = Color.White;                       // #FFFFFF
        public static readonly Color HeaderBg = Color.FromArgb(0, 114, 188);     // #0072BC = BLUE
        public static readonly Color AccentColor = Color.FromArgb(0, 114, 188);  // #0072BC = BLUE
        public static readonly Color HoverColor = Color.FromArgb(204, 232, 255); // #CCE8FF
        public static readonly Color SuccessColor = Color.FromArgb(46, 139, 87); // #2E8B57
        public static readonly Color WarningColor = Color.FromArgb(200, 120, 0); // #C87800
        public static readonly Color ErrorColor = Color.FromArgb(180, 30, 30);   // #B41E1E
        public static readonly Color TextPrimary = Color.FromArgb(30, 30, 30);   // #1E1E1E
        public static readonly Color TextSecondary = Color.FromArgb(100, 100, 100);// #646464
        public static readonly Color TextLight = Color.FromArgb(160, 160, 160);   // #A0A0A0
        public static readonly Color BorderColor = Color.FromArgb(190, 190, 190); // #BEBEBE
        public static readonly Color SecondaryBg = SystemColors.ControlLight;    // #E3E3E3
    }

    /// <summary>
    /// Uses HSL brightness from 0 to 1. For example, White is 1.0 and the settings grey 240,240,240
    /// is about 0.94, both light, while HeaderBg blue is about 0.37, so it is dark.
    /// </summary>
    private static bool IsLight(Color c) => c.GetBrightness() > 0.7f;

    public MainForm()
    {
        // Controls must exist before InitializeServices and RefreshScannerList, because SetStatus
        // writes into the status label and overlay label and the refresh fills _cmbScanner.
        InitializeComponent();
        InitializeServices();
        RefreshScannerList();

        // Login and recovery wait until the window is visible so their modal dialogs appear over
        // it. Both are async void, so TryRecoverSession starts as soon as TryLogin reaches its
        // first await, not after login finishes.
        Shown += (s, e) =>
        {
            // Measured again once shown: under Mono the measurement in InitializeComponent does
            // not grow the settings bar for its wrapped row.
            AdjustLayoutForWidth();
            TryLogin();
            TryRecoverSession();
        };
    }

    // ═══════════════════════════════════════════════════════════════
    //  UI CONSTRUCTION
    // ═══════════════════════════════════════════════════════════════

    private void InitializeComponent()
    {
        Text = "BRIVIRIO";
        Size = new Size(1200, 750);
        MinimumSize = new Size(1024, 700);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Colors.PrimaryBg;
        Font = new Font("Segoe UI", 9F);
        DoubleBuffered = true;
        AutoScaleMode = AutoScaleMode.Dpi;
        WindowState = FormWindowState.Normal;
        KeyPreview = true;

        KeyDown += MainForm_KeyDown;
        Resize += MainForm_Resize;

        _toolTip = new ToolTip
        {
            AutoPopDelay = 5000,
            InitialDelay = 400,
            ReshowDelay = 200,
            ShowAlways = true
        };

        BuildStatusBar();
        BuildInfoBar();
        BuildSettingsBar();
        BuildToolbar();
        BuildMainContent();
        BuildProgressOverlay();

        // Set application icon
        if (System.IO.File.Exists("appicon.ico"))
        {
            try { Icon = new Icon("appicon.ico"); } catch { }
        }

        UpdateButtonStates();
        AdjustLayoutForWidth();
    }

    // ── Enhanced Toolbar with Icons ──────────────────────────────────
    private void BuildToolbar()
    {
        // The starting height is replaced by AdjustLayoutForWidth once the buttons are measured.
        _toolbarPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 100,
            BackColor = Color.White,
            Padding = new Padding(0)
        };
        // Paints a vertical white-to-near-white gradient across the whole panel before the child
        // flow panel draws.
        _toolbarPanel.Paint += (s, e) =>
        {
            var g = e.Graphics;
            using (var brush = new System.Drawing.Drawing2D.LinearGradientBrush(
                new Rectangle(0, 0, _toolbarPanel.Width, _toolbarPanel.Height),
                Color.White, Color.FromArgb(250, 250, 250), System.Drawing.Drawing2D.LinearGradientMode.Vertical))
            {
                g.FillRectangle(brush, _toolbarPanel.ClientRectangle);
                // One-pixel border on the bottom edge, separating the toolbar from the settings
                // bar below.
                using var borderPen = new Pen(Colors.BorderColor, 1);
                g.DrawLine(borderPen, 0, _toolbarPanel.Height - 1, _toolbarPanel.Width, _toolbarPanel.Height - 1);
            }
        };

        // Passed by ref through the factories. While _toolbarFlow exists the flow panel positions
        // everything, so x only matters for absolute placement if no flow panel were present.
        int x = 6;

        // Flow layout inside toolbar to allow wrapping and dynamic sizing
        _toolbarFlow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            AutoSize = false,
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            Padding = new Padding(6, 2, 6, 2)
        };
        // Created before any button so MakeToolbarButton and AddToolbarSeparator find it non-null
        // and add into the flow instead of the bare panel.
        _toolbarPanel.Controls.Add(_toolbarFlow);

        // Buttons with icons on top and labels beneath
        _btnStart = MakeToolbarButton(IconId.Play, "Start", Colors.SuccessColor, ref x);
        _btnStart.Click += OnStartSession;

        // Not listed in UpdateButtonStates, so it stays enabled in every state; a refresh always
        // puts the selection back on the dialog entry.
        var btnRefresh = MakeToolbarButton(IconId.Refresh, "Refresh Scanner", Color.FromArgb(0, 150, 100), ref x);
        btnRefresh.Click += (_, _) => RefreshScannerList();
        _toolTip.SetToolTip(btnRefresh, "Refresh scanner list");

        _btnScan = MakeToolbarButton(IconId.Document, "Scan", Colors.AccentColor, ref x);
        _btnScan.Click += OnScanPage;

        _btnAutoScan = MakeToolbarButton(IconId.Bolt, "Auto", Color.FromArgb(70, 130, 180), ref x);
        _btnAutoScan.Click += OnAutoScan;

        _btnFinish = MakeToolbarButton(IconId.Check, "Finish", Colors.WarningColor, ref x);
        _btnFinish.Click += OnFinishSession;

        // The shortcuts named here are handled in MainForm_KeyDown, which sees the keys because
        // KeyPreview is set on the form.
        _toolTip.SetToolTip(_btnStart, "Start a new scanning session (Ctrl+N)");
        _toolTip.SetToolTip(_btnScan, "Scan a page (Ctrl+S)");
        _toolTip.SetToolTip(_btnAutoScan, "Auto-scan multiple pages (Ctrl+Shift+A)");
        _toolTip.SetToolTip(_btnFinish, "Finish and finalize session (Ctrl+F)");

        AddToolbarSeparator(ref x);

        // Folder and file actions
        _btnChangeFolder = MakeToolbarButton(IconId.Folder, "Folder", Color.FromArgb(120, 80, 20), ref x);
        _btnChangeFolder.Click += OnChangeOutputDir;
        _toolTip.SetToolTip(_btnChangeFolder, "Change output folder");

        var btnOpenExisting = MakeToolbarButton(IconId.Search, "Open File", Color.FromArgb(80, 80, 80), ref x);
        // The chosen file is handed to OnOpenFile, which opens it with the shell's default
        // program; a cancelled dialog does nothing.
        btnOpenExisting.Click += (_, _) =>
        {
            using var ofd = new OpenFileDialog { Filter = "PDF Files|*.pdf|All Files|*.*" };
            if (ofd.ShowDialog() == DialogResult.OK)
                OnOpenFile(ofd.FileName);
        };

        AddToolbarSeparator(ref x);

        // Dashboard & Help
        var btnWeb = MakeToolbarButton(IconId.Globe, "scanportal.example", Color.FromArgb(0, 120, 200), ref x);
        btnWeb.Click += (_, _) => OpenWithDefaultProgram("https://scanportal.example");

        _btnStart.TabStop = true;
        _btnScan.TabStop = true;
        _btnAutoScan.TabStop = true;
        _btnFinish.TabStop = true;

        // Added after the settings and info bars. WinForms docks the last-added control first, so
        // this panel ends up topmost, with the settings bar and then the info bar below it.
        Controls.Add(_toolbarPanel);
    }

    // Buttons with painted icon + separate label (more compact)
    private Button MakeToolbarButton(IconId iconId, string label, Color iconColor, ref int x)
    {
        // Text stays empty because the label is drawn in the Paint handler below; the label string
        // is kept in AccessibleName so AdjustLayoutForWidth can measure it later.
        Button btn = new Button
        {
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.Transparent,
            ForeColor = Color.White,
            Size = new Size(80, 80),
            Location = new Point(x, 2),
            Cursor = Cursors.Hand,
            TextAlign = ContentAlignment.BottomCenter,
            Text = "",
            Font = new Font("Segoe UI", 9F)
        };

        // Zero border and a transparent hover colour stop the flat style from drawing its own
        // frame or highlight over the custom painting.
        btn.FlatAppearance.BorderSize = 0;
        btn.FlatAppearance.MouseOverBackColor = Color.Transparent;

        // Store the label for layout measuring
        btn.AccessibleName = label;

        // Paint icon above small text
        btn.Paint += (s, e) =>
        {
            // Fills the client area with the parent's colour first, so the icon and label are
            // drawn on a known background.
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var bgBrush = new SolidBrush(btn.Parent != null ? btn.Parent.BackColor : _toolbarPanel.BackColor))
                g.FillRectangle(bgBrush, btn.ClientRectangle);

            // Hover is recomputed from the live cursor position on every paint rather than kept as
            // state; the mouse event handlers below only trigger the repaint.
            bool hover = btn.ClientRectangle.Contains(btn.PointToClient(Cursor.Position)) && btn.Enabled;

            // The icon is 55 percent of the button height with a floor of 28. For example, height
            // 76 gives 41, height 68 gives 37, and height 40 gives 28.
            int iconSize = Math.Max(28, (int)(btn.Height * 0.55));
            var iconRect = new Rectangle((btn.Width - iconSize) / 2, 6, iconSize, iconSize);
            Color baseCol = btn.Enabled ? iconColor : Color.FromArgb(150, 150, 150);
            // The circle's alpha encodes state: 255 when enabled and hovered, 200 when enabled,
            // and 60 when disabled (drawn in grey).
            using (var circleBrush = new SolidBrush(Color.FromArgb(btn.Enabled ? (hover ? 255 : 200) : 60, baseCol.R, baseCol.G, baseCol.B)))
                g.FillEllipse(circleBrush, iconRect);

            using var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            DrawIcon(g, iconRect, Color.White, iconId);

            if (hover && btn.Enabled)
            {
                using var ringPen = new Pen(Color.FromArgb(100, 0, 0, 0), 1f);
                g.DrawEllipse(ringPen, iconRect);
            }

            // The label band is the bottom 24 pixels of the button, 20 pixels tall, below the icon
            // circle.
            var textRect = new Rectangle(0, btn.Height - 24, btn.Width, 20);
            // The flow panel's BackColor is Transparent, which is white with zero alpha, so
            // IsLight returns true and enabled labels draw in TextPrimary.
            bool parentLight = btn.Parent != null && IsLight(btn.Parent.BackColor);
            Color textCol = btn.Enabled ? (parentLight ? Colors.TextPrimary : Color.White) : Colors.TextLight;
            using (var textBrush = new SolidBrush(textCol))
                g.DrawString(label, btn.Font, textBrush, textRect, fmt);

            if (hover && btn.Enabled)
            {
                using var pen = new Pen(Color.FromArgb(30, Color.Black), 1f);
                g.DrawRectangle(pen, new Rectangle(2, 2, btn.Width - 4, btn.Height - 4));
            }
        };

        // Every state or mouse change forces a repaint, since the Paint handler derives hover and
        // enabled looks afresh each time.
        btn.EnabledChanged += (c, e) => btn.Invalidate();
        btn.MouseEnter += (c, e) => btn.Invalidate();
        btn.MouseLeave += (c, e) => btn.Invalidate();
        btn.MouseDown += (c, e) => { if (btn.Enabled) btn.Invalidate(); };
        btn.MouseUp += (c, e) => btn.Invalidate();

        if (_toolbarFlow != null)
            _toolbarFlow.Controls.Add(btn);
        else
            _toolbarPanel.Controls.Add(btn);
        // Advances by at least 64. An 80-wide button adds 72; only the absolute-placement fallback
        // uses this.
        x += Math.Max(64, btn.Width - 8);
        return btn;
    }

    /// <summary>
    /// Runs at the end of construction and on every resize; any exception is swallowed, so a layout
    /// failure leaves the previous sizes in place.
    /// </summary>
    private void AdjustLayoutForWidth()
    {
        try
        {
            int w = this.ClientSize.Width;

            // Toolbar: compact icons and adjust bar height
            if (_toolbarFlow != null)
            {
                // A client width below 1000 shrinks toolbar buttons to 68 pixels high, otherwise
                // 76.
                int iconSize = w < 1000 ? 68 : 76;

                foreach (Control c in _toolbarFlow.Controls)
                {
                    if (c is Button b)
                    {
                        // The font steps with the icon size, 9 pt at 76 and 8.5 pt at 68, and is
                        // applied to the button so the painted label matches the measurement.
                        var f = new Font("Segoe UI", iconSize > 68 ? 9F : 8.5F);
                        var sz = TextRenderer.MeasureText(b.AccessibleName ?? "", f);
                        int bw = sz.Width;
                        // Width is the larger of icon plus 10 and label plus 16. At 76, a label
                        // measuring 90 pixels gives 106, and a short label gives 86.
                        b.Size = new Size(Math.Max(iconSize + 10, bw + 16), iconSize);
                        // Each button was given its own font, so the one replaced is freed.
                        var oldFont = b.Font;
                        b.Font = f;
                        oldFont.Dispose();
                        b.Invalidate();
                    }
                }

                // The height comes from the flow's preferred height at the current width, so
                // wrapped rows fit, plus 12. It is never less than icon plus 12.
                _toolbarPanel.Height = Math.Max(iconSize + 12, _toolbarFlow.GetPreferredSize(new Size(w, 0)).Height + 12);
            }

            // Settings bar: scale the combos/checkboxes and allow wrapping on small widths
            if (_settingsFlow != null)
            {
                // Three width tiers, below 900, below 1100, and otherwise, set fixed widths for
                // the combos and the page counter before the bar is re-measured.
                if (w < 900)
                {
                    _cmbScanner.Width = 130;
                    _cmbDpi.Width = 75;
                    _cmbSaveMode.Width = 110;
                    _numAutoScanCount.Width = 45;
                }
                else if (w < 1100)
                {
                    _cmbScanner.Width = 160;
                    _cmbDpi.Width = 90;
                    _cmbSaveMode.Width = 130;
                    _numAutoScanCount.Width = 52;
                }
                else
                {
                    _cmbScanner.Width = 180;
                    _cmbDpi.Width = 100;
                    _cmbSaveMode.Width = 148;
                    _numAutoScanCount.Width = 58;
                }

                // Allow wrapping when narrow and recompute height
                _settingsBar.Height = 500; // temporarily large to lay out
                // With the bar enlarged, PerformLayout wraps the controls at the current width,
                // and the lowest visible bottom edge gives the height actually needed.
                _settingsFlow.PerformLayout();
                int maxBottom = 0;
                foreach (Control c in _settingsFlow.Controls)
                {
                    if (c.Visible && c.Bottom > maxBottom) maxBottom = c.Bottom;
                }
                // Keeps 8 pixels below the lowest control, with a floor of 56, the bar's built
                // height.
                _settingsBar.Height = Math.Max(56, maxBottom + 8);
            }
        }
        catch { }
    }

    private void DrawIcon(Graphics g, Rectangle rect, Color fg, IconId id)
    {
        // Line icons use this round-capped pen; filled icons use their own brushes. All
        // coordinates are relative to rect, so icons scale with the button's icon size.
        using var pen = new Pen(fg, 2.6f) { EndCap = System.Drawing.Drawing2D.LineCap.Round, StartCap = System.Drawing.Drawing2D.LineCap.Round };
        switch (id)
        {
            case IconId.Play:
                // A filled triangle inset 6 pixels, with its apex at the left middle and its base
                // along the right edge.
                int padL = rect.Left + 6;
                var points = new[]
                {
                    new Point(padL, rect.Top + rect.Height/2),
                    new Point(rect.Right - 6, rect.Top + 6),
                    new Point(rect.Right - 6, rect.Bottom - 6)
                };
                using (var path = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    path.AddPolygon(points);
                    using var brush = new SolidBrush(fg);
                    g.FillPath(brush, path);
                }
                break;
            case IconId.Document:
                // A solid square inset 8 pixels on each side; a 41-pixel icon rect gives a
                // 25-by-25 square.
                var frect = Rectangle.Inflate(rect, -8, -8);
                using (var brush = new SolidBrush(fg))
                    g.FillRectangle(brush, frect);
                break;
            case IconId.Bolt:
                // Four points that FillPath closes into a zigzag polygon.
                var b = new System.Drawing.Drawing2D.GraphicsPath();
                b.AddLines(new[] {
                    new Point(rect.Left + rect.Width/2 - 4, rect.Top + 6),
                    new Point(rect.Left + 8, rect.Top + rect.Height/2),
                    new Point(rect.Left + rect.Width/2, rect.Top + rect.Height/2),
                    new Point(rect.Left + rect.Width/2 - 4, rect.Bottom - 6)
                });
                using (var brush = new SolidBrush(fg))
                    g.FillPath(brush, b);
                break;
            case IconId.Check:
                // A two-segment polyline: left middle, down to the lower centre, then up to the
                // upper right.
                var c1 = new Point(rect.Left + 8, rect.Top + rect.Height/2);
                var c2 = new Point(rect.Left + rect.Width/2 - 4, rect.Bottom - 8);
                var c3 = new Point(rect.Right - 8, rect.Top + 10);
                g.DrawLines(pen, new[] { c1, c2, c3 });
                break;
            case IconId.Folder:
                // The body is inset 6 pixels at the sides and 10 at the top; the flap spans the
                // left third and rises 6 pixels above the body.
                var folderRect = new Rectangle(rect.Left + 6, rect.Top + 10, rect.Width - 12, rect.Height - 16);
                var flap = new Rectangle(folderRect.Left, folderRect.Top - 6, folderRect.Width/3, 10);
                using (var brush = new SolidBrush(fg))
                {
                    g.FillRectangle(brush, folderRect);
                    g.FillRectangle(brush, flap);
                }
                break;
            case IconId.Search:
                // The lens circle sits left of centre by 6 and up by 4 with a radius of a quarter
                // of the rect. The handle runs from the circle's lower-right offset to 6 pixels
                // inside the bottom-right corner.
                int cx = rect.Left + rect.Width/2 - 6;
                int cy = rect.Top + rect.Height/2 - 4;
                int r = Math.Min(rect.Width, rect.Height) / 4;
                g.DrawEllipse(pen, cx - r, cy - r, r*2, r*2);
                g.DrawLine(pen, cx + r, cy + r, rect.Right - 6, rect.Bottom - 6);
                break;
            case IconId.Globe:
                // An outer circle of radius one third, plus one flattened horizontal ellipse and
                // one narrow vertical ellipse, giving latitude and longitude lines.
                int gx = rect.Left + rect.Width/2;
                int gy = rect.Top + rect.Height/2;
                int gr = Math.Min(rect.Width, rect.Height) / 3;
                g.DrawEllipse(pen, gx - gr, gy - gr, gr*2, gr*2);
                g.DrawEllipse(pen, gx - gr, gy - gr/2, gr*2, gr);
                g.DrawEllipse(pen, gx - gr/2, gy - gr, gr, gr*2);
                break;
            case IconId.Refresh:
                // Drawn as a text glyph in a symbol font, centred in the rect, rather than as a
                // path.
                using (var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                using (var font = new Font("Segoe UI Symbol", 16F, FontStyle.Bold))
                using (var brush = new SolidBrush(fg)) {
                    g.DrawString("⟳", font, brush, new RectangleF(rect.X, rect.Y, rect.Width, rect.Height), fmt);
                }
                break;
        }
    }

    private void AddToolbarSeparator(ref int x)
    {
        // Inside the flow panel, the margins set the spacing; x only advances for the
        // absolute-placement fallback.
        var sep = new Panel
        {
            Width = 8,
            Height = 54,
            Margin = new Padding(6, 6, 6, 6),
            BackColor = Colors.BorderColor
        };
        if (_toolbarFlow != null)
        {
            _toolbarFlow.Controls.Add(sep);
        }
        else
        {
            sep.Location = new Point(x + 2, 11);
            _toolbarPanel.Controls.Add(sep);
        }
        x += 10;
    }

    // ── Settings Bar ──────────────────────────────────────────────
    private void BuildSettingsBar()
    {
        _settingsBar = new Panel
        {
            Dock = DockStyle.Top,
            Height = 56,
            BackColor = Color.FromArgb(240, 240, 240),
            Padding = new Padding(6, 4, 6, 4)
        };
        // Bottom border line separating the settings bar from the info bar.
        _settingsBar.Paint += (s, e) =>
        {
            using var borderPen = new Pen(Colors.BorderColor);
            e.Graphics.DrawLine(borderPen, 0, _settingsBar.Height - 1, _settingsBar.Width, _settingsBar.Height - 1);
        };

        // FlowLayout inside settings-bar for wrapping and compact layout
        void AddLabel(string text)
        {
            // This local function reads _settingsFlow when it is called, so it must only run after
            // the flow panel below has been assigned.
            var lbl = new Label
            {
                Text = text,
                AutoSize = true,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = Colors.TextPrimary,
                Margin = new Padding(2, 10, 2, 0)
            };
            _settingsFlow.Controls.Add(lbl);
        }

        void AddSep()
        {
            var sep = new Panel { Width = 1, Height = 32, BackColor = Colors.BorderColor, Margin = new Padding(8, 8, 8, 0) };
            _settingsFlow.Controls.Add(sep);
        }

        // Declared after the local helpers but before their first call, which is the order they
        // need.
        _settingsFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoScroll = false, BackColor = Color.Transparent, Padding = new Padding(0), Margin = new Padding(0) };
        _settingsBar.Controls.Add(_settingsFlow);

        var comboMargin = new Padding(0, 6, 4, 0);
        var checkBoxMargin = new Padding(0, 8, 12, 0);

        AddLabel("Scanner:");
        // Starts empty; RefreshScannerList fills it in step with _scannerIds.
        _cmbScanner = new ComboBox { Width = 180, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10F), FlatStyle = FlatStyle.Flat, Margin = comboMargin };
        _settingsFlow.Controls.Add(_cmbScanner);
        _toolTip.SetToolTip(_cmbScanner, "Select a scanner or use the WIA dialog");

        AddLabel("DPI:");
        _cmbDpi = new ComboBox { Width = 100, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10F), FlatStyle = FlatStyle.Flat, Margin = comboMargin };
        // AcquireImage turns the selected index into DPI by position, so this item order must
        // match its switch. Index 2, 300 DPI, is the default.
        _cmbDpi.Items.AddRange(new object[] { "150 DPI", "200 DPI", "300 DPI", "400 DPI", "600 DPI" });
        _cmbDpi.SelectedIndex = 2;
        _settingsFlow.Controls.Add(_cmbDpi);
        _toolTip.SetToolTip(_cmbDpi, "Select scan resolution (higher = larger file)");

        AddSep();

        AddLabel("Mode:");
        _cmbSaveMode = new ComboBox { Width = 148, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10F), FlatStyle = FlatStyle.Flat, Margin = comboMargin };
        // Index 0 means separate files and anything else means a single file;
        // ProcessAndSaveImageAsync and TryRecoverSession both read it by index.
        _cmbSaveMode.Items.AddRange(new object[] { "Separate PDFs", "Single multi-page PDF" });
        _cmbSaveMode.SelectedIndex = 0;
        _settingsFlow.Controls.Add(_cmbSaveMode);
        _toolTip.SetToolTip(_cmbSaveMode, "Choose how pages are saved");

        AddSep();

        // Read on every page, so toggling it mid-session changes the feeder mode for the next
        // acquisition and whether OnScanPage keeps looping.
        _chkUseAdf = new CheckBox { Text = "ADF Feeder", Checked = true, AutoSize = true, Font = new Font("Segoe UI", 10F), Margin = checkBoxMargin };
        _settingsFlow.Controls.Add(_chkUseAdf);
        _toolTip.SetToolTip(_chkUseAdf, "Enable Automatic Document Feeder (ADF) if available");

        _chkAutoEnhance = new CheckBox { Text = "Auto-Enhance", Checked = true, AutoSize = true, Font = new Font("Segoe UI", 10F), Margin = checkBoxMargin };
        _settingsFlow.Controls.Add(_chkAutoEnhance);
        _toolTip.SetToolTip(_chkAutoEnhance, "Automatically enhance contrast and readability");

        _chkSearchable = new CheckBox { Text = "Searchable PDF", Checked = true, AutoSize = true, Font = new Font("Segoe UI", 10F), Margin = checkBoxMargin };
        _settingsFlow.Controls.Add(_chkSearchable);
        _toolTip.SetToolTip(_chkSearchable, "Embed OCR text layer to make PDFs searchable");

        // Off by default; only OnScanPage checks it, while auto-scan and recovery save every page.
        _chkSkipBlank = new CheckBox { Text = "Skip Blank", Checked = false, AutoSize = true, Font = new Font("Segoe UI", 10F), Margin = checkBoxMargin };
        _settingsFlow.Controls.Add(_chkSkipBlank);
        _toolTip.SetToolTip(_chkSkipBlank, "Skip pages detected as blank during scanning");

        AddSep();

        AddLabel("Auto pages:");
        // The minimum of 1 keeps OnAutoScan's per-page percentage division from dividing by zero.
        _numAutoScanCount = new NumericUpDown { Width = 58, Minimum = 1, Maximum = 100, Value = 10, Font = new Font("Segoe UI", 10F), Margin = new Padding(0, 6, 4, 0) };
        _settingsFlow.Controls.Add(_numAutoScanCount);
        _toolTip.SetToolTip(_numAutoScanCount, "Number of pages to auto-scan when using Auto mode");

        Controls.Add(_settingsBar);
    }

    // Helpers for settings rows
    private void AddSettingsLabel(Panel parent, string text, ref int x)
    {
        // An absolute-placement helper. It places the label at x and advances x by the label's
        // preferred width plus 4.
        var lbl = new Label
        {
            Text = text,
            Location = new Point(x, 12),
            AutoSize = true,
            Font = new Font("Segoe UI", 9F),
            ForeColor = Colors.TextSecondary
        };
        parent.Controls.Add(lbl);
        x += lbl.PreferredWidth + 4;
    }

    private CheckBox AddSettingsCheck(Panel parent, string text, bool chk, ref int x)
    {
        // It advances x by the checkbox's preferred width plus 12 and returns the box so the
        // caller can read Checked.
        var cb = new CheckBox
        {
            Text = text,
            Location = new Point(x, 12),
            AutoSize = true,
            Checked = chk,
            Font = new Font("Segoe UI", 9F)
        };
        parent.Controls.Add(cb);
        x += cb.PreferredSize.Width + 12;
        return cb;
    }

    private void AddSettingsSeparator(Panel parent, ref int x)
    {
        // A one-pixel vertical line at x; x advances by 9 to leave a gap on both sides.
        var sep = new Panel
        {
            Width = 1,
            Height = 28,
            Location = new Point(x, 9),
            BackColor = Colors.BorderColor
        };
        parent.Controls.Add(sep);
        x += 9;
    }

    // ── Enhanced Status Info with icons ────────────────────────────
    private void BuildInfoBar()
    {
        _infoBar = new Panel
        {
            Dock = DockStyle.Top,
            Height = 48,
            BackColor = Color.FromArgb(240, 245, 250),
            Padding = new Padding(12, 10, 12, 6)
        };
        _infoBar.Paint += (s, e) =>
        {
            using var borderPen = new Pen(Colors.BorderColor);
            e.Graphics.DrawLine(borderPen, 0, _infoBar.Height - 1, _infoBar.Width, _infoBar.Height - 1);
        };

        // User and credit cluster
        var userFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 2, 0, 0)
        };

        // These labels start as placeholders; UpdateDashboard rewrites them, and the credit label
        // is also rewritten after each credit check.
        _lblClientName = new Label { Text = "User: -", Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = Colors.TextPrimary, AutoSize = true, Margin = new Padding(0, 0, 15, 0) };
        _lblCredits = new Label { Text = "Credits: -", Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = Colors.AccentColor, AutoSize = true, Margin = new Padding(0, 0, 15, 0) };
        _lblCreditsUsed = new Label { Text = "Used: -", Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = Colors.TextPrimary, AutoSize = true, Margin = new Padding(0, 0, 15, 0) };
        _lblLastScan = new Label { Text = "", Font = new Font("Segoe UI", 9F), ForeColor = Colors.TextSecondary, AutoSize = true, Margin = new Padding(0, 1, 0, 0) };

        // This flow is docked right and auto-sized, so the user and credit cluster hugs the right
        // edge and never wraps.
        userFlow.Controls.AddRange(new Control[] { _lblClientName, _lblCredits, _lblCreditsUsed, _lblLastScan });
        _infoBar.Controls.Add(userFlow);

        var sessionFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoScroll = false, BackColor = Color.Transparent, Padding = new Padding(0) };
        // Reset at session start and set when a number is detected, entered, or recovered.
        _lblAadhaar = new Label { Text = "Aadhaar: Not detected", Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = Colors.TextPrimary, AutoSize = true, Margin = new Padding(0, 2, 20, 0) };
        sessionFlow.Controls.Add(_lblAadhaar);
        _lblPages = new Label { Text = "Pages Saved: 0", Font = new Font("Segoe UI", 10F), ForeColor = Colors.TextPrimary, AutoSize = true, Margin = new Padding(0, 2, 0, 0) };
        sessionFlow.Controls.Add(_lblPages);
        _infoBar.Controls.Add(sessionFlow);
        // Bringing the Fill panel to the front makes it dock last, so it takes only the space left
        // of the right-docked cluster.
        sessionFlow.BringToFront();

        Controls.Add(_infoBar);
    }

    // ── Status Bar ──────────────────────────────────────────────
    private void BuildStatusBar()
    {
        _statusBar = new StatusStrip { BackColor = SystemColors.Control, SizingGrip = false };
        // Spring makes the status text take all the strip width not used by the progress bar.
        _tsStatus = new ToolStripStatusLabel
        {
            Text = "Ready",
            Spring = true,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 9F)
        };
        // Hidden until SetScanning shows it; it mirrors the overlay bar's value.
        _tsProgress = new ToolStripProgressBar
        {
            Width = 180,
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            Visible = false
        };
        _statusBar.Items.AddRange(new ToolStripItem[] { _tsStatus, _tsProgress });
        Controls.Add(_statusBar);
    }

    // ── Main Content (thumbnails + preview) ─────────────────────
    private void BuildMainContent()
    {
        // Panel2 (preview) is fixed, so window resizing grows or shrinks the thumbnail side.
        _splitContainer = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Vertical,
            SplitterWidth = 6,
            FixedPanel = FixedPanel.Panel2,
            BackColor = Color.FromArgb(200, 200, 200)
        };

        // Protect panels from exceptions during programmatic splitter changes
        Load += (_, _) =>
        {
            // Applied in Load, once the container has its docked size. Minimum sizes or a splitter
            // distance beyond the current width make SplitContainer throw.
            _splitContainer.Panel1MinSize = 250;
            _splitContainer.Panel2MinSize = 200;
            // Use a safe default to avoid division/negative errors on empty panels
            int safeDistance = _splitContainer.Width - 280;
            if (safeDistance > 250)
            {
                _splitContainer.SplitterDistance = safeDistance;
            }
        };

        // Thumbnail grid (left panel)
        _thumbnailGrid = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = Color.White,
            Padding = new Padding(8),
            WrapContents = true
        };
        _splitContainer.Panel1.Controls.Add(_thumbnailGrid);

        // Preview area (right panel)
        _previewBox = new PictureBox
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.FromArgb(248, 248, 248)
        };
        // Added after the picture box and then sent behind it by BringToFront, so the picture box
        // covers it.
        var previewPlaceholder = new Label
        {
            Text = "No preview",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Colors.TextLight,
            Font = new Font("Segoe UI", 12F, FontStyle.Italic),
            BackColor = Color.FromArgb(248, 248, 248)
        };
        _splitContainer.Panel2.Controls.Add(_previewBox);
        _splitContainer.Panel2.Controls.Add(previewPlaceholder);
        _previewBox.BringToFront();

        // Brought to the front so it is docked last and fills only what the bars leave.
        Controls.Add(_splitContainer);
        _splitContainer.BringToFront();
    }

    // ── Button factory ──
    private Button MakeButton(string text, Color bgColor, int height)
    {
        // Buttons from this factory lighten by 20 percent on hover while enabled and restore the
        // exact given colour on leave.
        var btn = new Button
        {
            Text = text,
            Height = height,
            FlatStyle = FlatStyle.Flat,
            BackColor = bgColor,
            ForeColor = Color.White,
            Cursor = Cursors.Hand,
            Font = new Font("Segoe UI", 9F)
        };
        btn.FlatAppearance.BorderSize = 0;

        // Hover
        btn.MouseEnter += (_, _) => { if (btn.Enabled) btn.BackColor = ControlPaint.Light(bgColor, 0.2f); };
        btn.MouseLeave += (_, _) => { btn.BackColor = bgColor; };

        return btn;
    }

    // ── Scanner Init ──
    private void InitializeServices()
    {
        try
        {
            // Initialize's result decides which status is shown; an exception is treated the same
            // as an unavailable engine.
            _ocrReady = _ocrService.Initialize();
            if (_ocrReady)
                SetStatus("✓ OCR ready. Auto-detect enabled.", Colors.SuccessColor);
            else
                SetStatus("⚠ OCR not available. Manual Aadhaar entry will be used.", Colors.WarningColor);
        }
        catch (Exception)
        {
            _ocrReady = false;
            SetStatus("⚠ OCR unavailable. Manual entry will be used.", Colors.WarningColor);
        }
    }

    private void RefreshScannerList()
    {
        // Both lists are cleared and rebuilt together, always with the dialog sentinel first, so
        // an index means the same thing in each.
        _cmbScanner.Items.Clear();
        _scannerIds.Clear();
        _cmbScanner.Items.Add("— Use WIA Dialog —");
        _scannerIds.Add(string.Empty);

        try
        {
            var scanners = _scannerService.GetAvailableScanners();
            // Each scanner arrives as a name and device ID pair; the name is shown and the ID is
            // kept at the matching index.
            foreach (var (name, deviceId) in scanners)
            {
                _cmbScanner.Items.Add(name);
                _scannerIds.Add(deviceId);
            }
            SetStatus("✓ Scanner list refreshed", Colors.SuccessColor);
        }
        catch (Exception)
        {
            SetStatus("✗ Scanner error", Colors.ErrorColor);
        }
        // Always resets to the dialog entry, including after an enumeration error, so AcquireImage
        // falls back to the WIA dialog.
        _cmbScanner.SelectedIndex = 0;
    }

    // ═══════════════════════════════════════════════════════════════
    //  SCAN OPERATIONS
    // ═══════════════════════════════════════════════════════════════

    private void OnStartSession(object sender, EventArgs e)
    {
        // Also reached through Ctrl+N, which is why the state is checked here and not only through
        // the button's Enabled flag.
        if (_state != AppState.Idle) return;
        if (_cmbScanner.SelectedIndex > 0)
        {
            // Only a real device (index above 0) is connected up front; the dialog entry picks its
            // device at scan time.
            string deviceId = _scannerIds[_cmbScanner.SelectedIndex];
            SetStatus("⟳ Connecting to scanner...", Colors.WarningColor);
            try
            {
                if (!_scannerService.Connect(deviceId))
                {
                    SetStatus("✗ Failed to connect to scanner", Colors.ErrorColor);
                    MessageBox.Show("Could not connect to the selected scanner. Please try refreshing the list or using the WIA dialog.", 
                        "Connection Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // A failed connection returns before any session data is touched, leaving the
                    // form Idle with its previous contents.
                    return;
                }
            }
            catch (Exception ex)
            {
                SetStatus("✗ Connection error", Colors.ErrorColor);
                MessageBox.Show(ex.Message, "Scanner Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
        }

        // The PDF service is reset before the new session so the ID lookup in
        // ProcessAndSaveImageAsync runs again for the first page.
        _pdfService.Reset();
        // CreateDirectory does nothing if the folder already exists, so this is safe to repeat on
        // every start.
        Directory.CreateDirectory(_outputDir);
        _sessionFiles.Clear();
        _sessionBitmaps.Clear();
        // Disposing the last session's thumbnails frees their images, menus and page bitmaps,
        // which Clear alone would leave behind.
        foreach (var thumbnail in _thumbnailGrid.Controls.Cast<Control>().ToList()) thumbnail.Dispose();
        _thumbnailGrid.Controls.Clear();
        _previewBox.Image?.Dispose();
        _previewBox.Image = null;

        // Leaving Idle here enables Scan, Auto and Finish, and locks scanner, mode and folder
        // choice, through UpdateButtonStates.
        _state = AppState.SessionActive;
        _lblAadhaar.Text = "Aadhaar: Not detected";
        _lblPages.Text = "Pages Saved: 0";
        UpdateButtonStates();
        SetStatus("✓ Session started. Place document and scan.", Colors.SuccessColor);
    }

    /// <summary>
    /// async void event handler. It keeps acquiring pages while the ADF checkbox is on and the
    /// feeder reports paper, so a single click can save a whole stack.
    /// </summary>
    private async void OnScanPage(object sender, EventArgs e)
    {
        // SetScanning switches to Scanning before the first await, so a second click or Ctrl+S
        // during a scan returns here.
        if (_state == AppState.Idle || _state == AppState.Scanning) return;
        SetScanning(true);

        try
        {
            bool hasMorePages = true;
            while (hasMorePages)
            {
                // The page number shown is the count of pages already saved plus one.
                SetStatus($"⟳ Acquiring image {_sessionFiles.Count + 1}...", Colors.WarningColor);
                SetProgress(10);

                // Pass ADF preference to scanner
                _scannerService.SetAdfMode(_chkUseAdf.Checked);

                // Acquisition runs on a worker thread; SetStatus and SetProgress marshal back to
                // the UI thread through Invoke.
                Bitmap? image = await Task.Run(() => AcquireImage());
                if (image == null)
                {
                    // A null image after at least one saved page just ends the loop, for example
                    // when the feeder runs dry. With nothing saved, it reports a cancel, and the
                    // finally block still restores state.
                    if (_sessionFiles.Count > 0) break;
                    SetStatus("✗ Scan cancelled", Colors.ErrorColor);
                    return;
                }
                SetProgress(30);

                // Check if blank (optional feature)
                if (_chkSkipBlank.Checked && _processingService.IsBlankPage(image, 0.0005))
                {
                    // A skipped page is disposed here because it never reaches the save path that
                    // would otherwise take it over.
                    SetStatus("ℹ Blank page detected and skipped", Colors.WarningColor);
                    SetProgress(100);
                    image.Dispose();
                }
                else
                {
                    // Process the image
                    if (!await ProcessAndSaveImageAsync(image, 30, 95)) break;
                }

                SetProgress(100);

                // Check for more pages in ADF
                hasMorePages = _chkUseAdf.Checked && await Task.Run(() => _scannerService.HasPaperInFeeder());
                
                // The loop repeats only when ADF is checked and the feeder reports paper; the &&
                // skips the feeder query when ADF is off. The 200 ms pause separates feeds.
                if (hasMorePages)
                {
                    await Task.Delay(200);
                }
            }
        }
        catch (Exception ex)
        {
            string msg = ex.Message;
            // A match on these codes or on the acquisition-failed text adds the troubleshooting
            // checklist to the message box; any other error shows only its message.
            bool isBusy = msg.Contains("0x80210001") || msg.Contains("0x80210003") || msg.Contains("Acquisition failed");
            
            SetStatus($"✗ Error: {msg}", Colors.ErrorColor);
            
            string helpMsg = isBusy ? "\n\nTroubleshooting Tip:\n" +
                "1. Check if the scanner is connected and turned on.\n" +
                "2. Ensure no other application is using the scanner.\n" +
                "3. Try restarting the scanner.\n" +
                "4. If using ADF, ensure paper is properly loaded." : "";
                
            MessageBox.Show(msg + helpMsg, "Scanner Communication Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Always returns to SessionActive, whether the scan finished, was cancelled or failed,
            // and refreshes the credit figures.
            SetScanning(false);
            UpdateDashboard();
        }
    }

    /// <summary>
    /// Acquires a fixed number of pages without asking the feeder, pausing between them. Blank
    /// pages are not skipped here.
    /// </summary>
    private async void OnAutoScan(object sender, EventArgs e)
    {
        if (_state == AppState.Idle || _state == AppState.Scanning) return;
        // The count is read once, so editing the spinner mid-run has no effect.
        int pagesToScan = (int)_numAutoScanCount.Value;
        SetScanning(true);

        try
        {
            for (int i = 0; i < pagesToScan; i++)
            {
                // Each page gets an equal slice of 0 to 100. With 4 pages, page 0 gets 0 to 25 and
                // page 1 gets 25 to 50, and processing reports inside start+5 to end-5, so 5 to 20
                // for page 0. With 100 pages each slice is 1 wide, the sub-range inverts, and
                // SubProg reports nothing.
                int startPerc = (i * 100) / pagesToScan;
                int endPerc = ((i + 1) * 100) / pagesToScan;

                SetProgress(startPerc);
                SetStatus($"⟳ Auto-scanning page {i + 1} of {pagesToScan}...", Colors.WarningColor);

                _scannerService.SetAdfMode(_chkUseAdf.Checked);

                Bitmap? image = await Task.Run(() => AcquireImage());
                // No image or a refused page stops the run early, yet the completion status below
                // is still shown.
                if (image == null) break;

                if (!await ProcessAndSaveImageAsync(image, startPerc + 5, endPerc - 5)) break;

                if (i < pagesToScan - 1)
                {
                    // 500 ms between pages, skipped after the last one.
                    await Task.Delay(500);
                }
            }
            SetProgress(100);
            SetStatus("✓ Auto-scan complete", Colors.SuccessColor);
        }
        catch (Exception ex)
        {
            SetStatus($"✗ Auto-scan Error: {ex.Message}", Colors.ErrorColor);
        }
        finally
        {
            SetScanning(false);
            UpdateDashboard();
        }
    }

    /// <summary>
    /// Takes over the passed bitmap: when enhancement runs, the original is disposed and replaced.
    /// It returns false when the user cancels ID entry or credits are refused, which stops the
    /// caller's loop.
    /// </summary>
    private async Task<bool> ProcessAndSaveImageAsync(Bitmap image, int pStart = 0, int pEnd = 100)
    {
        // Maps an internal 0 to 100 step into the caller's range. With pStart 30 and pEnd 95, step
        // 50 gives 30 + 50*65/100 = 30 + 32 = 62 in integer maths. When pEnd is not above pStart,
        // nothing is reported.
        void SubProg(int internalPerc)
        {
            if (pEnd > pStart)
                SetProgress(pStart + (internalPerc * (pEnd - pStart) / 100));
        }

        SubProg(5);

        // Set preview immediately
        _previewBox.Image?.Dispose();
        // The preview gets its own clone so later disposal of image cannot break it; the previous
        // preview image is disposed first.
        _previewBox.Image = (Bitmap)image.Clone();

        // Enhance image
        if (_chkAutoEnhance.Checked)
        {
            SetStatus("🚀 Enhancing image...", Colors.WarningColor);
            // Enhancement runs off the UI thread, and the un-enhanced original is disposed once
            // the new bitmap exists.
            var enhanced = await Task.Run(() => _processingService.EnhanceContrast(image));
            SubProg(25);
            image.Dispose();
            image = enhanced;
        }

        // Aadhaar detection
        if (_pdfService.AadhaarNumber == null)
        {
            // Stage 1: Local Detection
            SetStatus("🔍 Detecting Aadhaar (Local OCR)...", Colors.WarningColor);
            // The whole ID block, including the credit charge, runs only while the PDF service
            // reports no number, so pages after the session has one skip straight to saving.
            string? aadhaar = await Task.Run(() => _ocrService.ExtractAadhaarNumber(image));
            SubProg(50);

            // Stage 2: Cloud Detection (Fallback/Failover)
            if (aadhaar == null)
            {
                SetStatus("☁ Attempting Cloud Fallback...", Colors.WarningColor);
                // The web fallback is already asynchronous, so it is awaited directly rather than
                // wrapped in Task.Run.
                aadhaar = await _ocrService.ExtractAadhaarWebAsync(image);
                SubProg(65);
            }

            if (aadhaar == null)
            {
                SetStatus("⚠ Detection Failed. Please enter manually.", Colors.ErrorColor);
                // A one-second pause lets the failure status be read before the modal dialog takes
                // focus.
                await Task.Delay(1000);
                // The dialog is given the page image so the user can read the number from it.
                // Cancelling returns false before any credit is charged.
                using var inputDialog = new AadhaarInputDialog(image);
                if (inputDialog.ShowDialog(this) != DialogResult.OK)
                {
                    SetStatus("✗ Session Cancelled", Colors.ErrorColor);
                    image.Dispose();
                    return false;
                }
                aadhaar = inputDialog.AadhaarNumber;
            }

            SetStatus("🔍 Validating Credits...", Colors.WarningColor);
            // A credit is requested only after a number is known, and only once per pass through
            // this block.
            if (!await _authService.InitiateScanAsync())
            {
                SetStatus("✗ Insufficient Credits", Colors.ErrorColor);
                MessageBox.Show("You do not have enough credits to proceed. Please recharge your account.",
                    "Insufficient Credits", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _lblCredits.Text = $"🪙 CREDITS: {_authService.Credits}";
                image.Dispose();
                return false;
            }
            // The credit label is refreshed from the service both when a credit is refused and
            // when one is granted.
            _lblCredits.Text = $"🪙 CREDITS: {_authService.Credits}";

            // Mode is read from the combo at this moment, so a session keeps the mode chosen when
            // its first page was saved.
            var saveMode = _cmbSaveMode.SelectedIndex == 0 ? SaveMode.SeparateFiles : SaveMode.SingleFile;
            _pdfService.StartSession(aadhaar!, _outputDir, saveMode);
            _lblAadhaar.Text = "Aadhaar: " + aadhaar;
        }

        // This stays null when Searchable PDF is off, and SavePage then receives no word layout.
        List<WordLayout>? layout = null;
        if (_chkSearchable.Checked)
        {
            SetStatus("🔍 Creating search layer...", Colors.WarningColor);
            layout = await Task.Run(() => _ocrService.GetWords(image));
            SubProg(75);
        }

        SetStatus("⟳ Saving page...", Colors.WarningColor);
        // Saving runs on a worker thread and returns the file path recorded in _sessionFiles.
        string path = await Task.Run(() => _pdfService.SavePage(image, layout));
        // PageCount - 1 is the index of the page just saved. The temp copy is what
        // TryRecoverSession looks for on the next start.
        _pdfService.SaveTempPage(_pdfService.PageCount - 1, image, _pdfService.AadhaarNumber);
        SubProg(95);

        // Add to UI
        _sessionFiles.Add(path);
        // A clone is stored, so the list owns an independent bitmap for thumbnails and previews.
        _sessionBitmaps.Add((Bitmap)image.Clone());
        // [^1] is the entry just added; the thumbnail keeps this bitmap, not a copy, as its source
        // for full-size previews.
        AddThumbnail(_sessionBitmaps[^1], path);
        // Only clones outlive this call, so the bitmap taken over is freed here.
        image.Dispose();
        _lblPages.Text = $"Pages Saved: {_pdfService.PageCount}";
        SetStatus($"✓ Page {_pdfService.PageCount} saved", Colors.SuccessColor);
        return true;
    }

    private void AddThumbnail(Bitmap image, string path)
    {
        // Scaled to exactly 120 by 160; the picture box zoom mode then shows it at that size.
        var thumb = new Bitmap(image, new Size(120, 160));
        var pb = new PictureBox
        {
            Image = thumb,
            Size = new Size(120, 160),
            SizeMode = PictureBoxSizeMode.Zoom,
            Margin = new Padding(5),
            BorderStyle = BorderStyle.FixedSingle,
            Cursor = Cursors.Hand
        };

        // Context menu for thumbnails
        var menu = new ContextMenuStrip();
        // Each preview is a fresh clone of the session bitmap, and the previous preview is
        // disposed first.
        menu.Items.Add("🔍 View Full Size", null, (_, _) => {
            _previewBox.Image?.Dispose();
            _previewBox.Image = (Bitmap)image.Clone();
        });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("🗑 Delete Scan", null, (_, _) => {
            if (MessageBox.Show("Delete this scanned page?", "Confirm", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                // The page leaves every place the drag-drop reorder keeps in step, so the grid's
                // indexes still match the lists and the output. After Finish the lists are empty
                // and the saved output stays.
                int idx = _thumbnailGrid.Controls.GetChildIndex(pb);
                _thumbnailGrid.Controls.Remove(pb);
                if (idx < _sessionFiles.Count)
                {
                    _pdfService.RemovePage(idx, _sessionFiles[idx]);
                    _sessionBitmaps.RemoveAt(idx);
                    _sessionFiles.RemoveAt(idx);
                }
            }
        });

        pb.ContextMenuStrip = menu;
        // The thumbnail owns its scaled image, its menu and the page bitmap its previews copy.
        pb.Disposed += (_, _) => { thumb.Dispose(); menu.Dispose(); image.Dispose(); };
        pb.Click += (_, _) => { _previewBox.Image?.Dispose(); _previewBox.Image = (Bitmap)image.Clone(); };
        
        // Drag and Drop Reordering
        pb.MouseMove += (s, e) => {
            // Moving with the left button held starts a drag that carries the picture box itself
            // as the data, which DragEnter and DragDrop look for. A drag begun at the press itself
            // would swallow the click that previews the page.
            if (e.Button == MouseButtons.Left)
                pb.DoDragDrop(pb, DragDropEffects.Move);
        };
        pb.AllowDrop = true;
        pb.DragEnter += (s, e) => {
            // Only drags carrying a PictureBox get the Move effect; anything else is refused.
            if (e.Data != null && e.Data.GetDataPresent(typeof(PictureBox)))
                e.Effect = DragDropEffects.Move;
        };
        pb.DragDrop += (s, e) => {
            if (e.Data == null) return;
            var source = (PictureBox)e.Data.GetData(typeof(PictureBox))!;
            // Dropping a thumbnail on itself is a no-op.
            if (source == pb) return;

            // Both indexes come from the grid's child order before the move. Dragging A (0) onto C
            // (2) in A,B,C,D moves A to index 2, giving B,C,A,D. The two lists then do the same
            // remove-and-insert, [A,B,C,D] becomes [B,C,D] and then [B,C,A,D], and the PDF service
            // gets the same pair.
            int oldIdx = _thumbnailGrid.Controls.GetChildIndex(source);
            int newIdx = _thumbnailGrid.Controls.GetChildIndex(pb);

            _thumbnailGrid.Controls.SetChildIndex(source, newIdx);
            _pdfService.ReorderPages(oldIdx, newIdx);
            
            var tempBmp = _sessionBitmaps[oldIdx];
            _sessionBitmaps.RemoveAt(oldIdx);
            _sessionBitmaps.Insert(newIdx, tempBmp);
            
            var tempFile = _sessionFiles[oldIdx];
            _sessionFiles.RemoveAt(oldIdx);
            _sessionFiles.Insert(newIdx, tempFile);
        };

        _thumbnailGrid.Controls.Add(pb);
    }

    /// <summary>
    /// async void, started from Shown. It offers to replay PNGs left in the PDF service's temp
    /// folder through the normal save pipeline.
    /// </summary>
    private async void TryRecoverSession()
    {
        string tempDir = _pdfService.TempDir;
        // With no temp folder or no PNGs in it, there is nothing to recover and no prompt appears.
        if (!Directory.Exists(tempDir)) return;

        var files = Directory.GetFiles(tempDir, "*.png");
        if (files.Length == 0) return;

        var result = MessageBox.Show($"Found {files.Length} unsaved scans from a previous session. Would you like to recover them?",
            "Session Recovery", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

        if (result != DialogResult.Yes)
        {
            // Declining clears the temp folder, so the question is not asked again on the next
            // start.
            _pdfService.ClearTemp();
            return;
        }

        SetStatus("⟳ Recovering session...", Colors.WarningColor);
        
        // Sorted by file name so pages replay in name order.
        Array.Sort(files); // Ensure page order
        
        string? recoveredAadhaar = null;
        if (files.Length > 0)
        {
            // The number is the second underscore-separated part of the first file's name; for
            // example, a_XYZ_1 gives XYZ.
            var parts = Path.GetFileNameWithoutExtension(files[0]).Split('_');
            if (parts.Length > 1) recoveredAadhaar = parts[1];
        }

        // A missing number or the literal unknown asks the user, with no image to show.
        if (string.IsNullOrEmpty(recoveredAadhaar) || recoveredAadhaar == "unknown")
        {
            using var form = new AadhaarInputDialog(null);
            if (form.ShowDialog(this) == DialogResult.OK)
                recoveredAadhaar = form.AadhaarNumber;
        }

        // If the user cancels entry, recovery stops and the temp files stay for the next launch.
        if (string.IsNullOrEmpty(recoveredAadhaar)) return;

        var saveMode = _cmbSaveMode.SelectedIndex == 0 ? SaveMode.SeparateFiles : SaveMode.SingleFile;
        // The session is opened here with the recovered number, and _state is set directly rather
        // than through OnStartSession, so no scanner connect or output reset happens.
        _pdfService.StartSession(recoveredAadhaar, _outputDir, saveMode);
        _state = AppState.SessionActive;
        _lblAadhaar.Text = "Aadhaar: " + recoveredAadhaar;

        foreach (var file in files)
        {
            try
            {
                using var fs = new FileStream(file, FileMode.Open, FileAccess.Read);
                var image = new Bitmap(fs);
                // Each page uses the default 0 to 100 progress range and the current checkbox
                // settings. Its result is ignored, and an exception is logged per file while the
                // loop moves on.
                await ProcessAndSaveImageAsync(image);
            }
            catch (Exception ex) 
            {
                DiagnosticLogger.LogError("Failed to recover page " + file, ex);
            }
        }

        // Button states are refreshed only after all pages are replayed.
        UpdateButtonStates();
        SetStatus("✓ Session recovered", Colors.SuccessColor);
    }

    private void OnFinishSession(object? sender, EventArgs e)
    {
        if (_state == AppState.Idle) return;
        try
        {
            // If EndSession throws, the state stays as it was and the session remains open for
            // another try.
            _pdfService.EndSession();
            // The pages are saved, so no temp copies are left to offer for recovery.
            _pdfService.Reset();
            _state = AppState.Idle;
            _sessionBitmaps.Clear();
            _sessionFiles.Clear();
            UpdateButtonStates();
            SetStatus("✓ Session finished", Colors.SuccessColor);
        }
        catch (Exception)
        {
            SetStatus("✗ Error during session finish", Colors.ErrorColor);
        }
    }

    // ── Acquire Image ──
    private Bitmap? AcquireImage()
    {
        // Index 0 (the dialog entry) or no selection goes through the WIA dialog, where the DPI
        // combo does not apply. This runs on a worker thread, so the combos are read on the UI
        // thread through Invoke.
        if ((int)Invoke(() => _cmbScanner.SelectedIndex) <= 0)
            return _scannerService.ScanWithDialog();
        // Maps the DPI combo by position; an unexpected index falls back to 300.
        int dpi = (int)Invoke(() => _cmbDpi.SelectedIndex) switch { 0 => 150, 1 => 200, 2 => 300, 3 => 400, 4 => 600, _ => 300 };
        return _scannerService.ScanPage(dpi, 1);
    }

    private void OnChangeOutputDir(object? sender, EventArgs e)
    {
        // The browser opens at the current folder, and cancelling leaves _outputDir unchanged.
        using var dialog = new FolderBrowserDialog { SelectedPath = _outputDir };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _outputDir = dialog.SelectedPath;
            SetStatus("✓ Output folder changed", Colors.SuccessColor);
        }
    }

    private void OnOpenFile(string path)
    {
        // A path that no longer exists is ignored silently.
        if (File.Exists(path))
        {
            OpenWithDefaultProgram(path);
        }
    }

    /// <summary>
    /// Opens a file or URL with the desktop's default program. Windows' shell does that itself;
    /// elsewhere it goes to xdg-open, which Mono's shell execute fails to start.
    /// </summary>
    private static void OpenWithDefaultProgram(string target)
    {
        Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
            ? new ProcessStartInfo("xdg-open", $"\"{target}\"") { UseShellExecute = false }
            : new ProcessStartInfo(target) { UseShellExecute = true });
    }

    // ── UI State ──
    private void UpdateButtonStates()
    {
        // Start, scanner choice, save mode and folder work only when Idle; Scan, Auto, page count
        // and Finish only in an open session; DPI in any state except Scanning.
        bool isIdle = _state == AppState.Idle;
        bool isSession = _state == AppState.SessionActive;
        bool isScanning = _state == AppState.Scanning;

        _btnStart.Enabled = isIdle;
        _btnScan.Enabled = isSession;
        _btnAutoScan.Enabled = isSession;
        _numAutoScanCount.Enabled = isSession;
        _btnFinish.Enabled = isSession;

        _cmbScanner.Enabled = isIdle;
        _cmbDpi.Enabled = !isScanning;
        _cmbSaveMode.Enabled = isIdle;
        _btnChangeFolder.Enabled = isIdle;

        var allButtons = new[] { _btnStart, _btnScan, _btnAutoScan, _btnFinish, _btnChangeFolder };
        foreach (var btn in allButtons)
        {
            // Ensure enabled/disabled text colors follow button icon theme
            // ForeColor follows Enabled here, but the painted labels take their colour from
            // Enabled and the parent's brightness.
            btn.ForeColor = btn.Enabled ? Colors.TextPrimary : Colors.TextLight;
        }
    }

    private void SetScanning(bool scanning)
    {
        // There is no path back to Idle here; only OnFinishSession returns the form to Idle.
        _state = scanning ? AppState.Scanning : AppState.SessionActive;
        if (scanning)
        {
            // Shown and raised above the split container, then centred, which needs it visible.
            // Hiding resets both bars to 0, so the next run starts empty.
            _progressOverlay.Visible = true;
            _progressOverlay.BringToFront();
            CenterProgressOverlay();
            _tsProgress.Visible = true;
        }
        else
        {
            _progressOverlay.Visible = false;
            _overlayBar.Value = 0;
            _tsProgress.Visible = false;
            _tsProgress.Value = 0;
        }
        UpdateButtonStates();
    }

    private void SetProgress(int value)
    {
        // Marshals itself onto the UI thread when called from a worker, then clamps, so 105 shows
        // as 100 and -5 as 0.
        if (InvokeRequired) { Invoke(() => SetProgress(value)); return; }
        int v = Math.Max(0, Math.Min(value, 100));
        _overlayBar.Value = v;
        _lblProgressPerc.Text = $"{v}%";
        _tsProgress.Value = v;
    }

    private void SetStatus(string message, Color color)
    {
        // Same self-marshalling as SetProgress; each message is also mirrored into the overlay's
        // task label.
        if (InvokeRequired) { Invoke(() => SetStatus(message, color)); return; }
        _tsStatus.Text = message;
        _tsStatus.ForeColor = color;
        _lblProgressTask.Text = message;
    }

    // ── Progress Overlay ──
    private void BuildProgressOverlay()
    {
        // Not docked; CenterProgressOverlay positions it over the thumbnail side when it is shown.
        _progressOverlay = new Panel
        {
            Size = new Size(640, 120),
            BackColor = Color.White,
            Visible = false,
            BorderStyle = BorderStyle.FixedSingle,
            Padding = new Padding(20)
        };

        // Docked top, right and bottom inside the padded panel, so the task text runs across the
        // top, the percentage sits at the right, and the bar runs along the bottom.
        _lblProgressTask = new Label
        {
            Text = "Please wait...",
            Font = new Font("Segoe UI", 11F, FontStyle.Bold),
            ForeColor = Colors.AccentColor,
            Dock = DockStyle.Top,
            Height = 36,
            TextAlign = ContentAlignment.MiddleLeft
        };

        _lblProgressPerc = new Label
        {
            Text = "0%",
            Font = new Font("Segoe UI", 14F, FontStyle.Bold),
            ForeColor = Colors.AccentColor,
            Dock = DockStyle.Right,
            Width = 80,
            TextAlign = ContentAlignment.MiddleRight
        };

        _overlayBar = new ProgressBar
        {
            Dock = DockStyle.Bottom,
            Height = 22,
            Style = ProgressBarStyle.Continuous,
            Maximum = 100,
            Value = 0
        };

        _progressOverlay.Controls.Add(_lblProgressTask);
        _progressOverlay.Controls.Add(_lblProgressPerc);
        _progressOverlay.Controls.Add(_overlayBar);

        Controls.Add(_progressOverlay);
    }

    // ═══════════════════════════════════════════════════════════════
    //  AUTHORIZATION
    // ═══════════════════════════════════════════════════════════════

    private async void TryLogin()
    {
        // Try saved license first for auto-login
        if (AuthService.HasSavedLicense())
        {
            // A saved licence is tried first; on success the dialog loop is skipped entirely.
            SetStatus("⟳ Verifying license...", Colors.WarningColor);
            if (await _authService.TrySavedLicenseAsync())
            {
                UpdateDashboard();
                SetStatus($"✓ Welcome, {_authService.UserName}", Colors.SuccessColor);
                return;
            }
            // A rejected saved licence falls through to the activation dialog loop below.
            SetStatus("⚠ Saved license expired or reset. Please re-activate.", Colors.WarningColor);
        }

        // Show login dialog
        while (!_authService.IsAuthenticated)
        {
            // Repeats until the service reports authenticated; cancelling the dialog exits the
            // application.
            using var dlg = new LoginDialog();
            if (dlg.ShowDialog() != DialogResult.OK)
            {
                Application.Exit();
                return;
            }

            SetStatus("⟳ Activating...", Colors.WarningColor);
            // saveLicense: true is passed on activation, and only a successful activation fills the
            // dashboard.
            if (await _authService.LoginAsync(dlg.LicenseKey, saveLicense: true))
            {
                UpdateDashboard();
                SetStatus($"✓ Welcome, {_authService.UserName}", Colors.SuccessColor);
                return;
            }
            else
            {
                using var dlg2 = new LoginDialog();
                dlg2.SetError("Invalid license key or this PC is not registered.");
                // After a failed activation the message box is shown and the loop opens a fresh
                // dialog.
                MessageBox.Show("Invalid license key or HWID mismatch.\n\nPlease contact Northwind Imaging.",
                    "Activation Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    private void UpdateDashboard()
    {
        // Re-invokes itself on the UI thread when called from elsewhere, then copies the service's
        // user, credit and last-scan values into the info bar.
        if (InvokeRequired) { Invoke(UpdateDashboard); return; }

        _lblClientName.Text = $"User: {_authService.UserName}";
        _lblCredits.Text = $"Credits: {_authService.Credits}";
        _lblCreditsUsed.Text = $"Used: {_authService.CreditsUsed}";
        _lblLastScan.Text = $"Last: {_authService.LastScan}";
    }

    // ── Layout ──
    private void MainForm_Resize(object sender, EventArgs e)
    {
        try
        {
            if (_splitContainer != null)
            {
                // Keeps the preview panel at 280 pixels. A width of 1180 gives 900, and a width of
                // 400 gives 120, which is raised to Panel1MinSize. Exceptions, such as those from
                // resizes before Load, are swallowed.
                int panel2Width = 280;
                int newDist = _splitContainer.Width - panel2Width;
                if (newDist < _splitContainer.Panel1MinSize) newDist = _splitContainer.Panel1MinSize;
                _splitContainer.SplitterDistance = newDist;
            }

            if (_toolbarFlow != null)
            {
                // Runs only once the toolbar flow exists, since resizes can fire while the form is
                // still being built.
                AdjustLayoutForWidth();
            }

            // Keeps a visible overlay centred as the window changes size; it returns at once when
            // the overlay is hidden.
            CenterProgressOverlay();
        }
        catch { }
    }

    private void CenterProgressOverlay()
    {
        if (_progressOverlay == null || !_progressOverlay.Visible) return;

        if (_splitContainer != null)
        {
            // Centred over Panel1, the thumbnail side, not the whole form. With Panel1 900 wide
            // and the overlay 640, the left edge is the split container's left plus 130, clamped
            // to at least 0.
            int centerX = _splitContainer.Left + (_splitContainer.Panel1.Width - _progressOverlay.Width) / 2;
            int centerY = _splitContainer.Top + (_splitContainer.Panel1.Height - _progressOverlay.Height) / 2;
            _progressOverlay.Location = new Point(Math.Max(0, centerX), Math.Max(0, centerY));
        }
        else
        {
            // Used only if there is no split container; centres the overlay in the form's client
            // area.
            _progressOverlay.Location = new Point(
                (ClientSize.Width - _progressOverlay.Width) / 2,
                (ClientSize.Height - _progressOverlay.Height) / 2);
        }
        _progressOverlay.BringToFront();
    }

    // ── Keyboard shortcuts ──
    private void MainForm_KeyDown(object? sender, KeyEventArgs? e)
    {
        // Shortcuts call the same handlers as the buttons, so the state checks inside those
        // handlers, not the buttons' Enabled flags, decide whether anything happens.
        if (e == null) return;

        if (e.Control && e.KeyCode == Keys.N)
        {
            OnStartSession(this, EventArgs.Empty);
            e.Handled = true;
        }
        else if (e.Control && e.KeyCode == Keys.S)
        {
            OnScanPage(this, EventArgs.Empty);
            e.Handled = true;
        }
        else if (e.Control && e.KeyCode == Keys.F)
        {
            OnFinishSession(this, EventArgs.Empty);
            e.Handled = true;
        }
        else if (e.Control && e.Shift && e.KeyCode == Keys.A)
        {
            OnAutoScan(this, EventArgs.Empty);
            e.Handled = true;
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The scanner and OCR services are disposed when the form closes.
        _scannerService.Dispose();
        _ocrService.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Idle until a session starts or is recovered, SessionActive between scans, and Scanning while
    /// a page loop runs.
    /// </summary>
    private enum AppState { Idle, SessionActive, Scanning }

    /// <summary>
    /// Selects the shape DrawIcon paints for each toolbar button.
    /// </summary>
    private enum IconId { Play, Document, Bolt, Check, Folder, Search, Globe, Refresh }
}
