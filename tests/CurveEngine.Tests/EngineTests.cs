/*
 * Drives a running engine through its pipe: Send returns the parsed reply to a command, Event
 * returns a message the engine pushed on its own, and Write sends a raw line. World and data files
 * are set before Start, and Stop followed by Start brings up a new engine over the same data
 * folder, which is how saved settings are checked.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CurveEngine.Tests
{
    // The engine's own commands, the hotkey and the ways it quits, through its pipe.
    public class EngineTests
    {
        [Fact]
        public void PingAndStatus()
        {
            using (EngineRun e = new EngineRun().Start())
            {
                Dictionary<string, object> r = e.Send("ping");
                Assert.Equal("1", r["version"]);
                Assert.Equal(e.Proc.Id, r["pid"]);
                Dictionary<string, object> s = e.Send("status");
                // These are the defaults of an empty data folder; vigem and hidhide are true
                // because the world provides both drivers.
                Assert.Equal(false, s["running"]);
                Assert.Equal(true, s["autoStart"]);
                Assert.Equal(false, s["padMode"]);
                Assert.Equal(true, s["vigem"]);
                Assert.Equal(true, s["hidhide"]);
                Assert.Equal(Path.Combine(e.Data, "logs", "curve-controller.log"), s["logFile"]);
            }
        }

        [Fact]
        public void StatusSaysHidHideIsMissingWithoutItsDriverFile()
        {
            using (EngineRun e = new EngineRun())
            {
                // Setting a world file to null removes it; this happens before Start, so the
                // engine never sees the driver file.
                e[@"\System32\drivers\HidHide.sys"] = null;
                Assert.Equal(false, e.Start().Send("status")["hidhide"]);
            }
        }

        [Fact]
        public void GamesListsARunningGameByItsDisplayName()
        {
            using (EngineRun e = new EngineRun().Start())
            {
                // The process name RocketLeague is reported with a space, so games maps process
                // names to display names rather than echoing them.
                Process p = e.RunAs("RocketLeague");
                try { Assert.Contains("Rocket League", (object[])e.Send("games")["games"]); }
                finally { p.Kill(); }
            }
        }

        [Fact]
        public void UnknownCommandFailsAndALineThatIsNotJsonGetsNoReply()
        {
            using (EngineRun e = new EngineRun().Start())
            {
                // The engine neither replies to nor stops on a line that is not JSON: the next
                // command still gets its error reply and ping still answers.
                e.Write("this is not json");
                Dictionary<string, object> r = e.Send("fly");
                Assert.Equal(false, r["ok"]);
                Assert.Equal("unknown command fly", r["error"]);
                Assert.Equal(true, e.Send("ping")["ok"]);
                Assert.Equal(3, e.Received.Count);
            }
        }

        [Fact]
        public void AutoStartAndPadModeAreSavedAndReadBackByTheNextEngine()
        {
            using (EngineRun e = new EngineRun().Start())
            {
                // Each setter replies with the new value, and both values are written together to
                // engine.json, where a new engine finds them after Stop.
                Assert.Equal(false, e.Send("setAutoStart", new { on = false })["autoStart"]);
                Assert.Equal(true, e.Send("setPadMode", new { on = true })["padMode"]);
                Assert.Contains("\"autoStart\":false,\"padMode\":true", e.DataFile("engine.json"));
                e.Stop();
                Dictionary<string, object> s = e.Start().Send("status");
                Assert.Equal(false, s["autoStart"]);
                Assert.Equal(true, s["padMode"]);
            }
        }

        [Fact]
        public void TheOldWindowsAutoStartIsTakenOnlyWithoutEngineJson()
        {
            using (EngineRun e = new EngineRun())
            {
                // Without engine.json the autoStart in controller-profiles.json is used; once
                // engine.json exists its value wins on the next start, though the profiles file
                // still says false.
                File.WriteAllText(Path.Combine(e.Data, "controller-profiles.json"), "{\"autoStart\":false}");
                Assert.Equal(false, e.Start().Send("status")["autoStart"]);
                File.WriteAllText(Path.Combine(e.Data, "engine.json"), "{\"autoStart\":true}");
                e.Stop();
                Assert.Equal(true, e.Start().Send("status")["autoStart"]);
            }
        }

        [Fact]
        public void TheHotkeyWithNoSavedCurveSaysOff()
        {
            using (EngineRun e = new EngineRun().Start())
            {
                // Creating the hotkey file fires the hotkey; with no curve saved it reports on as
                // false.
                e["hotkey"] = "";
                Dictionary<string, object> ev = e.Event("hotkey");
                Assert.NotNull(ev);
                Assert.Equal(false, ev["on"]);
            }
        }

        [Fact]
        public void AHotkeyTakenByAnotherProgramIsLoggedAndTheEngineServes()
        {
            using (EngineRun e = new EngineRun())
            {
                // The hotkey-taken file is created before Start, so registering fails at startup;
                // the engine logs that and still answers.
                e["hotkey-taken"] = "";
                Assert.Equal(true, e.Start().Send("ping")["ok"]);
                Assert.Contains("hotkey not registered", e.Log);
            }
        }

        [Theory]
        [InlineData("quit")]
        [InlineData("--quit")]
        [InlineData("SIGINT")]
        public void QuittingTellsClientsAndEndsTheEngine(string how)
        {
            using (EngineRun e = new EngineRun().Start())
            {
                Process engine = e.Proc;
                // Three ways to quit: the quit command, a second engine run with --quit in the
                // same world, and SIGINT sent with kill; each must tell clients "stopping" and end
                // the engine within five seconds.
                if (how == "quit") e.Send("quit");
                else if (how == "SIGINT") Process.Start("kill", "-INT " + engine.Id).WaitForExit();
                else
                {
                    // The --quit run exits with 0 only after the running engine is gone, which is
                    // why HasExited already holds here.
                    Process q = EngineRun.Engine("--quit", e.World);
                    q.WaitForExit();
                    Assert.Equal(0, q.ExitCode);
                    Assert.True(engine.HasExited);
                }
                Assert.Equal("stopping", e.Event("engine")["state"]);
                Assert.True(engine.WaitForExit(5000));
            }
        }
    }
}
