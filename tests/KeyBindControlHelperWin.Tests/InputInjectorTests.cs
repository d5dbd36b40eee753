using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

public class InputInjectorTests
{
    [Fact]
    public void CtrlShiftAPressesModifiersAroundTheKeyAndReleasesThemInReverse()
    {
        var inputs = InputInjector.BuildInputs(Keys.Control | Keys.Shift | Keys.A);

        Assert.All(inputs, i => Assert.Equal(InputInjector.INPUT_KEYBOARD, i.type));
        Assert.Equal(
            new[] { (0x11, 0u), (0x10, 0u), (0x41, 0u), (0x41, 2u), (0x10, 2u), (0x11, 2u) },
            inputs.Select(i => ((int)i.u.ki.wVk, i.u.ki.dwFlags)).ToArray());
    }

    [Fact]
    public void InputHasWindowsSize()
    {
        Assert.Equal(IntPtr.Size == 8 ? 40 : 28, Marshal.SizeOf(typeof(InputInjector.INPUT)));
    }
}
