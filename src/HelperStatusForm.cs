using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// Status window for the helper. Closing it by the user only hides it; the process keeps running
/// until Quit or an explicit close with AllowClose set.
/// </summary>
public sealed class HelperStatusForm : Form
{
    /// <summary>
    /// Set to true before a programmatic close; while false, user-initiated closes are turned into
    /// Hide in OnFormClosing.
    /// </summary>
    internal bool AllowClose = false;

    private readonly HelperServer _server;
    private readonly PairingManager _pairing;

    // --- Layout constants (ログ基準) ---
    private const int ContentMaxWidthLogical = 760;
    private const int ContentMinWidthLogical = 520;

    // --- Root containers ---
    private readonly Panel _scroll = new Panel();
    private readonly TableLayoutPanel _root = new TableLayoutPanel();

    // --- Header ---
    private readonly TableLayoutPanel _header = new TableLayoutPanel();
    private readonly Label _title = new Label();
    private readonly Label _desc = new Label();

    // --- Controls row ---
    private readonly FlowLayoutPanel _controlsRow = new FlowLayoutPanel();
    private readonly CheckBox _injCheck = new CheckBox();
    private readonly Button _btnToggleQr = new Button();
    private readonly Button _btnReset = new Button();

    // --- QR row ---
    private readonly TableLayoutPanel _qrPanel = new TableLayoutPanel();
    private readonly Panel _qrSquareHost = new Panel();
    private readonly PictureBox _qrView = new PictureBox();
    private readonly Label _qrDesc = new Label();

    private bool _qrVisible = true;

    // --- Info group ---
    private readonly GroupBox _infoGroup = new GroupBox();
    private readonly TextBox _info = new TextBox();

    // --- Logs group ---
    private readonly GroupBox _logsGroup = new GroupBox();
    private readonly TextBox _logs = new TextBox();
    private readonly Button _btnCopyLogs = new Button();

    // --- Footer ---
    private readonly Button _btnQuit = new Button();

    private readonly System.Windows.Forms.Timer _uiTimer = new System.Windows.Forms.Timer();

    public HelperStatusForm(HelperServer server, PairingManager pairing)
    {
        _server = server;
        _pairing = pairing;

        Text = "KeyBindControl Helper";
        StartPosition = FormStartPosition.CenterScreen;

        FormBorderStyle = FormBorderStyle.Sizable;

        // DPI-aware
        AutoScaleMode = AutoScaleMode.Dpi;

        // OSのUIフォントに寄せる
        Font = SystemFonts.MessageBoxFont;

        // S() reads DeviceDpi, so these sizes are in physical pixels for the DPI at construction
        // time, e.g. 520 logical becomes 780 at 144 DPI.
        MinimumSize = new Size(S(ContentMinWidthLogical), S(720));
        ClientSize = new Size(S(620), S(900));

        // Scroll host
        _scroll.Dock = DockStyle.Fill;
        _scroll.AutoScroll = true;
        _scroll.Padding = new Padding(S(12));
        Controls.Add(_scroll);

        // Root content: 中央寄せの「読みやすい幅」の中に入れる
        _root.AutoSize = false;
        // Not docked: ApplyReadableWidthLayout sets Width and Left, so the scroll host can scroll.
        _root.Dock = DockStyle.None;
        _root.Top = _scroll.Padding.Top;
        _root.ColumnCount = 1; // 幅は後でコードで調整してもOKだが、まずは中央に固定幅で置く
        _root.RowCount = 5;
        _root.Margin = new Padding(0);
        _root.Padding = new Padding(0);

        _root.ColumnStyles.Clear();
        _root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // Rows:
        // 0: header
        // 1: controls
        // 2: qr
        // 3: info
        // 4: logs
        _root.RowStyles.Clear();
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // header
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // controls
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // qr
        // info/logsの高さは後でコードで調整する
        _root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(240)));
        _root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(320)));

        _scroll.Controls.Add(_root);

        // Header (本文の余白はUI側で統一)
        _header.AutoSize = true;
        _header.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _header.Dock = DockStyle.Top;
        _header.ColumnCount = 1;
        _header.RowCount = 2;
        _header.Margin = new Padding(0);
        _header.Padding = new Padding(0);
        _header.ColumnStyles.Clear();
        _header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _header.RowStyles.Clear();
        _header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _header.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _title.Text = "KeyBindControl Helper";
        _title.AutoSize = true;
        _title.Margin = new Padding(0);
        _title.Font = new Font(Font, FontStyle.Bold);

        _desc.Text = "This helper runs in the background and receives commands from your iOS device.\r\nScan the QR code to pair. Enable Injection to send inputs to Windows.";
        _desc.AutoSize = true;
        _desc.Margin = new Padding(0, S(6), 0, S(6));
        _desc.ForeColor = SystemColors.GrayText;

        _header.Controls.Add(_title, 0, 0);
        _header.Controls.Add(_desc, 0, 1);
        _root.Controls.Add(_header, 0, 0);

        // Controls row
        _controlsRow.Dock = DockStyle.Top;
        _controlsRow.AutoSize = true;
        _controlsRow.WrapContents = true;
        _controlsRow.FlowDirection = FlowDirection.LeftToRight;
        _controlsRow.Margin = new Padding(0);
        _controlsRow.Padding = new Padding(0, S(6), 0, S(6));

        _injCheck.Text = "Injection Enabled";
        _injCheck.AutoSize = true;
        // Set before the CheckedChanged handler is attached so the initial value does not write
        // back to the server.
        _injCheck.Checked = _server.InjectionEnabled;
        _injCheck.Margin = new Padding(0, 0, S(10), 0);
        // Writes the server flag first, then RefreshNow; RefreshNow only re-sets Checked when it
        // differs, so this does not loop.
        _injCheck.CheckedChanged += (_, _) =>
        {
            _server.InjectionEnabled = _injCheck.Checked;
            RefreshNow();
        };

        _btnToggleQr.Text = "Hide QR";
        _btnToggleQr.AutoSize = true;
        _btnToggleQr.Padding = new Padding(S(10), S(5), S(10), S(5));
        _btnToggleQr.Margin = new Padding(0, 0, S(10), 0);
        _btnToggleQr.Click += (_, _) =>
        {
            _qrVisible = !_qrVisible;
            ApplyQrVisibility();
        };

        _btnReset.Text = "Reset Pairing…";
        _btnReset.AutoSize = true;
        _btnReset.Padding = new Padding(S(10), S(5), S(10), S(5));
        _btnReset.Margin = new Padding(0);
        _btnReset.Click += (_, _) => ResetPairingNoRestart();

        _controlsRow.Controls.Add(_injCheck);
        _controlsRow.Controls.Add(_btnToggleQr);
        _controlsRow.Controls.Add(_btnReset);
        _root.Controls.Add(_controlsRow, 0, 1);

        // QR panel (two-column layout)
        _qrPanel.Dock = DockStyle.Top;
        _qrPanel.AutoSize = true;
        _qrPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _qrPanel.ColumnCount = 2;
        _qrPanel.RowCount = 1;
        _qrPanel.Margin = new Padding(0);
        _qrPanel.Padding = new Padding(0, S(6), 0, S(12));

        _qrPanel.ColumnStyles.Clear();
        // 左列QRの幅は固定（ログ基準：240logical→DPIでスケール）
        _qrPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(240)));
        _qrPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _qrPanel.RowStyles.Clear();
        _qrPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // Square host
        _qrSquareHost.Dock = DockStyle.Top;
        _qrSquareHost.Margin = new Padding(0);
        _qrSquareHost.Padding = new Padding(0);
        _qrSquareHost.Size = new Size(S(240), S(240));
        _qrSquareHost.MinimumSize = new Size(S(200), S(200));
        // The host can be resized by layout, so the picture is re-squared each time rather than
        // once.
        _qrSquareHost.Resize += (_, _) => LayoutQrSquare();

        _qrView.SizeMode = PictureBoxSizeMode.Zoom;
        _qrView.BorderStyle = BorderStyle.FixedSingle;
        _qrView.Margin = new Padding(0);
        _qrSquareHost.Controls.Add(_qrView);

        // Description
        _qrDesc.Dock = DockStyle.Fill;
        _qrDesc.TextAlign = ContentAlignment.MiddleLeft;
        _qrDesc.Margin = new Padding(0);
        _qrDesc.Padding = new Padding(S(12), 0, 0, 0);
        _qrDesc.ForeColor = SystemColors.GrayText;
        _qrDesc.Text = "Scan this QR code with the KeyBindControl app on your iOS device to pair with this Windows helper.\r\n\r\nIf pairing fails, reset pairing and scan again.";

        _qrPanel.Controls.Add(_qrSquareHost, 0, 0);
        _qrPanel.Controls.Add(_qrDesc, 1, 0);

        _root.Controls.Add(_qrPanel, 0, 2);

        // Info group
        _infoGroup.Text = "Info";
        _infoGroup.Dock = DockStyle.Fill;
        _infoGroup.Margin = new Padding(0);
        _infoGroup.Padding = new Padding(S(10));

        _info.Multiline = true;
        _info.ReadOnly = true;
        _info.ScrollBars = ScrollBars.Vertical;
        _info.Font = new Font(FontFamily.GenericMonospace, Font.Size);
        _info.Dock = DockStyle.Fill;
        _info.MinimumSize = Size.Empty; // レイアウトサイズ優先

        _infoGroup.Controls.Add(_info);
        _root.Controls.Add(_infoGroup, 0, 3);

        // Logs group
        _logsGroup.Text = "Recent Logs";
        _logsGroup.Dock = DockStyle.Fill;
        _logsGroup.Margin = new Padding(0);
        _logsGroup.Padding = new Padding(S(10));

        var logsLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new Padding(0),
            Padding = new Padding(0),
        };
        logsLayout.ColumnStyles.Clear();
        logsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        logsLayout.RowStyles.Clear();
        logsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // text area fills
        logsLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));     // buttons

        _logs.Multiline = true;
        _logs.ReadOnly = true;
        _logs.ScrollBars = ScrollBars.Vertical;
        _logs.Font = new Font(FontFamily.GenericMonospace, Font.Size);
        _logs.Dock = DockStyle.Fill;
        _logs.MinimumSize = Size.Empty; // レイアウトサイズ優先

        _btnCopyLogs.Text = "Copy Logs";
        _btnCopyLogs.AutoSize = true;
        _btnCopyLogs.Anchor = AnchorStyles.Right;
        _btnCopyLogs.Padding = new Padding(S(10), S(5), S(10), S(5));
        _btnCopyLogs.Margin = new Padding(0, S(8), 0, 0);
        _btnCopyLogs.Click += (_, _) =>
        {
            if (!string.IsNullOrEmpty(_logs.Text)) Clipboard.SetText(_logs.Text);
        };

        var logsButtons = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 3,
            RowCount = 1,
            Margin = new Padding(0),
            Padding = new Padding(0),
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink
        };
        logsButtons.ColumnStyles.Clear();
        logsButtons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        logsButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        logsButtons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        // Overrides the Right anchor set above; in the three-column button row the copy button
        // sits left and Quit right.
        _btnCopyLogs.Anchor = AnchorStyles.Left;
        logsButtons.Controls.Add(_btnCopyLogs, 0, 0);
        // Added here before its text and sizes are set below; the settings still apply since they
        // are plain property writes on the same instance.
        logsButtons.Controls.Add(_btnQuit, 2, 0);

        logsLayout.Controls.Add(_logs, 0, 0);
        logsLayout.Controls.Add(logsButtons, 0, 1);

        _logsGroup.Controls.Add(logsLayout);
        _root.Controls.Add(_logsGroup, 0, 4);

        // Footer (Quit)
        _btnQuit.Text = "Quit";
        _btnQuit.AutoSize = true;
        _btnQuit.Anchor = AnchorStyles.Right;
        _btnQuit.Padding = new Padding(S(10), S(5), S(10), S(5));
        _btnQuit.Margin = new Padding(0, S(8), 0, 0);
        _btnQuit.Click += (_, _) => System.Windows.Forms.Application.Exit();

        // Responsive: center main content within a readable width
        _scroll.Resize += (_, _) =>
        {
            ApplyReadableWidthLayout();
            ApplyInfoLogsHeights();
        };

        // Layout depends on real client and child heights, which are only reliable once the form
        // is shown.
        Shown += (_, _) =>
        {
            ApplyReadableWidthLayout();
            ApplyInfoLogsHeights();
            LayoutQrSquare();
        };

        // Duplicates OnFormClosing: a user close only hides the form unless AllowClose is set.
        FormClosing += (_, e) =>
        {
            if (!AllowClose && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        };

        ApplyQrVisibility();
        RefreshNow();

        // Subscribed last so no update can reach the form before all controls are built;
        // unsubscribed in Dispose.
        _server.Updated += OnServerUpdated;
    }


    /// <summary>
    /// Server updates may arrive on a non-UI thread, so the refresh is marshalled with BeginInvoke.
    /// The exception is swallowed because the handle may be gone between the IsDisposed check and
    /// the call.
    /// </summary>
    private void OnServerUpdated()
    {
        if (IsDisposed) return;

        if (InvokeRequired)
        {
            try { BeginInvoke(new Action(RefreshNow)); }
            catch { }
            return;
        }

        RefreshNow();
    }
    public void RefreshNow()
    {
        // The QR bitmap is regenerated only while visible, so hiding the QR avoids rebuilding it
        // on every server update.
        if (_qrVisible)
        {
            UpdateQr(_pairing.BuildPayloadJson());
        }

        var payload = _pairing.BuildPayload();
        var injText = _server.InjectionEnabled ? "ON" : "OFF";

        _info.Text =
            $"\r\n" +
            $"Pairing:\r\n" +
            $"  host: {payload.host}\r\n" +
            $"  port: {payload.port}\r\n\r\n" +
            $"Injection:\r\n  {injText}\r\n\r\n" +
            $"Command:\r\n  received: {_server.CommandCount}\r\n";

        _logs.Text = string.Join(Environment.NewLine, _server.RecentLogs);

        // Keeps the checkbox in step when the server flag changes elsewhere; the comparison keeps
        // CheckedChanged from firing when nothing changed.
        if (_injCheck.Checked != _server.InjectionEnabled)
        {
            _injCheck.Checked = _server.InjectionEnabled;
        }
    }


    /// <summary>
    /// Hiding the panel changes the height of the top content, so the info and logs heights are
    /// recomputed after the visibility flip.
    /// </summary>
    private void ApplyQrVisibility()
    {
        _btnToggleQr.Text = _qrVisible ? "Hide QR" : "Show QR";
        _qrPanel.Visible = _qrVisible;
        ApplyReadableWidthLayout();
        ApplyInfoLogsHeights();
        RefreshNow();
    }

    /// <summary>
    /// Regenerates the secret and pushes it to the running server without restarting it. On failure
    /// the old secret stays in the server and nothing else changes.
    /// </summary>
    private void ResetPairingNoRestart()
    {
        var confirm = MessageBox.Show(
            "Reset pairing secret now?\nYou will need to scan the new QR code on your iOS device.",
            "Reset Pairing",
            MessageBoxButtons.OKCancel,
            MessageBoxIcon.Warning);

        if (confirm != DialogResult.OK) return;

        if (!_pairing.RegenerateSecret())
        {
            MessageBox.Show("Failed to reset pairing secret.", "Reset Pairing", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        _server.UpdateSecret(_pairing.SecretBase64);
        // Forces the QR visible so the new pairing code is shown and regenerated at once.
        _qrVisible = true;
        ApplyQrVisibility();

        MessageBox.Show(
            "Pairing has been reset.\nScan the updated QR code on your iOS device.",
            "Reset Pairing",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    /// <summary>
    /// Swaps the image first and disposes the old one afterwards, so the PictureBox never holds a
    /// disposed bitmap.
    /// </summary>
    private void UpdateQr(string json)
    {
        var bmp = MakeQrBitmap(json);
        var old = _qrView.Image;
        _qrView.Image = bmp;
        old?.Dispose();
    }

    private static Bitmap MakeQrBitmap(string text)
    {
        using var gen = new QRCoder.QRCodeGenerator();
        // A null text becomes an empty string so QR generation never gets null. ECC level Q;
        // GetGraphic(8) draws 8 pixels per module.
        using var data = gen.CreateQrCode(text ?? "", QRCoder.QRCodeGenerator.ECCLevel.Q);
        using var qr = new QRCoder.QRCode(data);
        return qr.GetGraphic(8);
    }

    /// Scales a logical pixel value by the current DPI.
    private int S(int logicalPx) => (int)Math.Round(logicalPx * (DeviceDpi / 96.0));

    // Mono's Windows Forms lacks Control.DeviceDpi; with AutoScaleMode.Dpi this width is the DPI.
    private new int DeviceDpi => (int)CurrentAutoScaleDimensions.Width;

    /// <summary>
    /// Width is clamped between min and max logical widths, e.g. at 96 DPI a 1000 px viewport gives
    /// 760 and a 400 px viewport gives 520, which overflows into horizontal scrolling.
    /// </summary>
    private void ApplyReadableWidthLayout()
    {
        // The scroll host has padding; compute a readable content width within its client area.
        var viewport = Math.Max(0, _scroll.ClientSize.Width - _scroll.Padding.Horizontal);
        // 〜760logical を上限に、それ以下はフルに使う
        int max = S(ContentMaxWidthLogical);
        int min = S(ContentMinWidthLogical); // 幅が狭すぎる時のマージン
        int target = Math.Min(viewport, max);
        target = Math.Max(min, target);

        _root.Width = target;

        // Center horizontally within the scroll viewport
        _root.Left = _scroll.Padding.Left + Math.Max(0, (viewport - target) / 2);

        // Wrap description to the readable root width
        _desc.MaximumSize = new Size(target, 0);

        // QR description area wraps within the remaining width after the fixed-width column
        int qrLeft = S(240); // matches ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(240)))
        _qrDesc.MaximumSize = new Size(Math.Max(0, target - qrLeft), 0);
    }

    /// <summary>
    /// Worked example at 96 DPI: with 700 available, info = min(300, 294) = 294 and logs = 406.
    /// With 400 available, info = 190 (its minimum) and logs = 230 (its minimum), which makes the
    /// root taller than the viewport and lets the scroll host scroll.
    /// </summary>
    private void ApplyInfoLogsHeights()
    {
        // Compute the height left below the top content, then allocate row sizes:
        // - Info: 42%, between 190logical and 300logical
        // - Logs: the rest, at least 230logical
        // Minimum 320logical for the combined Info+Logs.
        int viewportH = _scroll.ClientSize.Height - _scroll.Padding.Vertical;
        // Before the form has a real size the viewport can be zero or negative; the existing rows
        // are left unchanged then.
        if (viewportH <= 0) return;

        // Estimate fixed top content height using actual heights.
        var top = 0;
        top += _header.Height;
        top += _controlsRow.Height;
        top += (_qrPanel.Visible ? _qrPanel.Height : 0);

        int available = viewportH - top;
        int minTotal = S(320);
        if (available < minTotal) available = minTotal;

        int minInfo = S(190);
        int minLogs = S(230);

        int infoH = Math.Max(minInfo, Math.Min(S(300), (int)(available * 0.42)));
        int logsH = Math.Max(minLogs, available - infoH);

        _root.RowStyles[3].Height = infoH;
        _root.RowStyles[4].Height = logsH;
        // Root height is set explicitly because AutoSize is off; this is what makes the scroll
        // host scroll when content exceeds the viewport.
        _root.Height = top + infoH + logsH;
    }

    private void LayoutQrSquare()
    {
        // Keep QR a square and centered within its fixed host
        int w = _qrSquareHost.ClientSize.Width;
        int h = _qrSquareHost.ClientSize.Height;
        // Uses the smaller side so the QR stays square; a non-square host leaves the spare space
        // split evenly on both sides.
        int size = Math.Max(0, Math.Min(w, h));

        int x = (w - size) / 2;
        int y = (h - size) / 2;
        _qrView.Bounds = new Rectangle(x, y, size, size);
    }


    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!AllowClose && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _server.Updated -= OnServerUpdated;
        }
        base.Dispose(disposing);
    }
}
