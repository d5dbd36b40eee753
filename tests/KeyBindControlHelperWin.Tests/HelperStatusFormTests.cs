using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class HelperStatusFormTests
{
    private static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    [Fact]
    public void WindowFollowsTheServer()
    {
        var secretFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "secret.txt");
        var pairing = new PairingManager(secretFile, 8765);
        using var server = TestClient.StartServer(pairing.SecretBase64, out var port);
        using var form = new HelperStatusForm(server, pairing);
        form.Show();
        var controls = All(form).ToList();

        var injection = controls.OfType<CheckBox>().Single(c => c.Text == "Injection Enabled");
        injection.Checked = true;
        Assert.True(server.InjectionEnabled);
        // Switched off on the server side, so no SendInput runs and the box must follow.
        server.InjectionEnabled = false;

        Assert.Equal(200, TestClient.Send(port, pairing.SecretBase64).Status);
        form.RefreshNow();
        var info = controls.OfType<GroupBox>().Single(g => g.Text == "Info").Controls.OfType<TextBox>().Single();
        Assert.Contains("received: 1", info.Text);
        Assert.False(injection.Checked);

        var toggle = controls.OfType<Button>().Single(b => b.Text == "Hide QR");
        var qrPanel = controls.OfType<PictureBox>().Single().Parent.Parent;
        toggle.PerformClick();
        Assert.Equal("Show QR", toggle.Text);
        Assert.False(qrPanel.Visible);

        Directory.Delete(Path.GetDirectoryName(secretFile), true);
    }

    [Fact]
    public void UserCloseHidesAndAllowCloseCloses()
    {
        using var server = new HelperServer(8765, TestClient.NewSecret());
        var form = new HelperStatusForm(server, new PairingManager(Path.GetTempFileName(), 8765));
        form.Show();
        form.Close();
        Assert.False(form.Visible);
        Assert.False(form.IsDisposed);

        form.AllowClose = true;
        form.Close();
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void ContentKeepsAReadableWidth()
    {
        using var server = new HelperServer(8765, TestClient.NewSecret());
        using var form = new HelperStatusForm(server, new PairingManager(Path.GetTempFileName(), 8765));
        form.Show();
        var scroll = (ScrollableControl)form.Controls[0];
        var root = scroll.Controls[0];

        form.Width = 1400;
        Assert.True(root.Width < scroll.ClientSize.Width - scroll.Padding.Horizontal);
        Assert.InRange(root.Left - (scroll.ClientSize.Width - root.Right), -1, 1);

        form.Width = form.MinimumSize.Width;
        Assert.True(root.Right > scroll.ClientSize.Width);
        Assert.True(scroll.HorizontalScroll.Visible);
    }
}
