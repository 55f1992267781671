/*
 * Drives the HidHide driver through its control device. Each public operation opens a handle with
 * Open, sends buffered DeviceIoControl requests, and closes the handle in a finally block. Lists
 * travel as UTF-16 multi-strings built by ToMultiSz and parsed by FromMultiSz, and flags travel as
 * a single byte. Status reads the active flag, the application whitelist, the device list and the
 * inverse flag. Unhide switches hiding off and empties the device list. Hide merges application
 * paths, converted by ToNtPath, into the existing whitelist, then writes the devices, clears the
 * inverse flag, activates, and reads the flag back.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace CurveEngine
{
    // Talks to the HidHide driver directly.
    internal static class HidHide
    {
        private const string DEVICE_PATH = @"\\.\HidHide";
        /// <summary>
        /// Ctl places this device type in the top 16 bits of every control code. Each get/set pair
        /// uses an even function number to read and the next odd one to write.
        /// </summary>
        private const uint HID_HIDE_DEVICE_TYPE = 0x8001;
        private static readonly uint IOCTL_GET_WHITELIST = Ctl(0x800);
        private static readonly uint IOCTL_SET_WHITELIST = Ctl(0x801);
        private static readonly uint IOCTL_GET_BLACKLIST = Ctl(0x802);
        private static readonly uint IOCTL_SET_BLACKLIST = Ctl(0x803);
        private static readonly uint IOCTL_GET_ACTIVE = Ctl(0x804);
        private static readonly uint IOCTL_SET_ACTIVE = Ctl(0x805);
        private static readonly uint IOCTL_GET_WLINVERSE = Ctl(0x806);
        private static readonly uint IOCTL_SET_WLINVERSE = Ctl(0x807);

        /// <summary>
        /// This is INVALID_HANDLE_VALUE, which CreateFile returns when Open fails.
        /// </summary>
        private static readonly IntPtr INVALID = new IntPtr(-1);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateFile(string name, uint access, uint share, IntPtr sec, uint disposition, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(IntPtr h, uint code, byte[] inBuf, int inSize, byte[] outBuf, int outSize, out int returned, IntPtr overlapped);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr h);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int QueryDosDevice(string name, StringBuilder target, int max);

        /// <summary>
        /// Builds a Windows CTL_CODE with METHOD_BUFFERED (0) and read access. For example, fn 0x800
        /// gives 0x80010000 | 0x4000 | 0x2000 = 0x80016000.
        /// </summary>
        private static uint Ctl(uint fn) { return (HID_HIDE_DEVICE_TYPE << 16) | (1u << 14) /*FILE_READ_ACCESS*/ | (fn << 2); }

        public static bool IsInstalled()
        {
            try { return System.IO.File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\System32\drivers\HidHide.sys"); }
            catch { return false; }
        }

        // A multi-string: entries separated by a NUL, ended by an empty entry.
        private static byte[] ToMultiSz(IEnumerable<string> values)
        {
            // For { "A", "B" } the string built is "A\0B\0\0", which is 10 bytes in UTF-16. Null
            // and empty values are skipped.
            StringBuilder sb = new StringBuilder();
            bool any = false;
            foreach (string v in values)
            {
                if (string.IsNullOrEmpty(v)) continue;
                sb.Append(v); sb.Append('\0'); any = true;
            }
            // With no usable values the result is "\0\0", so an empty list still arrives with its
            // terminating empty entry.
            if (!any) sb.Append('\0');
            sb.Append('\0');
            return Encoding.Unicode.GetBytes(sb.ToString());
        }

        private static List<string> FromMultiSz(byte[] buf, int length)
        {
            List<string> result = new List<string>();
            if (buf == null || length <= 0) return result;
            // Splitting on NUL gives empty parts for the terminator and any zero padding, and
            // these are dropped. A null buffer or a non-positive length returns an empty list.
            string all = Encoding.Unicode.GetString(buf, 0, length);
            foreach (string part in all.Split('\0'))
                if (part.Length > 0) result.Add(part);
            return result;
        }

        public static string ToNtPath(string dosPath)
        {
            try
            {
                // Inputs shorter than three characters, and paths that already start with
                // \Device\, are returned unchanged.
                if (string.IsNullOrEmpty(dosPath) || dosPath.Length < 3) return dosPath;
                if (dosPath.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase)) return dosPath;
                StringBuilder target = new StringBuilder(512);
                // The first two characters are taken as a drive such as "C:". QueryDosDevice maps
                // it to a target like \Device\HarddiskVolume3, and the rest of the path is
                // appended to that target. If the lookup fails, the DOS path is returned as given.
                if (QueryDosDevice(dosPath.Substring(0, 2), target, target.Capacity) == 0) return dosPath;
                return target.ToString() + dosPath.Substring(2);
            }
            catch { return dosPath; }
        }

        private static IntPtr Open()
        {
            // The handle is opened for read and write with shared read and write, and only if the
            // device already exists. On failure the last Win32 error is set for the caller to
            // read.
            return CreateFile(DEVICE_PATH, 0xC0000000 /*GENERIC_READ|WRITE*/, 0x3 /*share rw*/, IntPtr.Zero, 3 /*OPEN_EXISTING*/, 0, IntPtr.Zero);
        }

        private static bool Send(IntPtr h, uint code, byte[] input)
        {
            int returned;
            // No output buffer is passed. A null input is sent with size 0.
            return DeviceIoControl(h, code, input, input == null ? 0 : input.Length, null, 0, out returned, IntPtr.Zero);
        }

        private static byte[] Receive(IntPtr h, uint code, int size, out int got)
        {
            // Callers size the buffer at 1 byte for a flag and 16 KiB for a list.
            byte[] buf = new byte[size];
            // A failed read yields null with got = 0, which Status reads as an empty list or a
            // false flag. This includes a list longer than the buffer.
            if (!DeviceIoControl(h, code, null, 0, buf, size, out got, IntPtr.Zero)) { got = 0; return null; }
            return buf;
        }

        private static HidHideResult OpenFailed(int err)
        {
            // ERROR_ACCESS_DENIED means another program holds HidHide open exclusively;
            // any other failure means the driver is not running.
            bool ours = err == 5 /*ERROR_ACCESS_DENIED*/;
            HidHideResult r = new HidHideResult();
            r.Ok = false;
            r.Exclusive = ours;
            r.NotRunning = !ours;
            r.Error = ours
                ? "another program is using HidHide. Close the HidHide Configuration Client, DS4Windows or reWASD and try again."
                : "the HidHide driver is installed but not running. Restart Windows (Restart, not shut down) and turn the curve on again.";
            return r;
        }

        public static HidHideResult Status()
        {
            IntPtr h = Open();
            // The error is read right after Open, before any other native call can overwrite it.
            if (h == INVALID) return OpenFailed(Marshal.GetLastWin32Error());
            try
            {
                // Ok only records that the handle opened. Failed reads below show up as empty
                // lists or false flags, not as an error.
                HidHideResult r = new HidHideResult(); r.Ok = true;
                int got;
                byte[] active = Receive(h, IOCTL_GET_ACTIVE, 1, out got);
                r.Active = active != null && got > 0 && active[0] != 0;
                byte[] wl = Receive(h, IOCTL_GET_WHITELIST, 16 * 1024, out got);
                r.Apps = FromMultiSz(wl, got);
                byte[] bl = Receive(h, IOCTL_GET_BLACKLIST, 16 * 1024, out got);
                r.Devices = FromMultiSz(bl, got);
                byte[] inv = Receive(h, IOCTL_GET_WLINVERSE, 1, out got);
                r.Inverse = inv != null && got > 0 && inv[0] != 0;
                return r;
            }
            finally { CloseHandle(h); }
        }

        // Back to nothing hidden.
        public static HidHideResult Unhide()
        {
            IntPtr h = Open();
            if (h == INVALID) return OpenFailed(Marshal.GetLastWin32Error());
            try
            {
                // Both writes run even if the first one fails, and Ok requires both to succeed.
                bool disabled = Send(h, IOCTL_SET_ACTIVE, new byte[] { 0 });
                bool cleared = Send(h, IOCTL_SET_BLACKLIST, ToMultiSz(new string[0]));
                HidHideResult r = new HidHideResult();
                r.Ok = disabled && cleared;
                if (!r.Ok) r.Error = "unhide failed (active " + disabled + ", list " + cleared + ")";
                return r;
            }
            finally { CloseHandle(h); }
        }

        // Hide the physical controller.
        //
        // Order: put us in the whitelist first, then write the device list,
        // then set the whitelist mode, then activate.
        public static HidHideResult Hide(IEnumerable<string> apps, IEnumerable<string> devices)
        {
            IntPtr h = Open();
            if (h == INVALID) return OpenFailed(Marshal.GetLastWin32Error());
            try
            {
                // Read, add, write back. HidHide keeps whatever else it was given.
                int got;
                byte[] existingBytes = Receive(h, IOCTL_GET_WHITELIST, 16 * 1024, out got);
                // The read error is captured immediately, so a failure is reported with its own
                // code.
                int eWl = existingBytes == null ? Marshal.GetLastWin32Error() : 0;
                List<string> wl = FromMultiSz(existingBytes, got);
                foreach (string app in apps)
                {
                    string nt = ToNtPath(app);
                    // List.Contains compares with ordinal, case-sensitive equality. A path that
                    // differs only in letter case is therefore added as a second entry.
                    if (!wl.Contains(nt)) wl.Add(nt);
                }
                // A whitelist that could not be read is not written back, since that would erase
                // the other programs' entries.
                bool gotWl = existingBytes != null && Send(h, IOCTL_SET_WHITELIST, ToMultiSz(wl));
                // If the read failed, eWl keeps the read error because no write was attempted.
                if (!gotWl && existingBytes != null) eWl = Marshal.GetLastWin32Error();
                bool gotBl = Send(h, IOCTL_SET_BLACKLIST, ToMultiSz(devices));
                int eBl = gotBl ? 0 : Marshal.GetLastWin32Error();
                // Writing 0 clears the inverse flag. A failure here is listed in Error but does
                // not by itself make Ok false.
                bool inv = Send(h, IOCTL_SET_WLINVERSE, new byte[] { 0 });
                bool act = Send(h, IOCTL_SET_ACTIVE, new byte[] { 1 });
                int eAct = act ? 0 : Marshal.GetLastWin32Error();

                // Reading it back is the only proof.
                byte[] readBack = Receive(h, IOCTL_GET_ACTIVE, 1, out got);
                bool on = readBack != null && got > 0 && readBack[0] != 0;

                HidHideResult r = new HidHideResult();
                // Ok needs the read-back flag and both lists written, since hiding without them
                // leaves the pad seen or the loop blind. The failed writes are reported then.
                r.Ok = on && gotWl && gotBl;
                r.Active = on;
                if (!r.Ok)
                {
                    List<string> why = new List<string>();
                    if (!gotWl) why.Add("whitelist failed (" + eWl + ")");
                    if (!gotBl) why.Add("device list failed (" + eBl + ")");
                    if (!act) why.Add("enabling failed (" + eAct + ")");
                    if (!inv) why.Add("mode failed");
                    r.Error = why.Count > 0 ? string.Join(", ", why.ToArray()) : "hiding did not take effect";
                }
                return r;
            }
            finally { CloseHandle(h); }
        }
    }
}
