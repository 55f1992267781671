using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace CurveEngine
{
    internal class PnpDevice
    {
        public string Id;
        public string Class;
        public string Name;
        public string HardwareIds;
        public uint DevInst;
        public bool Ok;
    }

    internal static class Devices
    {
        // SPDRP_* registry property codes for SetupDiGetDeviceRegistryProperty.
        private const uint SPDRP_DEVICEDESC  = 0;
        private const uint SPDRP_HARDWAREID  = 1;
        private const uint SPDRP_CLASS       = 7;
        private const uint SPDRP_FRIENDLYNAME= 12;
        private const int DIGCF_PRESENT = 0x2;
        private const int DIGCF_ALLCLASSES = 0x4;
        private const uint DN_STARTED = 0x8;

        // XInput version tiers: xinput1_4 (Win8+), xinput1_3 (legacy), xinput9_1_0 (Win7 fallback).
        [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
        private static extern uint Get14(uint i, ref XINPUT_STATE s);
        [DllImport("xinput1_3.dll", EntryPoint = "XInputGetState")]
        private static extern uint Get13(uint i, ref XINPUT_STATE s);
        [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState")]
        private static extern uint Get91(uint i, ref XINPUT_STATE s);

        // SetupDi* from setupapi.dll: enumerates device-information sets, reads device instance IDs / registry properties, destroys the list.
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SetupDiGetClassDevs(IntPtr guid, string enumerator, IntPtr hwnd, int flags);
        [DllImport("setupapi.dll")]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr set, int index, ref SP_DEVINFO_DATA data);
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode)]
        private static extern bool SetupDiGetDeviceInstanceId(IntPtr set, ref SP_DEVINFO_DATA data, StringBuilder id, int size, out int required);
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode)]
        private static extern bool SetupDiGetDeviceRegistryProperty(IntPtr set, ref SP_DEVINFO_DATA data, uint prop, out uint type, byte[] buf, int size, out int required);
        [DllImport("setupapi.dll")]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);

        // CM_* from cfgmgr32.dll: gets the parent devnode (to classify virtual vs physical).
        [DllImport("cfgmgr32.dll")]
        private static extern int CM_Get_Parent(out uint parent, uint devInst, uint flags);

        [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_IDW", CharSet = CharSet.Unicode)]
        private static extern int CM_Get_Device_ID(uint devInst, StringBuilder buffer, int length, uint flags);

        [DllImport("cfgmgr32.dll")]
        private static extern int CM_Get_DevNode_Status(out uint status, out uint problem, uint devInst, uint flags);

        private struct SP_DEVINFO_DATA
        {
            public int cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        public struct XINPUT_GAMEPAD
        {
            public ushort wButtons;
            public byte bLeftTrigger;
            public byte bRightTrigger;
            public short sThumbLX;
            public short sThumbLY;
            public short sThumbRX;
            public short sThumbRY;
        }

        public struct XINPUT_STATE
        {
            public uint dwPacketNumber;
            public XINPUT_GAMEPAD Gamepad;
        }

        // Tries xinput1_4 first, then 1_3, then 9_1_0, returning the result of the first one that loads.
        public static uint GetState(uint i, ref XINPUT_STATE s)
        {
            // A DLL that fails to load throws and the next one is tried. The first one that loads
            // decides the result, even when it reports no device.
            try { return Get14(i, ref s); } catch { }
            try { return Get13(i, ref s); } catch { }
            try { return Get91(i, ref s); } catch { }
            // This is returned only when none of the three DLLs could be called.
            return 1167; // DEVICE_NOT_CONNECTED
        }

        // XInput slots (0-3) that responded as a device when scanned via XInput.
        public static List<int> XInputSlots()
        {
            List<int> slots = new List<int>();
            for (uint i = 0; i < 4; i++)
            {
                XINPUT_STATE state = new XINPUT_STATE();
                // Zero is ERROR_SUCCESS. Every other code leaves the slot out.
                if (GetState(i, ref state) == 0) slots.Add((int)i);
            }
            return slots;
        }

        // Reads a registry property (e.g. friendly name, hardware IDs, class) as a cleaned-up string, or "" on failure.
        private static string Prop(IntPtr set, ref SP_DEVINFO_DATA d, uint prop)
        {
            try
            {
                uint type; int required;
                // The length read is the size the call reports. A property that does not fit in
                // 4096 bytes fails the call and yields "".
                byte[] buf = new byte[4096];
                if (!SetupDiGetDeviceRegistryProperty(set, ref d, prop, out type, buf, buf.Length, out required)) return "";
                string s = Encoding.Unicode.GetString(buf, 0, Math.Max(0, required));
                // Multi-string values become space-separated. For example, hardware IDs "A\0B\0\0"
                // become "A B".
                return s.Replace('\0', ' ').Trim();
            }
            catch { return ""; }
        }

        // Returns the full PnP device instance ID string for a devnode handle, or "" if it fails.
        public static string DeviceId(uint devInst)
        {
            StringBuilder sb = new StringBuilder(512);
            if (CM_Get_Device_ID(devInst, sb, sb.Capacity, 0) != 0) return "";
            return sb.ToString();
        }

        // Returns the parent's device instance ID string (not the handles, the strings).
        public static string ParentId(uint devInst, out uint parentInst)
        {
            parentInst = 0;
            if (CM_Get_Parent(out parentInst, devInst, 0) != 0) return "";
            return DeviceId(parentInst);
        }

        // Enumerates every present PnP device on the machine with its class, friendly name, and hardware IDs.
        public static List<PnpDevice> All()
        {
            List<PnpDevice> result = new List<PnpDevice>();
            IntPtr set = SetupDiGetClassDevs(IntPtr.Zero, null, IntPtr.Zero, DIGCF_ALLCLASSES | DIGCF_PRESENT);
            // The call can fail with either a null or an INVALID_HANDLE_VALUE result, so both are
            // checked.
            if (set == IntPtr.Zero || set == new IntPtr(-1)) return result;
            try
            {
                for (int i = 0; ; i++)
                {
                    SP_DEVINFO_DATA d = new SP_DEVINFO_DATA();
                    // cbSize must be set on every fresh struct, or the enumeration call fails.
                    d.cbSize = Marshal.SizeOf(d);
                    // The first failed call ends the scan, whether the list has run out or the
                    // call itself failed.
                    if (!SetupDiEnumDeviceInfo(set, i, ref d)) break;
                    PnpDevice p = new PnpDevice();
                    StringBuilder sb = new StringBuilder(512);
                    int req;
                    // Devices whose instance ID does not fit in 512 characters are skipped.
                    if (SetupDiGetDeviceInstanceId(set, ref d, sb, sb.Capacity, out req))
                    {
                        p.Id = sb.ToString(); p.DevInst = d.DevInst;
                        p.Class = Prop(set, ref d, SPDRP_CLASS);
                        p.Name = Prop(set, ref d, SPDRP_FRIENDLYNAME);
                        if (p.Name.Length == 0) p.Name = Prop(set, ref d, SPDRP_DEVICEDESC);
                        p.HardwareIds = Prop(set, ref d, SPDRP_HARDWAREID);
                        uint status, problem;
                        // A device counts as Ok only if the status query succeeds, it has no
                        // problem code and it is started.
                        p.Ok = CM_Get_DevNode_Status(out status, out problem, d.DevInst, 0) == 0 && problem == 0 && (status & DN_STARTED) != 0;
                        result.Add(p);
                    }
                }
            }
            finally { SetupDiDestroyDeviceInfoList(set); }
            return result;
        }

        // True if this devnode or one of its ancestors belongs to ViGEm / a virtual root device.
        public static bool IsVirtual(uint devInst)
        {
            try
            {
                uint cur = devInst;
                // This checks the node itself and at most four ancestors, stopping early at the
                // top of the tree.
                for (int i = 0; i < 5; i++)
                {
                    string id = DeviceId(cur).ToUpperInvariant();
                    if (id.Contains("VIGEM") || id.StartsWith(@"ROOT\SYSTEM")) return true;
                    uint par;
                    if (CM_Get_Parent(out par, cur, 0) != 0) break;
                    cur = par;
                }
            }
            catch { }
            return false;
        }

        // The ViGEm DS4 output reports as a stock DS4 (PID 05C4, revision 0100).
        private static readonly Regex VirtualDs4 = new Regex(@"^(USB|HID)\\VID_054C&PID_05C4&REV_0100\\", RegexOptions.IgnoreCase);

        // Known controller vendor IDs, in the USB form and the Bluetooth (VID&0002) form.
        private static readonly Regex Vendors = new Regex(
            @"VID_(054C|045E|057E|0F0D|2DC8|3537|20D6|146B|0E6F|24C6)" +
            @"|VID&0002(054C|045E|057E|0F0D|2DC8|3537|20D6|146B|0E6F|24C6)",
            RegexOptions.IgnoreCase);

        // What the device itself calls a controller.
        private static readonly Regex Kinds = new Regex(
            @"game controller|gamepad|dualsense|dualshock|wireless controller",
            RegexOptions.IgnoreCase);

        // Why the last lookup found nothing, or null when it found a controller.
        public static string LookupNote;

        // Names that read as a controller.
        private static readonly Regex NameLike = new Regex(
            @"game controller|gamepad|xbox|dualsense|dualshock|joystick|gamesir|8bitdo|scuf",
            RegexOptions.IgnoreCase);
        // Names that match the above but are not a controller, such as a USB host controller.
        private static readonly Regex NameNot = new Regex(
            @"nvm|express|storage|sata|scsi|raid|network|ethernet|audio|host controller|hub",
            RegexOptions.IgnoreCase);

        // Interfaces of a PlayStation pad that are not the pad itself.
        private static readonly Regex PsNot = new Regex(
            @"audio|speaker|microphone|headset|sound|touchpad|sensor|composite|usb input device",
            RegexOptions.IgnoreCase);

        public static List<string> PhysicalControllerPaths()
        {
            List<string> result = new List<string>();
            List<PnpDevice> all;
            try { all = All(); }
            catch (Exception e) { LookupNote = "the device query failed: " + e.Message; return result; }

            Dictionary<string, PnpDevice> byId = new Dictionary<string, PnpDevice>(StringComparer.OrdinalIgnoreCase);
            foreach (PnpDevice p in all) if (!byId.ContainsKey(p.Id)) byId[p.Id] = p;

            foreach (PnpDevice p in all)
            {
                if (!p.Ok) continue;
                bool xna = string.Equals(p.Class, "XnaComposite", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(p.Class, "XboxComposite", StringComparison.OrdinalIgnoreCase);
                // Xbox composite classes pass straight through. HID devices also need a listed
                // vendor plus one of these: an &IG_ id, a controller-like name, or HID usage page
                // 1 with usage 4 (joystick) or 5 (gamepad).
                if (!xna && !string.Equals(p.Class, "HIDClass", StringComparison.OrdinalIgnoreCase)) continue;
                if (!xna && !Vendors.IsMatch(p.Id)) continue;
                if (!xna && p.Id.IndexOf("&IG_", StringComparison.OrdinalIgnoreCase) < 0
                         && !Kinds.IsMatch(p.Name)
                         && !Regex.IsMatch(p.HardwareIds, @"UP:0001_U:000[45]", RegexOptions.IgnoreCase))
                    continue;
                if (p.Id.IndexOf("VIGEM", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                // The virtual output of ViGEmBus is a new device of a known stock type.
                if (Regex.IsMatch(p.Id, "VID_045E&PID_028E|VID_054C&PID_05C4", RegexOptions.IgnoreCase)
                    && IsVirtual(p.DevInst)) continue;
                result.Add(p.Id);

                // Also take the USB parents of the pad, up to the device node itself.
                uint cur = p.DevInst;
                // Walks up at most three USB parents. It stops at a non-USB parent or a root hub.
                for (int j = 0; j < 3; j++)
                {
                    uint par;
                    string parentId = ParentId(cur, out par);
                    if (parentId.Length == 0) break;
                    if (!parentId.StartsWith("USB", StringComparison.OrdinalIgnoreCase)) break;
                    if (parentId.IndexOf("ROOT_HUB", StringComparison.OrdinalIgnoreCase) >= 0) break;
                    result.Add(parentId);
                    // The walk continues only through interface (&MI_) or &IG_ nodes. For example,
                    // HID\…&MI_03 leads to USB\…&MI_03, then to the composite USB\VID_…&PID_…
                    // node, which is added last.
                    if (parentId.IndexOf("&MI_", StringComparison.OrdinalIgnoreCase) < 0 && parentId.IndexOf("&IG_", StringComparison.OrdinalIgnoreCase) < 0) break;
                    cur = par;
                }
            }
            List<string> deduped = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string id in result)
            {
                // Dedup is case-insensitive and keeps first-seen order. Excluded ids are still
                // marked as seen.
                if (seen.Contains(id)) continue;
                seen.Add(id);
                // Root-enumerated, root hub and ViGEm nodes are never hidden.
                if (id.StartsWith(@"ROOT\", StringComparison.OrdinalIgnoreCase)) continue;
                if (id.IndexOf("ROOT_HUB", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (id.IndexOf("VIGEM", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                deduped.Add(id);
            }
            // This is static and set on every call, so the note reflects only the latest lookup.
            LookupNote = deduped.Count > 0 ? null : "the query ran over " + all.Count + " devices and found no controller";
            return deduped;
        }

        // True when this device id is a virtual node: ViGEm's own, root-enumerated,
        // or the stock DS4 that ViGEm emulates.
        public static bool IsOurVirtualPath(string id)
        {
            // The stock-DS4 test looks at the id alone, with no ancestry check.
            return id.IndexOf("VIGEM", StringComparison.OrdinalIgnoreCase) >= 0
                || id.StartsWith(@"ROOT\", StringComparison.OrdinalIgnoreCase)
                || VirtualDs4.IsMatch(id);
        }

        // Which of the given device ids are present and running.
        public static List<string> PresentDevices(IEnumerable<string> ids)
        {
            // Duplicate ids collapse into one, ignoring case. Only running devices count as
            // present.
            HashSet<string> wanted = new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
            List<string> result = new List<string>();
            try
            {
                foreach (PnpDevice p in All())
                    if (p.Ok && wanted.Contains(p.Id)) result.Add(p.Id);
            }
            catch
            {
                // A failed query is not the same as no device, so report them all as present.
                foreach (string id in wanted) result.Add(id);
            }
            return result;
        }

        public static List<string> ControllerNames(List<PnpDevice> all)
        {
            List<string> names = new List<string>();
            foreach (PnpDevice p in all)
            {
                if (!p.Ok) continue;
                // These class comparisons are case-sensitive, unlike those in
                // PhysicalControllerPaths. Names are deduplicated by exact match.
                if (p.Class != "HIDClass" && p.Class != "XnaComposite" && p.Class != "XboxComposite" && p.Class != "MEDIA") continue;
                if (!NameLike.IsMatch(p.Name)) continue;
                if (NameNot.IsMatch(p.Name)) continue;
                if (!names.Contains(p.Name)) names.Add(p.Name);
            }
            return names;
        }

        // Names of physical PlayStation pads among the running HID devices.
        public static List<string> PlaystationNames(List<PnpDevice> all)
        {
            List<string> names = new List<string>();
            foreach (PnpDevice p in all)
            {
                if (!p.Ok || p.Class != "HIDClass") continue;
                // A device qualifies with either a PlayStation-style name or the Sony vendor id.
                // Sibling interfaces are then removed by name, and virtual ancestry is excluded.
                if (!(Regex.IsMatch(p.Name, "dualsense|dualshock|wireless controller", RegexOptions.IgnoreCase)
                      || p.Id.IndexOf("VID_054C", StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                if (PsNot.IsMatch(p.Name)) continue;
                if (IsVirtual(p.DevInst)) continue;
                if (!names.Contains(p.Name)) names.Add(p.Name);
            }
            return names;
        }

        public static bool IsElevated()
        {
            try { return new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }
    }
}
