/*
 * Checks device discovery two ways: the probe and the engine's list and read commands run as
 * processes against an EngineRun world, while the static Devices calls run here. For those calls
 * InTree writes Tree into a world as a tab-separated table and makes that world the current
 * directory, so every in-process case goes through InTree first. Expected lists keep the order of
 * Tree's rows.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace CurveEngine.Tests
{
    // The probe, list and read through the engine, and the device tree rules through their calls.
    public class DeviceTests
    {
        // Id, class, name, hardware ids, parent, started.
        static readonly string[][] Tree = {
            new[] { @"USB\ROOT_HUB30\4&1", "USB", "USB Root Hub (USB 3.0)", "", "", "1" },
            new[] { @"USB\VID_045E&PID_0B12\1", "USB", "USB Composite Device", "", @"USB\ROOT_HUB30\4&1", "1" },
            new[] { @"USB\VID_045E&PID_0B12&MI_00\2", "USB", "USB Input Device", "", @"USB\VID_045E&PID_0B12\1", "1" },
            new[] { @"HID\VID_045E&PID_0B12&MI_00\3", "HIDClass", "Xbox pad", "HID_DEVICE_UP:0001_U:0005", @"USB\VID_045E&PID_0B12&MI_00\2", "1" },
            new[] { @"USB\VID_045E&PID_02EA\4", "XboxComposite", "Xbox Controller", "", @"USB\ROOT_HUB30\4&1", "1" },
            new[] { @"ROOT\SYSTEM\0001", "System", "Virtual Gamepad Emulation Bus", "", "", "1" },
            new[] { @"USB\VID_045E&PID_028E\5", "XnaComposite", "Xbox 360 Controller for Windows", "", @"ROOT\SYSTEM\0001", "1" },
            new[] { @"HID\VID_054C&PID_05C4&REV_0100\6", "HIDClass", "Wireless Controller", "", @"ROOT\SYSTEM\0001", "1" },
            new[] { @"ROOT\VID_045E&PID_0B13&IG_00\7", "HIDClass", "HID-compliant game controller", "", "", "1" },
            new[] { @"HID\VID_054C&PID_0CE6&MI_03\8", "HIDClass", "DualSense Wireless Controller", "", "", "0" },
            new[] { @"HID\VID_045E&PID_07A5&MI_01\9", "HIDClass", "HID Keyboard Device", "HID_DEVICE_UP:0001_U:0006", "", "1" },
            new[] { @"HID\VID_1234&PID_5678\10", "HIDClass", "HID-compliant game controller", "", "", "1" },
            new[] { @"HID\VID_054C&PID_09CC&MI_03\11", "HIDClass", "DUALSHOCK 4 Touchpad", "", "", "1" },
            new[] { @"HID\VID_054C&PID_09CC&MI_00\12", "HIDClass", "DUALSHOCK 4 Wireless Controller", "", "", "1" },
            new[] { @"USB\VID_054C&PID_09CC&MI_01\13", "MEDIA", "DUALSHOCK 4 Wireless Controller Audio", "", "", "1" },
            new[] { @"USB\VID_8086&PID_A36D\14", "HIDClass", "Xbox Wireless Adapter Hub", "", "", "1" },
        };

        static EngineRun InTree()
        {
            EngineRun e = new EngineRun();
            // Each row becomes one line, so the root hub is written as its id, "USB", its name,
            // two empty fields and "1", joined by tabs and ended by a newline.
            e["devices"] = string.Concat(Tree.Select(l => string.Join("\t", l) + "\n"));
            Directory.SetCurrentDirectory(e.World);
            return e;
        }

        [Theory]
        [InlineData("0 0 0 0 0 0 0 0\n2 4096 0 0 0 0 0 0\n", "[0,2]")]
        [InlineData("", "[]")]
        public void TheProbePrintsTheConnectedSlots(string xinput, string printed)
        {
            using (EngineRun e = new EngineRun())
            {
                e["xinput"] = xinput;
                // The probe prints the connected slots as a JSON array: the two rows in the first
                // case start with 0 and 2, which is what gets printed, and an empty table gives
                // [].
                Process p = EngineRun.Run("mono", Path.Combine(EngineRun.Bin, "curve-controller-probe.exe"), e.World);
                Assert.Equal(printed, p.StandardOutput.ReadToEnd().Trim());
            }
        }

        [Fact]
        public void ListNamesThePadsOrWhoMayHoldThem()
        {
            using (EngineRun e = new EngineRun().Start())
            {
                Dictionary<string, object> r = e.Send("list");
                Assert.Equal("xinput:0:Xbox Controller hid:0:DualSense Wireless Controller", string.Join(" ",
                    ((object[])r["controllers"]).Cast<Dictionary<string, object>>().Select(c => c["kind"] + ":" + c["slot"] + ":" + c["name"])));
                Assert.Equal(3, r["windowsSees"]);
                Assert.Empty((object[])r["holders"]);

                // After Unplug("VID_") and with a process named steam running, list shows no
                // controllers and names steam as the holder; finally kills it even when an
                // assertion fails.
                e.Unplug("VID_");
                Process p = e.RunAs("steam");
                try
                {
                    r = e.Send("list");
                    Assert.Empty((object[])r["controllers"]);
                    Assert.Equal(new object[] { "steam" }, r["holders"]);
                }
                finally { p.Kill(); }
            }
        }

        [Fact]
        public void ReadScalesTheSticksAndTriggers()
        {
            using (EngineRun e = new EngineRun().Start())
            {
                // Trace for slot 0: stick values -32768 and 32767 come out as -1 and 1, and
                // trigger values 0 and 255 as 0 and 1.
                e["xinput"] = "0 0 0 255 -32768 32767 0 0\n";
                Dictionary<string, object> r = e.Send("read", new { slot = 0 });
                Dictionary<string, object> left = (Dictionary<string, object>)r["left"];
                Dictionary<string, object> triggers = (Dictionary<string, object>)r["triggers"];
                Assert.Equal(new double[] { -1, 1, 0, 1 }, new[] { left["x"], left["y"], triggers["left"], triggers["right"] }.Select(System.Convert.ToDouble));
                // Only slot 0 has a row, so slot 1 reads as disconnected, while a slot that is not
                // a number, or none at all, still reads the connected pad.
                Assert.Equal(false, e.Send("read", new { slot = 1 })["connected"]);
                Assert.Equal(true, e.Send("read", new { slot = "one" })["connected"]);
                Assert.Equal(true, e.Send("read")["connected"]);
            }
        }

        [Fact]
        public void PhysicalControllerPathsFindsStartedPadsWithTheirUsbParents()
        {
            using (EngineRun e = InTree())
            {
                // Expected: the started HID pad with its two USB ancestors but not the root hub,
                // then the Xbox composite and both DUALSHOCK 4 HID rows; the stopped DualSense,
                // the rows under the emulation bus, the keyboard, the audio row and the adapter
                // hub are absent.
                Assert.Equal(new[] {
                    @"HID\VID_045E&PID_0B12&MI_00\3", @"USB\VID_045E&PID_0B12&MI_00\2", @"USB\VID_045E&PID_0B12\1",
                    @"USB\VID_045E&PID_02EA\4", @"HID\VID_054C&PID_09CC&MI_03\11", @"HID\VID_054C&PID_09CC&MI_00\12",
                }, Devices.PhysicalControllerPaths());
                Assert.Null(Devices.LookupNote);

                // With only the root hub in the table nothing is found, and the note records how
                // many devices the query saw, here 1.
                e["devices"] = string.Join("\t", Tree[0]) + "\n";
                Assert.Empty(Devices.PhysicalControllerPaths());
                Assert.Equal("the query ran over 1 devices and found no controller", Devices.LookupNote);
            }
        }

        [Fact]
        public void PresentDevicesAndNamesTellTheirBranchesApart()
        {
            using (InTree())
            {
                // Only the exact-case id of a started device comes back: its lower-case copy, the
                // stopped DualSense and an id absent from the table are all dropped.
                Assert.Equal(new[] { @"USB\VID_045E&PID_02EA\4" }, Devices.PresentDevices(new[] {
                    @"usb\vid_045e&pid_02ea\4", @"USB\VID_045E&PID_02EA\4", @"HID\VID_054C&PID_0CE6&MI_03\8", @"HID\GONE\1" }));
                List<PnpDevice> all = Devices.All();
                // Names keep table order and include the pad under the emulation bus but not the
                // stopped DualSense or the keyboard; the generic game controller name appears once
                // although two rows carry it.
                Assert.Equal(new[] { "Xbox pad", "Xbox Controller", "Xbox 360 Controller for Windows", "HID-compliant game controller",
                    "DUALSHOCK 4 Touchpad", "DUALSHOCK 4 Wireless Controller" }, Devices.ControllerNames(all));
                // Only the DUALSHOCK 4 controller itself counts, not its touchpad nor the Wireless
                // Controller under the emulation bus.
                Assert.Equal(new[] { "DUALSHOCK 4 Wireless Controller" }, Devices.PlaystationNames(all));
            }
        }
    }
}
