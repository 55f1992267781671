/*
 * Checks HidHide handling through the engine's cloakState and uncloak commands and through the
 * static HidHide methods called here. The driver state is a text file in the world with an active
 * line, an inverse line and one app or device line per entry, read back to see what was written.
 * Hidden stands for hiding left on for one device with one other program whitelisted.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace CurveEngine.Tests
{
    // The HidHide commands through the engine, and HidHide's rules through its own calls.
    public class HidHideTests
    {
        const string Hidden = "active yes\ninverse no\napp /other/program\ndevice HID\\VID_045E&PID_0B12&IG_00\\7&2C3D4E5F&0&0000\n";

        [Theory]
        [InlineData(Hidden, true)]
        [InlineData("active no\ninverse no\ndevice HID\\X\n", false)]
        [InlineData(null, false)]
        public void CloakStateSaysWhetherTheDriverHides(string state, bool cloaked)
        {
            using (EngineRun e = new EngineRun().Start())
            {
                // Active yes counts as cloaked; active no or no state file both give false, and
                // the command still succeeds.
                e["hidhide"] = state;
                Dictionary<string, object> r = e.Send("cloakState");
                Assert.Equal(true, r["ok"]);
                Assert.Equal(cloaked, r["cloaked"]);
            }
        }

        [Fact]
        public void UncloakTurnsHidingOffAndKeepsTheWhitelist()
        {
            using (EngineRun e = new EngineRun().Start())
            {
                e["hidhide"] = Hidden;
                // Uncloak sets active to no and drops every device line but keeps the app lines in
                // order.
                Assert.Equal(true, e.Send("uncloak")["ok"]);
                Assert.Equal("active no\ninverse no\napp /other/program\n", e["hidhide"]);
            }
        }

        [Theory]
        [InlineData(null, "the HidHide driver is installed but not running")]
        [InlineData("busy\n", "another program is using HidHide")]
        public void UncloakSaysWhyTheDriverCannotBeReached(string state, string error)
        {
            using (EngineRun e = new EngineRun().Start())
            {
                // No state file means installed but not running, while a file holding only busy
                // means another program has the driver; StartsWith allows more text after the
                // reason.
                e["hidhide"] = state;
                Dictionary<string, object> r = e.Send("uncloak");
                Assert.Equal(false, r["ok"]);
                Assert.StartsWith(error, (string)r["error"]);
            }
        }

        [Fact]
        public void TheEngineClearsWhatADeadEngineLeftHidden()
        {
            using (EngineRun e = new EngineRun())
            {
                // The state is written before Start, so clearing it is part of startup, not of any
                // command.
                e["hidhide"] = Hidden;
                e.Start();
                Assert.Equal("active no\ninverse no\napp /other/program\n", e["hidhide"]);
            }
        }

        [Fact]
        public void HideMergesTheWhitelistAndTurnsHidingOn()
        {
            using (EngineRun e = new EngineRun())
            {
                // Worked merge: the whitelist holds /other/program and /bin/a.exe, Hide brings
                // a.exe, b.exe and b.exe again, and the result keeps the existing order and adds
                // b.exe once; devices are replaced, active turns on and inverse off.
                e["hidhide"] = "active no\ninverse yes\napp /other/program\napp /bin/a.exe\n";
                Directory.SetCurrentDirectory(e.World);
                HidHideResult r = HidHide.Hide(new string[] { "/bin/a.exe", "/bin/b.exe", "/bin/b.exe" }, new string[] { "HID\\A", "USB\\B" });
                Assert.True(r.Ok);
                HidHideResult s = HidHide.Status();
                Assert.True(s.Active);
                Assert.False(s.Inverse);
                Assert.Equal(new string[] { "/other/program", "/bin/a.exe", "/bin/b.exe" }, s.Apps);
                Assert.Equal(new string[] { "HID\\A", "USB\\B" }, s.Devices);

                // An empty Hide clears the devices but leaves all three whitelist entries.
                Assert.True(HidHide.Hide(new string[0], new string[0]).Ok);
                Assert.Empty(HidHide.Status().Devices);
                Assert.Equal(3, HidHide.Status().Apps.Count);
            }
        }

        [Fact]
        public void HideThatDoesNotTakeEffectListsTheFailedWrites()
        {
            using (EngineRun e = new EngineRun())
            {
                // A folder in the state file's place can be opened but not written.
                e["hidhide"] = null;
                Directory.CreateDirectory(Path.Combine(e.World, "hidhide"));
                Directory.SetCurrentDirectory(e.World);
                HidHideResult r = HidHide.Hide(new string[] { "/bin/a.exe" }, new string[] { "HID\\A" });
                Assert.False(r.Ok);
                // Each failed write adds its step and code to the error in order; the final mode
                // step has no code.
                Assert.Equal("whitelist failed (5), device list failed (5), enabling failed (5), mode failed", r.Error);
            }
        }

        [Fact]
        public void StatusTellsANotRunningDriverFromABusyOne()
        {
            using (EngineRun e = new EngineRun())
            {
                Directory.SetCurrentDirectory(e.World);
                e["hidhide"] = null;
                HidHideResult r = HidHide.Status();
                // A missing file and a busy one set different flags, and neither is Ok.
                Assert.True(r.NotRunning && !r.Exclusive && !r.Ok);
                e["hidhide"] = "busy\n";
                r = HidHide.Status();
                Assert.True(r.Exclusive && !r.NotRunning && !r.Ok);
            }
        }
    }
}
