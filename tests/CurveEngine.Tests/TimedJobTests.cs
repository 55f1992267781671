/*
 * Checks work the engine does by itself after a command or at startup: fixSlot, starting at boot,
 * restarting a dead loop, putting back hiding that something else cleared, following a pad to a
 * new device id, and counting visible slots. World files are changed while the engine runs, and
 * the cases wait for its pushed events, so each step depends on the engine noticing a change
 * rather than on a reply.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace CurveEngine.Tests
{
    // The jobs that run on the engine's own timers and threads.
    public class TimedJobTests
    {
        [Fact]
        public void FixSlotRestartsOnceThePadIsGoneAndIsDoneWhenItIsBack()
        {
            using (EngineRun e = new EngineRun())
            {
                // With the 054C rows removed, the 045E pad is the only physical one.
                e.Unplug("054C");
                string devices = e["devices"];
                Assert.Equal("the curve is not on", e.Start().Send("fixSlot")["error"]);
                e.Send("start", EngineRun.Curve);
                // After start the engine's pad reports second, the order fixSlot exists to change.
                Assert.True(EngineRun.Until(() => "second".Equals(e.Send("status")["slotOrder"])));
                Assert.Equal(true, e.Send("fixSlot")["ok"]);
                Assert.NotNull(e.Event("slotfix", m => m["step"].Equals("stopping")));
                Assert.Equal("already running", e.Send("fixSlot")["error"]);
                Assert.NotNull(e.Event("slotfix", m => m["step"].Equals("unplug")));
                // Removing the 045E rows is what moves fixSlot from its unplug step to plugin.
                e.Unplug("045E");
                Assert.NotNull(e.Event("slotfix", m => m["step"].Equals("plugin")));
                e["devices"] = devices;
                // The engine's pad now holds slot 0, so the real one comes back in slot 1.
                e["xinput"] = "1 0 0 0 0 0 0 0\n";
                Assert.Equal("first", e.Event("slotfix", m => m["step"].Equals("done"))["order"]);
                Assert.Equal("first", e.Send("status")["slotOrder"]);
            }
        }

        [Fact]
        public void TheSavedCurveStartsByItselfAtBoot()
        {
            using (EngineRun e = new EngineRun())
            {
                File.WriteAllText(Path.Combine(e.Data, "engine.json"), "{\"autoStart\":true,\"lastStart\":{\"hideReal\":true}}");
                // The pad comes a little after the engine, as it can after logon.
                string devices = e["devices"], xinput = e["xinput"];
                e.Unplug("VID_");
                e.Start();
                e["devices"] = devices;
                e["xinput"] = xinput;
                // The started event carries auto true, and the saved hideReal turns hiding on.
                Assert.Equal(true, e.Event("started", m => m["auto"].Equals(true))["ok"]);
                Assert.Equal(true, e.Send("status")["hiding"]);
            }
        }

        [Theory]
        [InlineData("{\"autoStart\":true,\"lastStart\":{}}", "--no-autostart")]
        [InlineData("{\"autoStart\":false,\"lastStart\":{}}", "")]
        [InlineData("{\"padMode\":true,\"lastStart\":{}}", "")]
        public void NoAutoStartWhenTheUserSaidNo(string config, string flag)
        {
            using (EngineRun e = new EngineRun())
            {
                // Any one of these blocks the boot start: the flag, autoStart false, or pad mode
                // on, which blocks it even with autoStart absent and so at its default of on.
                File.WriteAllText(Path.Combine(e.Data, "engine.json"), config);
                Assert.Null(e.Start(flag).Event("started", null, 3000));
                Assert.Equal(false, e.Send("status")["running"]);
            }
        }

        [Fact]
        public void ALoopThatDiesIsRestartedUntilStop()
        {
            using (EngineRun e = new EngineRun().Start())
            {
                e.Send("start", EngineRun.Curve);
                e.Send("update", new { holdButton = "LB" });
                // Killing the loop from outside makes the engine emit restarted and bring back
                // both the loop and active hiding.
                EngineRun.Loop().Kill();
                Assert.NotNull(e.Event("restarted"));
                Assert.True(EngineRun.Until(() => e.Send("status")["running"].Equals(true) && e["hidhide"].Contains("active yes")));
                // The hold setting was sent before the kill, so the restarted loop must get it
                // again: splitting on the message gives three parts only when it appears twice.
                Assert.True(EngineRun.Until(() => e.Log.Split(new[] { "{\"applied\":{\"hold\":\"LB\"}}" }, 0).Length == 3));
                e.Send("stop");
                // The wait after stop leaves room for any further restart; there must be none, so
                // exactly one restarted event is counted.
                Thread.Sleep(1500);
                Assert.Null(EngineRun.Loop());
                Assert.Single(e.Received, m => "restarted".Equals(EngineRun.Get(m, "evt")));
            }
        }

        [Fact]
        public void ALoopThatKeepsDyingIsRestartedFiveTimes()
        {
            using (EngineRun e = new EngineRun().Start())
            {
                e.Send("start", EngineRun.Curve);
                // Each of the first five kills brings a restarted event numbered 1 to 5; the sixth
                // is not restarted, so the curve ends stopped with no loop and five restart events
                // in all.
                for (int attempt = 1; attempt <= 6; attempt++)
                {
                    Assert.True(EngineRun.Until(() => e.Send("status")["running"].Equals(true)));
                    EngineRun.Loop().Kill();
                    if (attempt <= 5) Assert.NotNull(e.Event("restarted", m => attempt.Equals(EngineRun.Get(m, "attempt"))));
                }
                Assert.True(EngineRun.Until(() => e.Send("status")["running"].Equals(false)));
                Thread.Sleep(1000);
                Assert.Null(EngineRun.Loop());
                Assert.Equal(5, e.Received.Count(m => "restarted".Equals(EngineRun.Get(m, "evt"))));
            }
        }

        [Theory]
        [InlineData("active no\ninverse no\n")]
        [InlineData("active yes\ninverse no\n")]
        public void HidingClearedBySomethingElseIsRestored(string cleared)
        {
            using (EngineRun e = new EngineRun().Start())
            {
                e.Send("start", EngineRun.Curve);
                // Overwriting the state as if another program had cleared it, fully off or active
                // without devices, must bring within eight seconds a hiding event with restored
                // true and the pad's device line back.
                e["hidhide"] = cleared;
                Assert.NotNull(e.Event("hiding", m => true.Equals(EngineRun.Get(m, "restored")), 8000));
                Assert.Contains("active yes\n", e["hidhide"]);
                Assert.Contains("device " + EngineRun.XboxHid + "\n", e["hidhide"]);
            }
        }

        [Fact]
        public void APadBackUnderANewIdIsHiddenAndRemembered()
        {
            using (EngineRun e = new EngineRun())
            {
                e.Unplug("054C");
                e.Start().Send("start", EngineRun.Curve);
                string xinput = e["xinput"];
                // Emptying the slot table makes the engine report the pad lost.
                e["xinput"] = "";
                Assert.NotNull(e.Event("pad", m => m["pad"].Equals("lost")));
                string renamed = EngineRun.XboxHid.Replace("7&2C3D4E5F", "7&99AA00BB");
                e["devices"] = e["devices"].Replace(EngineRun.XboxHid, renamed);
                e["xinput"] = xinput;
                // Seeing the pad again under the new id, the engine hides that id, marks it as a
                // new device and adds it to known-pads.json.
                Assert.Equal(true, e.Event("pad", m => m["pad"].Equals("rehidden"))["newDevice"]);
                Assert.Contains("device " + renamed + "\n", e["hidhide"]);
                Assert.Contains(renamed.Replace(@"\", @"\\"), e.DataFile("known-pads.json"));
            }
        }

        [Fact]
        public void StatusSaysHowManyPadsGamesSee()
        {
            using (EngineRun e = new EngineRun())
            {
                // Rows in slots 0 and 2 make the visible event list both slots and status count 2
                // in gamesSee.
                e["xinput"] = "0 0 0 0 0 0 0 0\n2 0 0 0 0 0 0 0\n";
                e.Start().Send("start", EngineRun.Curve);
                Assert.Equal(new object[] { 0, 2 }, e.Event("visible")["slots"]);
                Assert.Equal(2, e.Send("status")["gamesSee"]);
            }
        }
    }
}
