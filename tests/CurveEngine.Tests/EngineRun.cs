using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// One engine, one pipe name, one current directory: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CurveEngine.Tests
{
    // Starts the engine as the README does, in a world folder of its own (a copy of the example
    // world), and talks to it over its pipe.
    sealed class EngineRun : IDisposable
    {
        public static readonly string Bin = typeof(EngineRun).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(a => a.Key == "BinDir").Value.TrimEnd('/');
        public static readonly object Curve = new Dictionary<string, object> {
            { "target", "auto" }, { "exponent", 1.5 }, { "deadzone", 0.05 }, { "hideReal", true },
            { "left", new { exponent = 2, points = new double[] { 0, 0, 0.5, 0.3, 1, 1 } } }, { "right", new { deadzone = 0.1 } },
        };
        // The example world's Xbox pad.
        public const string XboxHid = @"HID\VID_045E&PID_0B12&IG_00\7&2C3D4E5F&0&0000";
        public readonly string World = Temp(), Data = Temp();
        public string BinDir = Bin;
        public Process Proc;
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        readonly List<Dictionary<string, object>> got = new List<Dictionary<string, object>>();
        StreamWriter writer;
        int nextId;

        public EngineRun()
        {
            foreach (string f in Directory.GetFiles(Path.Combine(Bin, "..", "stubs", "world")))
                File.Copy(f, Path.Combine(World, Path.GetFileName(f)));
        }

        public static string Temp()
        {
            string d = Path.Combine(Path.GetTempPath(), "cc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        // A world file's text; null when it is absent. Setting null deletes it. A new text takes
        // the old one's place at once, so the engine never reads it half written.
        public string this[string file]
        {
            get { string p = Path.Combine(World, file); return File.Exists(p) ? File.ReadAllText(p) : null; }
            set
            {
                string p = Path.Combine(World, file);
                if (value == null) { File.Delete(p); return; }
                File.WriteAllText(p + ".new", value);
                if (File.Exists(p)) File.Replace(p + ".new", p, null); else File.Move(p + ".new", p);
            }
        }

        // Leaves the world's devices and slots without the lines that name vendor.
        public void Unplug(string vendor)
        {
            this["devices"] = string.Concat(this["devices"].Split('\n').Where(l => l.Length > 0 && !l.Contains(vendor)).Select(l => l + "\n"));
            if (vendor != "054C") this["xinput"] = "";
        }

        public string Log { get { return File.ReadAllText(Path.Combine(Data, "logs", "curve-controller.log")); } }
        public string DataFile(string name) { return File.ReadAllText(Path.Combine(Data, name)); }

        public static Process Run(string file, string args, string dir)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = dir, RedirectStandardOutput = true };
            return Process.Start(psi);
        }

        // The engine as the README starts it, through the runtime under the engine's name.
        public static Process Engine(string args, string dir)
        {
            return Run(Path.Combine(Bin, "curve-controller-engine"), Path.Combine(Bin, "curve-controller-engine.exe") + " " + args, dir);
        }

        // A harmless program running under another's process name, once it shows by that name.
        public Process RunAs(string name)
        {
            string file = Path.Combine(World, name);
            File.Copy("/bin/sleep", file);
            Process p = Process.Start(file, "30");
            Assert.True(Until(() => Process.GetProcessesByName(name).Length > 0));
            return p;
        }

        public EngineRun Start(params string[] args)
        {
            Proc = Engine("--data " + Data + " --bin " + BinDir + " " + string.Join(" ", args), World);
            NamedPipeClientStream pipe = new NamedPipeClientStream(".", "CurveController", PipeDirection.InOut, PipeOptions.Asynchronous);
            Stopwatch sw = Stopwatch.StartNew();
            while (!pipe.IsConnected)
            {
                try { pipe.Connect(1000); }
                catch (Exception) { if (sw.ElapsedMilliseconds > 15000) throw; Thread.Sleep(200); }
            }
            writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
            StreamReader reader = new StreamReader(pipe);
            new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                        lock (got) { got.Add((Dictionary<string, object>)json.DeserializeObject(line)); Monitor.PulseAll(got); }
                }
                catch { }
            }) { IsBackground = true }.Start();
            // Connected is not yet served: a reply says this client gets the events.
            Send("ping");
            return this;
        }

        public void Write(string line) { writer.WriteLine(line); }

        public Dictionary<string, object> Send(string cmd, object opts = null)
        {
            int id = ++nextId;
            Write(json.Serialize(new Dictionary<string, object> { { "id", id }, { "cmd", cmd }, { "opts", opts } }));
            Dictionary<string, object> r = Wait(m => id.Equals(Get(m, "id")), 20000);
            Assert.NotNull(r);
            return r;
        }

        // The first event of that name that matches, received at any time since the start.
        public Dictionary<string, object> Event(string evt, Func<Dictionary<string, object>, bool> match = null, int ms = 15000)
        {
            return Wait(m => evt.Equals(Get(m, "evt")) && (match == null || match(m)), ms);
        }

        public List<Dictionary<string, object>> Received { get { lock (got) return got.ToList(); } }

        Dictionary<string, object> Wait(Func<Dictionary<string, object>, bool> match, int ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            lock (got)
            {
                while (true)
                {
                    foreach (Dictionary<string, object> m in got) if (match(m)) return m;
                    int left = ms - (int)sw.ElapsedMilliseconds;
                    if (left <= 0) return null;
                    Monitor.Wait(got, left);
                }
            }
        }

        public static object Get(Dictionary<string, object> m, string key)
        {
            object v;
            return m != null && m.TryGetValue(key, out v) ? v : null;
        }

        public static bool Until(Func<bool> done, int ms = 10000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done()) { if (sw.ElapsedMilliseconds > ms) return false; Thread.Sleep(100); }
            return true;
        }

        // The running loop stand-in, found by its command line.
        public static Process Loop()
        {
            foreach (Process p in Process.GetProcesses())
            {
                try { if (File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains("curve-controller-loop.exe")) return p; }
                catch { }
            }
            return null;
        }

        public void Stop()
        {
            if (Proc == null) return;
            try { Write("{\"cmd\":\"quit\"}"); } catch { }
            if (!Proc.WaitForExit(5000)) Proc.Kill();
            Process loop;
            while ((loop = Loop()) != null) { loop.Kill(); loop.WaitForExit(); }
            Proc = null;
            lock (got) got.Clear();
        }

        public void Dispose()
        {
            Stop();
            try { Directory.Delete(World, true); Directory.Delete(Data, true); if (BinDir != Bin) Directory.Delete(BinDir, true); } catch { }
        }
    }
}
