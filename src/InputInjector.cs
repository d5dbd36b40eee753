using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// Presses a key combination on Windows through user32's SendInput.
/// </summary>
internal static class InputInjector
{
    internal const uint INPUT_KEYBOARD = 1;
    internal const uint KEYEVENTF_KEYUP = 0x0002;

    [StructLayout(LayoutKind.Sequential)]
    internal struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    /// MOUSEINPUT is the union's largest member, so it sets sizeof(INPUT), which SendInput checks.
    [StructLayout(LayoutKind.Explicit)]
    internal struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct INPUT
    {
        public uint type;
        public InputUnion u;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    /// <summary>
    /// Sends the keys in one SendInput call; false when fewer inputs were taken than sent, with
    /// Marshal.GetLastWin32Error() telling why.
    /// </summary>
    public static bool Send(Keys keys)
    {
        var inputs = BuildInputs(keys);
        return SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(INPUT))) == inputs.Length;
    }

    /// Modifiers down, the key down and up, then the modifiers up in reverse order.
    internal static INPUT[] BuildInputs(Keys keys)
    {
        var modifiers = new List<Keys>();
        if ((keys & Keys.Control) != 0) modifiers.Add(Keys.ControlKey);
        if ((keys & Keys.Shift) != 0) modifiers.Add(Keys.ShiftKey);
        if ((keys & Keys.Alt) != 0) modifiers.Add(Keys.Menu);

        var inputs = new List<INPUT>();
        foreach (var m in modifiers) inputs.Add(Key(m, 0));
        inputs.Add(Key(keys & Keys.KeyCode, 0));
        inputs.Add(Key(keys & Keys.KeyCode, KEYEVENTF_KEYUP));
        for (int i = modifiers.Count - 1; i >= 0; i--) inputs.Add(Key(modifiers[i], KEYEVENTF_KEYUP));
        return inputs.ToArray();
    }

    private static INPUT Key(Keys vk, uint flags) =>
        new INPUT { type = INPUT_KEYBOARD, u = new InputUnion { ki = new KEYBDINPUT { wVk = (ushort)vk, dwFlags = flags } } };
}
