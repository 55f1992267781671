/*
 * Checks starting, stopping, updating and toggling the curve through the engine. A started curve
 * runs a separate loop process that EngineRun.Loop finds, and every setting the engine hands it
 * shows up in the engine log as JSON with string values, which is how these cases see what the
 * loop got. Hiding goes through the HidHide state file, which is read back to see what was hidden.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace CurveEngine.Tests
{
    // The curve's commands through the engine and the loop stand-in.
    public class LoopTests
    {
        static Dictionary<string, object> Opts(bool hide)
        {
            // A new dictionary is filled from the shared Curve so that setting hideReal does not
            // alter Curve for other cases; only top-level entries are copied, nested ones stay
            // shared.
            Dictionary<string, object> o = new Dictionary<string, object>((Dictionary<string, object>)EngineRun.Curve);
            o["hideReal"] = hide;
            return o;
        }

        [Fact]
        public void StartHidesThePadsAndHandsTheLoopEverySetting()
        {
            using (EngineRun e = new EngineRun().Start())
            {
                Assert.Equal(true, e.Send("start", EngineRun.Curve)["ok"]);
                Dictionary<string, object> s = e.Send("status");
                Assert.Equal(true, s["running"]);
                // The saved target auto shows in status as x360, while engine.json keeps auto.
                Assert.Equal("x360", s["target"]);
                Assert.Equal(true, s["hiding"]);
                Assert.Equal(6, ((object[])s["hiddenDevices"]).Length);
                // Hiding turns active on, lists the pad's HID id as a device and whitelists both
                // the loop and the engine, so they still see the pads they hid.
                Assert.Contains("active yes\n", e["hidhide"]);
                Assert.Contains("device " + EngineRun.XboxHid + "\n", e["hidhide"]);
                Assert.Contains("app " + EngineRun.Bin + "/curve-controller-loop.exe\n", e["hidhide"]);
                Assert.Contains("app " + EngineRun.Bin + "/curve-controller-engine\n", e["hidhide"]);
                // The id is stored JSON-escaped, so each backslash is doubled in the file.
                Assert.Contains(EngineRun.XboxHid.Replace(@"\", @"\\"), e.DataFile("known-pads.json"));
                Assert.Contains("\"lastStart\":{\"target\":\"auto\",\"exponent\":1.5", e.DataFile("engine.json"));
                // The loop gets flat string settings: top-level ones as they are, stick ones with
                // l. or r. prefixes, and curve points as one comma-separated list with four
                // decimals each.
                Assert.Contains("\"exponent\":\"1.5\",\"deadzone\":\"0.05\"", e.Log);
                Assert.Contains("\"l.amount\":\"2\",\"l.points\":\"0.0000,0.0000,0.5000,0.3000,1.0000,1.0000\",\"r.deadzone\":\"0.1\"", e.Log);
            }
        }

        [Fact]
        public void StartWithoutHideRealHidesNothing()
        {
            using (EngineRun e = new EngineRun().Start())
            {
                Assert.Equal(true, e.Send("start", Opts(false))["ok"]);
                Assert.Equal(false, e.Send("status")["hiding"]);
                // Without hideReal nothing is hidden and the state stays inactive.
                Assert.StartsWith("active no\n", e["hidhide"]);
            }
        }

        [Theory]
        [InlineData("opts", "no options")]
        [InlineData("pad", "Not started, so nothing doubles: no physical controller was found to hide - the query ran over 2 devices")]
        [InlineData("bus", "The ViGEmBus driver is installed but not running.")]
        [InlineData("Nefarius.ViGEm.Client.dll", "vigem_missing")]
        [InlineData("curve-controller-loop.exe", "the controller loop is missing from this build")]
        [InlineData("whitelist", "Not started, so nothing doubles: whitelist failed (122)")]
        public void AStartThatCannotRunSaysWhyAndHidesNothing(string missing, string error)
        {
            using (EngineRun e = new EngineRun())
            {
                // Each case breaks one thing before Start: no devices, a bus-off flag, a file
                // missing from the bin folder, no options, or a whitelist too long to read; every
                // time start fails, nothing runs and hiding stays off.
                if (missing == "pad") e.Unplug("VID_");
                if (missing == "bus") e["bus-off"] = "";
                // A whitelist longer than the 16 KB read buffer.
                string others = string.Concat(Enumerable.Range(0, 100).Select(i => "app /other/" + new string('x', 90) + i + "\n"));
                if (missing == "whitelist") e["hidhide"] = "active no\ninverse no\n" + others;
                if (missing.EndsWith(".exe") || missing.EndsWith(".dll"))
                {
                    // A fresh bin folder gets every file of the real one except the one named, so
                    // the engine runs from a build lacking just that file.
                    e.BinDir = EngineRun.Temp();
                    foreach (string f in Directory.GetFiles(EngineRun.Bin))
                        if (Path.GetFileName(f) != missing) File.Copy(f, Path.Combine(e.BinDir, Path.GetFileName(f)));
                }
                Dictionary<string, object> r = e.Start().Send("start", missing == "opts" ? null : EngineRun.Curve);
                Assert.Equal(false, r["ok"]);
                Assert.StartsWith(error, (string)r["error"]);
                Assert.Equal(false, e.Send("status")["running"]);
                Assert.StartsWith("active no\n", e["hidhide"]);
                // When the whitelist cannot be read, the state file is left exactly as it was,
                // long whitelist included.
                if (missing == "whitelist") Assert.Equal("active no\ninverse no\n" + others, e["hidhide"]);
            }
        }

        [Fact]
        public void StopEndsTheLoopAndClearsHiding()
        {
            using (EngineRun e = new EngineRun().Start())
            {
                e.Send("start", EngineRun.Curve);
                Assert.NotNull(EngineRun.Loop());
                Assert.Equal(true, e.Send("stop")["ok"]);
                // The loop's end is polled for with Until rather than checked once right after the
                // reply.
                Assert.True(EngineRun.Until(() => EngineRun.Loop() == null));
                Assert.DoesNotContain("device", e["hidhide"]);
                Assert.StartsWith("active no\n", e["hidhide"]);
            }
        }

        [Fact]
        public void UpdateReachesTheLoopAndTheSavedCurve()
        {
            using (EngineRun e = new EngineRun().Start())
            {
                e.Send("start", Opts(false));
                // Worked update: exponent 2 reaches the loop as "2" and the left exponent 3 as
                // l.amount "3", only those two values are sent, and engine.json keeps both for the
                // next start.
                Assert.Equal(true, e.Send("update", new { exponent = 2, left = new { exponent = 3 } })["ok"]);
                Assert.True(EngineRun.Until(() => e.Log.Contains("{\"applied\":{\"exponent\":\"2\",\"l.amount\":\"3\"}}")));
                Assert.Contains("\"left\":{\"exponent\":3}", e.DataFile("engine.json"));
                Assert.Contains("\"target\":\"auto\",\"exponent\":2,", e.DataFile("engine.json"));
                e.Send("stop");
                Assert.Equal("not running", e.Send("update", new { exponent = 2 })["error"]);
            }
        }

        [Fact]
        public void ToggleAndTheHotkeyFlipBypassWhileRunningAndStartTheSavedCurveWhenStopped()
        {
            using (EngineRun e = new EngineRun().Start())
            {
                e.Send("start", Opts(false));
                // While running, toggle turns the curve off through bypass: reply and event say on
                // false, status says bypass true, and the loop gets bypass "1"; the hotkey then
                // flips it back with bypass "0".
                Assert.Equal(false, e.Send("toggle")["on"]);
                Assert.Equal(false, e.Event("bypass")["on"]);
                Assert.Equal(true, e.Send("status")["bypass"]);
                e["hotkey"] = "";
                Assert.Equal(true, e.Event("hotkey")["on"]);
                Assert.Equal(false, e.Send("status")["bypass"]);
                Assert.True(EngineRun.Until(() => e.Log.Contains("\"bypass\":\"0\"")));
                Assert.Contains("{\"applied\":{\"bypass\":\"1\"}}", e.Log);

                e.Send("stop");
                // Once stopped, toggle starts the saved curve instead, and a started event
                // follows.
                Assert.Equal(true, e.Send("toggle")["on"]);
                Assert.Equal(true, e.Event("started")["ok"]);
                Assert.Equal(true, e.Send("status")["running"]);
            }
        }

        [Fact]
        public void PadModeStopsTheCurveAndTheToggleThenDoesNothing()
        {
            using (EngineRun e = new EngineRun().Start())
            {
                e.Send("start", Opts(false));
                // Pad mode stops a running curve, and while it is on, toggle starts nothing and no
                // started event comes within half a second.
                e.Send("setPadMode", new { on = true });
                Assert.Equal(false, e.Send("status")["running"]);
                Assert.Equal(false, e.Send("toggle")["on"]);
                Assert.Equal(false, e.Send("status")["running"]);
                Assert.Null(e.Event("started", null, 500));
            }
        }

        [Fact]
        public void TheLogShowsItsTailAndTheButtonTrace()
        {
            using (EngineRun e = new EngineRun().Start())
            {
                e.Send("start", Opts(false));
                // The buttons 0x1100 are logged as A+LB, a right trigger of 200 as RT, and an
                // all-zero row as nothing held.
                e["xinput"] = "0 0x1100 0 0 0 0 0 0\n";
                Assert.True(EngineRun.Until(() => ((string)e.Send("log")["text"]).Contains(" ms: A+LB\n")));
                e["xinput"] = "0 0 0 200 0 0 0 0\n";
                string text = null;
                Assert.True(EngineRun.Until(() => (text = (string)e.Send("log")["text"]).Contains(" ms): RT\n")));
                e["xinput"] = "0 0 0 0 0 0 0 0\n";
                Assert.True(EngineRun.Until(() => (text = (string)e.Send("log")["text"]).Contains(" ms): nothing held\n")));
                Assert.Contains("engine start", text);
                // The trace lists changes oldest first, timed from the curve's start, and later
                // lines also show a +N ms offset.
                Assert.Matches(@"button changes, newest last \(time since the curve started\):\n\d+ ms: A\+LB\n\d+ ms \(\+\d+ ms\): RT\n", text);
            }
        }
    }
}
