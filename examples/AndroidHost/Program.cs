// The host example: plays the Android phone for BrisaTix (see DESIGN.md). It installs the app,
// plugs in the stand-in boards named on the command line, launches MainActivity and reads host
// commands from standard input: "hybrid:<action>?<data>", "attach", "detach", "back",
// "tap <button text>", "sleep <ms>". End of input ends the run.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Android.Hardware.Usb;
using BrisaTix.Droid;
using StandIn;

string rules = "";
bool deny = false;
var deviceSpecs = new List<string[]>();
var accessorySpecs = new List<string[]>();
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--device": deviceSpecs.Add(args[++i].Split(':', 3)); break;
        case "--accessory": accessorySpecs.Add(args[++i].Split(':', 2)); break;
        case "--replies": rules = File.ReadAllText(args[++i]); break;
        case "--deny": deny = true; break;
        default:
            Console.Error.WriteLine("usage: AndroidHost [--device VID:PID[:ProductName]]... [--accessory Manufacturer:Model] [--replies FILE] [--deny]");
            return 2;
    }
}

var devices = deviceSpecs.ConvertAll(spec => new UsbDevice(int.Parse(spec[0], NumberStyles.HexNumber), int.Parse(spec[1], NumberStyles.HexNumber), spec.Length > 2 ? spec[2] : null, new Board(rules)));
var accessories = accessorySpecs.ConvertAll(spec => new UsbAccessory(spec[0], spec[1], new Board(rules)));

void Attach()
{
    devices.ForEach(Phone.Plug);
    accessories.ForEach(Phone.Plug);
}

void Detach()
{
    devices.ForEach(Phone.Unplug);
    accessories.ForEach(Phone.Unplug);
}

Phone.Install(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml"));
Phone.DenyPermission = deny;
Attach();
Phone.Launch<MainActivity>();

string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.StartsWith("hybrid:")) Phone.Navigate(line);
    else if (line == "attach") Attach();
    else if (line == "detach") Detach();
    else if (line == "back") Phone.Back();
    else if (line.StartsWith("tap ")) Phone.Tap(line.Substring(4));
    else if (line.StartsWith("sleep ")) Thread.Sleep(int.Parse(line.Substring(6)));
    else if (line.Length > 0) Console.Error.WriteLine("unknown command: " + line);
}
Phone.Finish();
return 0;
