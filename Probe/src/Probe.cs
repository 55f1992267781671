/*
 * Calls XInputGetState for controller slots 0 through 3 and prints the indices that return zero as
 * a bracketed, comma-separated list, such as "[0,2]", or "[]" when none do.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Little P/Invoke probe. The Win32 functions it uses live in system DLLs.
/// Prints "[indices]" of every connected slot.
/// </summary>
static class Probe
{
    [StructLayout(LayoutKind.Sequential)]
    struct Gamepad
    {
        public ushort buttons;
        public byte lt, rt;
        public short lx, ly, rx, ry;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct State
    {
        public uint packet;
        public Gamepad pad;
    }

    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
    static extern uint Get14(uint i, ref State s);

    [DllImport("xinput1_3.dll", EntryPoint = "XInputGetState")]
    static extern uint Get13(uint i, ref State s);

    /// <summary>
    /// Falls back to the xinput1_3.dll export only when xinput1_4.dll cannot be loaded, and any
    /// other exception reaches Main.
    /// </summary>
    static uint Get(uint i, ref State s) {
        try { return Get14(i, ref s); }
        catch (DllNotFoundException) { return Get13(i, ref s); }
    }

    static int Main() {
        string found = "";
        for (uint i = 0; i < 4; i++) {
            State st = new State();
            uint r;
            // Any exception, including neither DLL loading, becomes a nonzero result, so that slot
            // is skipped.
            try { r = Get(i, ref st); }
            catch { r = 1167; }
            if (r == 0) found += (found.Length > 0 ? "," : "") + i;
        }
        Console.WriteLine("[" + found + "]");
        return 0;
    }
}
