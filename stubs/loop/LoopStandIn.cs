// Stand-in for curve-controller-loop.exe, the program that reads the real pad and drives a
// virtual gamepad through the ViGEm bus, a device that is not here. It speaks the wire that
// Loop.cs expects (JSON lines out, key=value;... lines in) and reads the pad from the world's
// xinput file in the current directory; bus-off there stands for a bus that is not running.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;

static class LoopStandIn
{
    static readonly JavaScriptSerializer json = new JavaScriptSerializer();
    static readonly object outGate = new object();

    static void Say(Dictionary<string, object> msg)
    {
        lock (outGate) { Console.Out.WriteLine(json.Serialize(msg)); Console.Out.Flush(); }
    }

    // The fields of each connected slot in the world's xinput file, by slot.
    static Dictionary<int, string[]> ReadSlots()
    {
        Dictionary<int, string[]> slots = new Dictionary<int, string[]>();
        try
        {
            foreach (string line in File.ReadAllLines("xinput"))
            {
                string[] f = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length >= 4) slots[int.Parse(f[0])] = f;
            }
        }
        catch { }
        return slots;
    }

    // Buttons, and each trigger past XInput's threshold of 30.
    static Dictionary<string, object> Buttons(string[] f, Stopwatch sw)
    {
        return new Dictionary<string, object> {
            { "b", Convert.ToInt32(f[1], f[1].StartsWith("0x") ? 16 : 10) }, { "t", sw.ElapsedMilliseconds },
            { "lt", int.Parse(f[2]) > 30 }, { "rt", int.Parse(f[3]) > 30 },
        };
    }

    // slots: as they read before the loop said it is ready.
    static void Watch(int n, Dictionary<int, string[]> slots)
    {
        Stopwatch sw = Stopwatch.StartNew();
        string[] was, now;
        slots.TryGetValue(n, out was);
        now = was;
        // While the pad is missing: the slots it may come back in, its own and each one seen empty
        // since it went. A pad that stayed in another slot all that time is another pad.
        HashSet<int> free = new HashSet<int>();
        // The source is said once, when the loop first reads a pad.
        bool said = false;
        while (true)
        {
            if (now != null) free.Clear();
            else
                for (int m = 0; m < 4 && now == null; m++)
                {
                    if (!slots.ContainsKey(m)) free.Add(m);
                    else if (free.Contains(m)) { n = m; now = slots[m]; }
                }
            if (now != null && !said)
            {
                said = true;
                Say(new Dictionary<string, object> { { "source", "xinput" }, { "slot", n }, { "pid", Process.GetCurrentProcess().Id } });
            }
            if ((was == null) != (now == null))
                Say(new Dictionary<string, object> { { "pad", now == null ? "lost" : "found" }, { "slot", n } });
            else if (now != null)
            {
                Dictionary<string, object> a = Buttons(was, sw), b = Buttons(now, sw);
                if (!a["b"].Equals(b["b"]) || !a["lt"].Equals(b["lt"]) || !a["rt"].Equals(b["rt"])) Say(b);
            }
            was = now;
            Thread.Sleep(100);
            slots = ReadSlots();
            slots.TryGetValue(n, out now);
        }
    }

    static int Main(string[] args)
    {
        if (File.Exists("bus-off"))
        {
            Say(new Dictionary<string, object> { { "error", "VigemBusNotFound" } });
            return 1;
        }
        Dictionary<string, object> settings = new Dictionary<string, object>();
        for (int i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--")) continue;
            string name = args[i].Substring(2);
            settings[name] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? (object)args[++i] : true;
        }
        object target, slot;
        settings.TryGetValue("target", out target);
        if (!settings.TryGetValue("slot", out slot)) slot = "0";
        Dictionary<int, string[]> slots = ReadSlots();
        Say(new Dictionary<string, object> {
            { "ready", true }, { "target", target == null || target.Equals("auto") ? "x360" : target }, { "settings", settings } });
        new Thread(() => Watch(int.Parse(slot.ToString()), slots)) { IsBackground = true }.Start();

        string line;
        while ((line = Console.In.ReadLine()) != null)
        {
            Dictionary<string, object> applied = new Dictionary<string, object>();
            foreach (string part in line.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0) applied[part.Substring(0, eq).Trim()] = part.Substring(eq + 1).Trim();
            }
            Say(new Dictionary<string, object> { { "applied", applied } });
        }
        return 0;
    }
}
