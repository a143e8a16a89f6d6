// Stand-in for the maker's display helper (a small Unity program that SARGAME.UnityTool() runs): it reports this
// machine's displays, read from the X server (xrandr, else xdpyinfo), and a device id derived from /etc/machine-id,
// as JSON { displays: [...], systeminfo: { deviceUniqueIdentifier } } written to the file given by --output (or stdout).
// The real tool can also show an identification number on each display (--selector); this one cannot and ignores it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

class Program
{
    static int Main(string[] args)
    {
        string output = null;
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i] == "--output") output = args[i + 1];

        var displays = new List<Dictionary<string, object>>();

        // xrandr --listmonitors:  " 0: +*DP-1 1920/527x1080/296+0+0  DP-1"
        foreach (Match m in Regex.Matches(Run("xrandr", "--listmonitors"), @"^\s*(\d+):\s+\+?(\*?)(\S+)\s+(\d+)/\d+x(\d+)/\d+\+(-?\d+)\+(-?\d+)", RegexOptions.Multiline))
            displays.Add(Display(int.Parse(m.Groups[1].Value), m.Groups[3].Value, int.Parse(m.Groups[4].Value), int.Parse(m.Groups[5].Value), m.Groups[2].Value == "*"));

        // xdpyinfo: "screen #0:\n  dimensions:    1920x1080 pixels"
        if (displays.Count == 0)
            foreach (Match m in Regex.Matches(Run("xdpyinfo", ""), @"^screen #(\d+):\s*\n\s*dimensions:\s+(\d+)x(\d+) pixels", RegexOptions.Multiline))
                displays.Add(Display(int.Parse(m.Groups[1].Value), "screen " + m.Groups[1].Value, int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value), m.Groups[1].Value == "0"));

        // with no primary output set, the desktop is on the first one
        if (displays.Count > 0 && !displays.Exists(d => (bool)d["primary"]))
            displays[0]["primary"] = true;

        string machine_id = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
        string device_id = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(machine_id))).ToLowerInvariant();

        var json = JsonConvert.SerializeObject(new Dictionary<string, object>()
        {
            ["displays"] = displays,
            ["systeminfo"] = new Dictionary<string, object>() { ["deviceUniqueIdentifier"] = device_id }
        }, Formatting.Indented);

        if (output != null)
            File.WriteAllText(output, json);
        else
            Console.WriteLine(json);
        return 0;
    }

    static Dictionary<string, object> Display(int index, string name, int width, int height, bool primary)
    {
        return new Dictionary<string, object>()
        {
            ["index"] = index,
            ["name"] = name,
            ["system_width"] = width,
            ["system_height"] = height,
            ["active"] = true,
            ["primary"] = primary
        };
    }

    static string Run(string file, string arguments)
    {
        try
        {
            var p = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false });
            string s = p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);
            return s;
        }
        catch
        {
            return "";     // tool not installed or no X server
        }
    }
}
