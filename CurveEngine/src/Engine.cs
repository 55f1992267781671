/*
 * Runs as one background process that reads newline-delimited JSON commands from the window over a
 * named pipe, passes most of them to a Loop object, and writes one JSON reply per request. Emit
 * also pushes unrequested event lines to every connected client. Main parses arguments, takes a
 * global mutex, builds the Loop, loads the settings and clears leftover hiding. It then starts a
 * hotkey thread and a boot auto-start thread before blocking in the pipe accept loop. Settings
 * live in a small JSON file in the data folder and are rewritten whenever a command changes them,
 * and Shutdown stops the loop, clears hiding and exits the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace CurveEngine
{
    // The background engine that owns both the controller loop and the settings.
    //
    // The window talks to it over a named pipe.  It sends a command and gets back an
    // object that says whether it worked.
    static class Engine
    {
        /// <summary>
        /// Returned by ping and status and written to the log at start.
        /// </summary>
        public const string Version = "1";
        /// <summary>
        /// The server in ServeForever and the client in QuitRunning both use this name; the mutex
        /// in Main keeps a second engine from serving it.
        /// </summary>
        const string PipeName = "CurveController";

        /// <summary>
        /// All set in Main before any other thread starts; while logFile is still null, Log writes
        /// nothing.
        /// </summary>
        static string dataDir, binDir, exePath, logFile;
        static readonly JavaScriptSerializer json = new JavaScriptSerializer();
        static Loop loop;
        /// <summary>
        /// Set only by Shutdown; it is volatile so the pipe, client and auto-start threads see the
        /// change without locking and leave their loops.
        /// </summary>
        static volatile bool quitting;
        /// <summary>
        /// Connected pipe clients, guarded by locking the list itself; Emit sends to a copy, so
        /// writes to a slow client happen outside the lock.
        /// </summary>
        static readonly List<Client> clients = new List<Client>();
        /// <summary>
        /// Serializes Log calls from every thread so the size check, truncation and append happen
        /// as one step.
        /// </summary>
        static readonly object logGate = new object();

        /// <summary>
        /// Defaults hold until LoadConfig runs and for any key the file lacks; SaveConfig writes
        /// the whole object back each time.
        /// </summary>
        static Config config = new Config();
        class Config
        {
            /// <summary>
            /// True by default, so a missing or unreadable settings file still allows the boot
            /// auto-start.
            /// </summary>
            public bool autoStart = true;
            public bool padMode;                          // the hotkey does nothing and a running curve is stopped
            public Dictionary<string, object> lastStart;  // the curve started last, restarted at boot
        }

        // ---- logging --------------------------------------------------------
        public static void Log(string msg, object data)
        {
            lock (logGate)
            {
                try
                {
                    if (logFile == null) return;
                    // Once the file passes 2,000,000 bytes it is emptied, not rotated, so the log
                    // stays near that size.
                    if (File.Exists(logFile) && new FileInfo(logFile).Length > 2000000)
                        File.WriteAllText(logFile, "");
                    // A string payload is appended as is after a space, any other value is
                    // JSON-serialized, and null adds nothing.
                    string d = data == null ? "" : " " + (data is string ? (string)data : json.Serialize(data));
                    // Each line is a round-trip UTC timestamp, the message and the optional data;
                    // any I/O failure is swallowed, so logging never throws into its caller.
                    File.AppendAllText(logFile, DateTime.UtcNow.ToString("o") + " " + msg + d + "\n");
                }
                catch { }
            }
        }

        static string LogTail(int lines)
        {
            try
            {
                string[] all = File.ReadAllLines(logFile);
                int from = Math.Max(0, all.Length - lines);
                return string.Join("\n", all, from, all.Length - from);
            }
            catch { return ""; }
        }

        // ---- config ---------------------------------------------------------
        static string ConfigFile { get { return Path.Combine(dataDir, "engine.json"); } }
        /// <summary>
        /// Reads engine.json into config and keeps the defaults for missing keys or an unreadable
        /// file. A non-bool autoStart becomes true and a non-bool padMode false; lastStart is kept
        /// only if it is a JSON object.
        /// </summary>
        static void LoadConfig()
        {
            try
            {
                Dictionary<string, object> c = json.DeserializeObject(File.ReadAllText(ConfigFile)) as Dictionary<string, object>;
                if (c == null) return;
                object o;
                if (c.TryGetValue("autoStart", out o)) config.autoStart = o is bool ? (bool)o : true;
                if (c.TryGetValue("padMode", out o)) config.padMode = o is bool && (bool)o;
                if (c.TryGetValue("lastStart", out o)) config.lastStart = o as Dictionary<string, object>;
            }
            catch { }
            // fold the old window's setting forward once
            try
            {
                // The older profiles file is read only while engine.json is absent, and only a
                // boolean autoStart is taken from it; once SaveConfig has written engine.json this
                // branch is skipped.
                if (!File.Exists(ConfigFile))
                {
                    Dictionary<string, object> old = json.DeserializeObject(
                        File.ReadAllText(Path.Combine(dataDir, "controller-profiles.json"))) as Dictionary<string, object>;
                    object o;
                    if (old != null && old.TryGetValue("autoStart", out o) && o is bool)
                        config.autoStart = (bool)o;
                }
            }
            catch { }
        }
        /// <summary>
        /// Writes all three settings together and overwrites the file; a failed write is ignored,
        /// so the change still holds in memory for this run.
        /// </summary>
        static void SaveConfig()
        {
            try
            {
                File.WriteAllText(ConfigFile, json.Serialize(new Dictionary<string, object> {
                    { "autoStart", config.autoStart },
                    { "padMode", config.padMode },
                    { "lastStart", config.lastStart },
                }));
            }
            catch { }
        }

        // ---- pipe -----------------------------------------------------------
        class Client
        {
            public NamedPipeServerStream Pipe;
            public StreamWriter Writer;
            /// <summary>
            /// Emit and the client's own reader thread can both write to one client, so each line
            /// is written and flushed under this lock to keep lines whole.
            /// </summary>
            public readonly object WriteGate = new object();
            /// <summary>
            /// Returns false on any write failure, which Emit takes as the cue to drop the client.
            /// </summary>
            public bool Send(string line)
            {
                try { lock (WriteGate) { Writer.WriteLine(line); Writer.Flush(); } return true; }
                catch { return false; }
            }
        }

        /// <summary>
        /// Broadcasts an event line to every client. The payload is copied before evt is added, so
        /// the caller's dictionary is left unchanged, and a payload that fails to serialize is
        /// dropped without a word.
        /// </summary>
        public static void Emit(string evt, Dictionary<string, object> payload)
        {
            Dictionary<string, object> e = payload == null ? new Dictionary<string, object>() : new Dictionary<string, object>(payload);
            e["evt"] = evt;
            string line;
            try { line = json.Serialize(e); } catch { return; }
            Client[] snap;
            // Sending from a snapshot lets Drop remove failed clients during the loop without
            // changing the array being iterated.
            lock (clients) snap = clients.ToArray();
            foreach (Client c in snap)
                if (!c.Send(line)) Drop(c);
        }

        /// <summary>
        /// Both Emit and ServeClient call this, so it can run twice for one client; the second
        /// Remove finds nothing and any dispose error is swallowed.
        /// </summary>
        static void Drop(Client c)
        {
            lock (clients) clients.Remove(c);
            try { c.Pipe.Dispose(); } catch { }
        }

        /// <summary>Ourselves, and administrators.  Not all authenticated users.</summary>
        static PipeSecurity PipeAcl()
        {
            // Only Windows has pipe ACLs; elsewhere the pipe takes none.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return null;
            // Each rule is added in its own try, so failing to resolve one identity still leaves
            // the other rule in place; the current user gets read and write, administrators full
            // control.
            PipeSecurity s = new PipeSecurity();
            try
            {
                s.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User,
                    PipeAccessRights.ReadWrite, AccessControlType.Allow));
            }
            catch { }
            try
            {
                s.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                    PipeAccessRights.FullControl, AccessControlType.Allow));
            }
            catch { }
            return s;
        }

        /// <summary>
        /// Accept loop on the main thread. Each pass creates a fresh server instance, blocks until
        /// a client connects, registers it and gives it its own background thread, then goes on to
        /// create the next instance; at most 16 instances of the name may exist at once.
        /// </summary>
        static void ServeForever()
        {
            while (!quitting)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 16,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 65536, 65536, PipeAcl());
                    pipe.WaitForConnection();
                    Client c = new Client { Pipe = pipe, Writer = new StreamWriter(pipe, new UTF8Encoding(false)) };
                    lock (clients) clients.Add(c);
                    new Thread(() => ServeClient(c)) { IsBackground = true }.Start();
                }
                catch (Exception e)
                {
                    // On a failed create or accept the instance is disposed and the loop pauses
                    // 500 ms, so a lasting error does not spin the CPU.
                    Log("pipe accept failed", e.Message);
                    try { if (pipe != null) pipe.Dispose(); } catch { }
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Reads one JSON request per line until the client disconnects or the engine quits. Blank
        /// lines and lines that are not a JSON object are skipped with no reply; every other line
        /// gets exactly one reply line.
        /// </summary>
        static void ServeClient(Client c)
        {
            try
            {
                StreamReader r = new StreamReader(c.Pipe, new UTF8Encoding(false));
                string line;
                while (!quitting && (line = r.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0) continue;
                    Dictionary<string, object> req = null;
                    try { req = json.DeserializeObject(line) as Dictionary<string, object>; } catch { }
                    if (req == null) continue;
                    object id = null;
                    req.TryGetValue("id", out id);
                    Dictionary<string, object> resp;
                    // An exception from Handle becomes an ok:false reply carrying its message, so
                    // one bad command does not end the connection.
                    try { resp = Handle(req); }
                    catch (Exception e) { resp = new Dictionary<string, object> { { "ok", false }, { "error", e.Message } }; }
                    // The request id is copied back so replies can be matched to requests, because
                    // event lines from Emit can arrive in between.
                    if (id != null) resp["id"] = id;
                    c.Send(json.Serialize(resp));
                }
            }
            catch { }
            finally { Drop(c); }
        }

        /// <summary>
        /// Dispatches on cmd and returns the reply dictionary; opts is null when absent or not an
        /// object, and commands that read it through Get treat that as missing values.
        /// </summary>
        static Dictionary<string, object> Handle(Dictionary<string, object> req)
        {
            string cmd = (Get(req, "cmd") ?? "").ToString();
            Dictionary<string, object> opts = Get(req, "opts") as Dictionary<string, object>;
            switch (cmd)
            {
                case "ping":
                    return Ok(new Dictionary<string, object> { { "version", Version }, { "pid", Process.GetCurrentProcess().Id } });

                case "status":
                    return Status();

                case "start":
                {
                    // Any explicit start or stop clears autoStartPending, which ends
                    // AutoStartThread's loop, so the boot thread no longer starts the saved curve.
                    autoStartPending = false;
                    if (opts == null) return Fail("no options");
                    Dictionary<string, object> r = loop.Start(opts);
                    if (IsTrue(Get(r, "ok")))
                    {
                        // Only a successful start replaces the saved curve, so rejected options
                        // never become what the hotkey or the boot restart uses.
                        config.lastStart = opts;
                        SaveConfig();
                    }
                    return r;
                }

                case "stop":
                    autoStartPending = false;
                    return loop.Stop();

                case "update":
                {
                    // A missing opts is passed as an empty dictionary; on success the loop's own
                    // LastStart is saved, not the partial update.
                    Dictionary<string, object> r = loop.Update(opts ?? new Dictionary<string, object>());
                    if (IsTrue(Get(r, "ok")) && loop.LastStart != null)
                    {
                        config.lastStart = loop.LastStart;
                        SaveConfig();
                    }
                    return r;
                }

                case "toggle":
                    return Ok(new Dictionary<string, object> { { "on", Toggle() } });

                case "fixSlot":
                    return loop.FixSlot();

                case "games":
                    return Ok(new Dictionary<string, object> { { "games", Loop.OpenGames() } });

                case "log":
                    // The text is the last 400 log lines followed by the button trace, if there is
                    // one.
                    return Ok(new Dictionary<string, object> { { "text", LogTail(400) + DescribeTrace() }, { "file", logFile } });

                case "uncloak":
                {
                    HidHideResult r = HidHide.Unhide();
                    return r.Ok ? Ok(null) : Fail(r.Error);
                }

                case "cloakState":
                {
                    HidHideResult r = HidHide.Status();
                    return Ok(new Dictionary<string, object> { { "cloaked", r.Ok && r.Active } });
                }

                case "list":
                    return ListControllers();

                case "read":
                    return Read(opts);

                case "setAutoStart":
                    // Through IsTrue, anything but true, 1 or "true" turns the setting off,
                    // including a missing opts.
                    config.autoStart = IsTrue(Get(opts, "on"));
                    SaveConfig();
                    return Ok(new Dictionary<string, object> { { "autoStart", config.autoStart } });

                case "setPadMode":
                    config.padMode = IsTrue(Get(opts, "on"));
                    SaveConfig();
                    // Turning pad mode on also stops a running curve; turning it off starts
                    // nothing.
                    if (config.padMode && loop.State.Running) loop.Stop();
                    return Ok(new Dictionary<string, object> { { "padMode", config.padMode } });

                case "quit":
                    // Shutdown exits the process, so it runs on another thread after 100 ms, which
                    // lets this reply be written to the client first.
                    new Thread(() => { Thread.Sleep(100); Shutdown("quit requested"); }).Start();
                    return Ok(null);

                default:
                    return Fail("unknown command " + cmd);
            }
        }

        /// <summary>
        /// Sets ok on the given dictionary itself, or on a new one when extra is null.
        /// </summary>
        static Dictionary<string, object> Ok(Dictionary<string, object> extra)
        {
            Dictionary<string, object> r = extra ?? new Dictionary<string, object>();
            r["ok"] = true;
            return r;
        }
        static Dictionary<string, object> Fail(string err)
        {
            return new Dictionary<string, object> { { "ok", false }, { "error", err } };
        }
        /// <summary>
        /// A null dictionary and a missing key both give null.
        /// </summary>
        static object Get(Dictionary<string, object> d, string k)
        {
            object v;
            return d != null && d.TryGetValue(k, out v) ? v : null;
        }
        /// <summary>
        /// A bool is used directly; other values are compared as lowercase text, so "TRUE" and the
        /// number 1 are true while 2, "yes" and null are false.
        /// </summary>
        static bool IsTrue(object v)
        {
            if (v == null) return false;
            if (v is bool) return (bool)v;
            string s = v.ToString().ToLowerInvariant();
            return s == "true" || s == "1";
        }

        static Dictionary<string, object> Status()
        {
            // loop.State is read once and every state field below comes from that one object;
            // gamesSee is null when VisibleCount is negative.
            LoopState s = loop.State;
            return Ok(new Dictionary<string, object> {
                { "engine", Version },
                { "pid", Process.GetCurrentProcess().Id },
                { "vigem", loop.VigemInstalled },
                { "hidhide", HidHide.IsInstalled() },
                { "running", s.Running },
                { "bypass", s.Bypass },
                { "target", s.Target },
                { "source", s.Source },
                { "hiding", s.Hiding },
                { "hideError", s.HideError },
                { "hiddenDevices", s.HiddenDevices },
                { "slotOrder", loop.SlotOrder() },
                { "slotFix", s.SlotFix },
                { "gamesSee", s.VisibleCount < 0 ? (object)null : s.VisibleCount },
                { "logFile", logFile },
                { "elevated", Devices.IsElevated() },
                { "autoStart", config.autoStart },
                { "padMode", config.padMode },
                { "hasLastCurve", config.lastStart != null },
                { "steam", Loop.SteamRunning() },
            });
        }

        // ---- toggle ---------------------------------------------------------
        // In pad mode the shortcut does nothing.
        static bool Toggle()
        {
            if (!config.padMode)
            {
                // Toggles the curve - bypass while it runs, else start with the last curve.
                if (loop.State.Running)
                {
                    // The reported on value is the inverse of what ToggleBypass returns, and that
                    // value is pushed to all clients as a bypass event.
                    bool on = !loop.ToggleBypass();
                    Emit("bypass", new Dictionary<string, object> { { "on", on } });
                    return on;
                }
                if (config.lastStart != null)
                {
                    // Starting from the saved options leaves config.lastStart as it is; the
                    // outcome goes to all clients as a started event.
                    Dictionary<string, object> r = loop.Start(config.lastStart);
                    bool ok = IsTrue(Get(r, "ok"));
                    Emit("started", new Dictionary<string, object> { { "ok", ok }, { "error", Get(r, "error") } });
                    return ok;
                }
                // With no saved curve there is nothing to start, so the toggle reports off.
                return false;
            }
            return false;
        }

        // ---- controllers ----------------------------------------------------
        static Dictionary<string, object> ListControllers()
        {
            // Builds one entry per XInput slot and one per PlayStation-named device. The hid
            // entries are numbered from 0 in list order, apart from the XInput slot numbers, and
            // any exception becomes a failed reply.
            try
            {
                List<PnpDevice> devs = Devices.All();
                List<string> names = Devices.ControllerNames(devs);
                List<string> ps = Devices.PlaystationNames(devs);
                List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
                int i = 0;
                // Names are matched to slots by position; a slot past the end of the name list
                // gets a fallback name, for example "Controller 3" for slot 2.
                foreach (int slot in Devices.XInputSlots())
                {
                    list.Add(new Dictionary<string, object> {
                        { "slot", slot },
                        { "name", i < names.Count ? names[i] : "Controller " + (slot + 1) },
                        { "kind", "xinput" },
                    });
                    i++;
                }
                int k = 0;
                foreach (string n in ps)
                {
                    list.Add(new Dictionary<string, object> { { "slot", k }, { "name", n }, { "kind", "hid" } });
                    k++;
                }
                List<string> holders = new List<string>();
                // Only when no controller of either kind is found is a fixed list of process names
                // checked, and the running ones are reported as holders.
                if (list.Count == 0)
                    foreach (string p in new string[] { "steam", "DS4Windows", "reWASD", "XOutput", "JoyToKey" })
                        if (Process.GetProcessesByName(p).Length > 0) holders.Add(p);
                return Ok(new Dictionary<string, object> {
                    { "controllers", list },
                    { "playstation", ps },
                    { "holders", holders },
                    { "checked", 4 },
                    { "windowsSees", names.Count },
                });
            }
            catch (Exception e)
            {
                return Fail(e.Message);
            }
        }

        static Dictionary<string, object> Read(Dictionary<string, object> opts)
        {
            uint slot = 0;
            // The slot defaults to 0, and a value that cannot convert to an unsigned int also
            // leaves it at 0.
            try { object s = Get(opts, "slot"); if (s != null) slot = Convert.ToUInt32(s); } catch { }
            Devices.XINPUT_STATE st = new Devices.XINPUT_STATE();
            // A nonzero return from GetState is reported as disconnected, not as an error.
            if (Devices.GetState(slot, ref st) != 0)
                return Ok(new Dictionary<string, object> { { "connected", false } });
            // Sticks are divided by 32767 and clamped to -1..1, so -32768 gives about -1.00003 and
            // becomes -1; triggers are divided by 255, so 255 gives 1.0 and 128 about 0.502.
            Func<short, double> ax = v => Math.Max(-1, Math.Min(1, v / 32767.0));
            return Ok(new Dictionary<string, object> {
                { "connected", true },
                { "left", new Dictionary<string, object> { { "x", ax(st.Gamepad.sThumbLX) }, { "y", ax(st.Gamepad.sThumbLY) } } },
                { "right", new Dictionary<string, object> { { "x", ax(st.Gamepad.sThumbRX) }, { "y", ax(st.Gamepad.sThumbRY) } } },
                { "triggers", new Dictionary<string, object> { { "left", st.Gamepad.bLeftTrigger / 255.0 }, { "right", st.Gamepad.bRightTrigger / 255.0 } } },
            });
        }

        // ---- trace, for the window ------------------------------------------
        static readonly object[][] BtnNames = new object[][] {
            new object[] { 0x1000, "A" }, new object[] { 0x2000, "B" }, new object[] { 0x4000, "X" }, new object[] { 0x8000, "Y" },
            new object[] { 0x0100, "LB" }, new object[] { 0x0200, "RB" }, new object[] { 0x0020, "Back" }, new object[] { 0x0010, "Start" },
            new object[] { 0x0040, "L3" }, new object[] { 0x0080, "R3" }, new object[] { 0x0001, "Up" }, new object[] { 0x0002, "Down" },
            new object[] { 0x0004, "Left" }, new object[] { 0x0008, "Right" },
        };
        /// <summary>
        /// Renders the loop's button trace as text for the log reply. The b bits of each entry are
        /// matched against BtnNames in table order, lt and rt add LT and RT, and every line after
        /// the first shows the gap to the one before. Entries at t=0 with b=0x1000 and at t=120
        /// with b=0x1100 read "0 ms: A" and "120 ms (+120 ms): A+LB".
        /// </summary>
        static string DescribeTrace()
        {
            List<Dictionary<string, object>> t;
            // The trace is copied under its own lock, so the formatting below runs without holding
            // that lock.
            lock (loop.ButtonTrace) t = new List<Dictionary<string, object>>(loop.ButtonTrace);
            if (t.Count == 0) return "";
            StringBuilder sb = new StringBuilder("\n\nbutton changes, newest last (time since the curve started):\n");
            long prev = -1;
            foreach (Dictionary<string, object> e in t)
            {
                int b = 0; long ms = 0;
                // If reading b or t throws, whatever was not yet read stays 0 and the line is
                // still printed.
                try { b = Convert.ToInt32(e["b"]); ms = Convert.ToInt64(e["t"]); } catch { }
                List<string> keys = new List<string>();
                foreach (object[] m in BtnNames) if ((b & (int)m[0]) != 0) keys.Add((string)m[1]);
                if (IsTrue(Get(e, "lt"))) keys.Add("LT");
                if (IsTrue(Get(e, "rt"))) keys.Add("RT");
                sb.Append(ms).Append(" ms").Append(prev >= 0 ? " (+" + (ms - prev) + " ms)" : "")
                  .Append(": ").Append(keys.Count > 0 ? string.Join("+", keys.ToArray()) : "nothing held").Append('\n');
                prev = ms;
            }
            return sb.ToString();
        }

        // ---- the hotkey -----------------------------------------------------
        [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr hwnd, int id, uint mods, uint vk);
        [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr hwnd, int id);
        /// <summary>
        /// Win32 MSG structure as filled in by GetMessage.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam, lParam; public uint time; public int x, y; }
        [DllImport("user32.dll")] static extern int GetMessage(out MSG msg, IntPtr hwnd, uint min, uint max);

        /// <summary>
        /// Registers the hotkey with no window, so its messages arrive in this thread's own queue,
        /// and pumps that queue until GetMessage returns 0 or -1. A failed registration only logs
        /// and ends the thread; the engine runs on without a hotkey.
        /// </summary>
        static void HotkeyThread()
        {
            // MOD_CONTROL|MOD_ALT|MOD_NOREPEAT, S
            if (!RegisterHotKey(IntPtr.Zero, 1, 0x4003, 0x53)) { Log("hotkey not registered (taken by another program)", null); return; }
            MSG m;
            while (GetMessage(out m, IntPtr.Zero, 0, 0) > 0)
            {
                // 0x0312 is WM_HOTKEY; every other message is ignored.
                if (m.message != 0x0312) continue;
                // Each press toggles, tells the clients through a hotkey event and logs the
                // result; an exception is logged and the pump keeps running.
                try { bool on = Toggle(); Emit("hotkey", new Dictionary<string, object> { { "on", on } }); Log("hotkey", on ? "curve on" : "curve off"); }
                catch (Exception e) { Log("hotkey failed", e.Message); }
            }
            UnregisterHotKey(IntPtr.Zero, 1);
        }

        // ---- autostart at boot ----------------------------------------------
        static bool autoStartPending = true;
        /// <summary>
        /// Starts the saved curve once it can be started after boot. While auto start is off, pad
        /// mode is on or no curve is saved, it rechecks every 5 s. Otherwise it needs both install
        /// checks to pass and an XInput slot or a PlayStation device present. A failed start backs
        /// off 15 s; a success, or any explicit start or stop from the window, ends the loop.
        /// </summary>
        static void AutoStartThread()
        {
            // The device can take a few seconds to be present after logon.
            Stopwatch sw = Stopwatch.StartNew();
            while (!quitting && autoStartPending)
            {
                if (!config.autoStart || config.padMode || config.lastStart == null)
                {
                    Thread.Sleep(5000); continue;
                }
                bool prereq = loop.VigemInstalled && HidHide.IsInstalled();
                bool pad = Devices.XInputSlots().Count > 0;
                if (!pad) { try { pad = Devices.PlaystationNames(Devices.All()).Count > 0; } catch { } }
                // A curve already running is left alone, and the thread keeps polling until the
                // pending flag is cleared.
                if (prereq && pad && !loop.State.Running)
                {
                    Log("auto start", new Dictionary<string, object> { { "afterMs", sw.ElapsedMilliseconds } });
                    Dictionary<string, object> r = loop.Start(config.lastStart);
                    Emit("started", new Dictionary<string, object> { { "ok", IsTrue(Get(r, "ok")) }, { "error", Get(r, "error") }, { "auto", true } });
                    if (IsTrue(Get(r, "ok"))) { autoStartPending = false; continue; }
                    Thread.Sleep(15000);
                    continue;
                }
                // keep trying for a couple of minutes, then stop waking every two seconds
                Thread.Sleep(sw.ElapsedMilliseconds < 120000 ? 2000 : 8000);
            }
        }

        // ---- shutdown -------------------------------------------------------
        static void Shutdown(string why)
        {
            // The flag makes a second call a no-op, so a console event that arrives during a quit
            // does not run the teardown twice.
            if (quitting) return;
            quitting = true;
            Log("engine stopping", why);
            // Each step has its own try, so one failure does not skip the ones after it.
            try { loop.Stop(); } catch { }
            try { loop.ClearAllHiding(); } catch { }
            try { Emit("engine", new Dictionary<string, object> { { "state", "stopping" } }); } catch { }
            // The 150 ms pause gives the stopping event time to be written before Environment.Exit
            // ends every thread.
            Thread.Sleep(150);
            Environment.Exit(0);
        }

        // ---- main -----------------------------------------------------------
        delegate bool ConsoleCtrlDelegate(int ctrlType);
        [DllImport("kernel32.dll")] static extern bool SetConsoleCtrlHandler(ConsoleCtrlDelegate handler, bool add);
        /// <summary>
        /// Held in a static field so the delegate handed to native code stays reachable and is not
        /// garbage-collected while it is registered.
        /// </summary>
        static ConsoleCtrlDelegate ctrlHandler;

        // Asks the running engine to quit over the pipe, then waits for it to go:
        // 0 once no other engine process is left, 1 if one was still there after 8 s.
        static int QuitRunning()
        {
            try
            {
                // The connect waits at most 1.5 s; if no engine is listening the error is
                // swallowed and the wait below still runs.
                using (NamedPipeClientStream c = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
                {
                    c.Connect(1500);
                    StreamWriter w = new StreamWriter(c, new UTF8Encoding(false));
                    w.WriteLine("{\"id\":1,\"cmd\":\"quit\"}");
                    w.Flush();
                }
            }
            catch { }
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 8000)
            {
                bool found = false;
                try
                {
                    // Any process with this name other than the current one counts as still
                    // running; the check repeats every 200 ms.
                    foreach (Process p in Process.GetProcessesByName("curve-controller-engine"))
                        if (p.Id != Process.GetCurrentProcess().Id) found = true;
                }
                catch { }
                if (!found) return 0;
                Thread.Sleep(200);
            }
            return 1;
        }

        [STAThread]
        static void Main(string[] args)
        {
            // --quit is handled before anything else, so that run never logs or touches the mutex,
            // and it exits with QuitRunning's result.
            foreach (string a in args)
                if (a == "--quit") { Environment.Exit(QuitRunning()); return; }
            exePath = Process.GetCurrentProcess().MainModule.FileName;
            binDir = Path.GetDirectoryName(exePath);
            dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Curve Controller");
            bool noAuto = false;
            for (int i = 0; i < args.Length; i++)
            {
                // --data and --bin each take the next argument and override the defaults; such a
                // flag at the end with no value is ignored.
                if (args[i] == "--data" && i + 1 < args.Length) dataDir = args[++i];
                else if (args[i] == "--bin" && i + 1 < args.Length) binDir = args[++i];
                else if (args[i] == "--no-autostart") noAuto = true;
            }
            try { Directory.CreateDirectory(Path.Combine(dataDir, "logs")); } catch { }
            logFile = Path.Combine(dataDir, "logs", "curve-controller.log");

            // One engine at a time.  A second engine would double the hotkey
            // registration and fight over the one pipe name.
            bool created;
            // The Global prefix puts the mutex in the machine-wide namespace, so an engine in
            // another logon session also counts, and initial ownership keeps it held until this
            // process exits.
            Mutex instance = new Mutex(true, "Global\\CurveControllerEngine", out created);
            if (!created) { Log("engine already running, exiting", null); return; }

            Log("engine start", new Dictionary<string, object> { { "version", Version }, { "pid", Process.GetCurrentProcess().Id },
                { "bin", binDir }, { "data", dataDir }, { "elevated", Devices.IsElevated() } });

            loop = new Loop(binDir, dataDir, exePath);
            // The Loop's events and log lines go through this class's Emit and Log, so they reach
            // pipe clients and the same log file.
            loop.Emit = Emit;
            loop.Log = Log;
            // Config is loaded after the Loop exists but before any thread that reads it starts.
            LoadConfig();
            // --no-autostart only clears the pending flag for this run; the saved autoStart
            // setting stays as it is.
            if (noAuto) autoStartPending = false;

            // Leftover loops are killed and given 300 ms before hiding is cleared.
            if (Loop.HasStrayLoop())
            {
                Log("stray loop killed", null);
                Loop.KillStrayLoops();
                Thread.Sleep(300);
            }
            // Whatever a dead engine left hidden must come back.
            loop.ClearAllHiding();

            ctrlHandler = t => { Shutdown("console ctrl " + t); return true; };
            try { SetConsoleCtrlHandler(ctrlHandler, true); } catch { }
            // Process exit and an unhandled exception both stop the loop and clear hiding, so
            // devices are brought back even when Shutdown never ran.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { loop.Stop(); loop.ClearAllHiding(); } catch { } };
            AppDomain.CurrentDomain.UnhandledException += (s, e) => { Log("unhandled", e.ExceptionObject == null ? "" : e.ExceptionObject.ToString()); try { loop.Stop(); loop.ClearAllHiding(); } catch { } };

            // Both threads are background threads that end with the process, while the main thread
            // stays in ServeForever.
            new Thread(HotkeyThread) { IsBackground = true }.Start();
            new Thread(AutoStartThread) { IsBackground = true }.Start();

            ServeForever();
            // Keeps the mutex reachable while ServeForever runs, so it is not collected and
            // released while the engine is still up.
            GC.KeepAlive(instance);
        }
    }
}
