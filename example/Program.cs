/*
 * Does the control program's part with the library: dotnet run --project example -- <host> <port>
 * <password>. It links a SOLNOTECVelux gateway device, prints what the device reports, turns the
 * driver's console log on while the file license/debug exists, and drives the devices from typed
 * commands, as a keypad would.
 */
using System;
using System.Globalization;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;

namespace Example {
  /// <summary>
  /// Program has no members besides Main; a new instance serves only as the owner handed to the
  /// mode list below.
  /// </summary>
  public class Program : ICPLLCOwner {
    private const string cHelp =
      "commands: list, open|close|stop <node>, position|tilt <node> <0..1>, scene <id>, "
        + "check <password>, mode <name>, quit";

    /// <summary>
    /// Returns 2 when fewer than three arguments are given, and 0 once input ends or quit is typed.
    /// </summary>
    public static int Main(string[] args) {
      if (args.Length < 3) {
        Console.WriteLine("usage: example <host> <port> <password>");
        return 2;
      }
      string host = args[0];
      // int.Parse throws on a port that is not a whole number, so the program stops before
      // anything is linked.
      int port = int.Parse(args[1]);

      Console.WriteLine("OS version: '" + SOLNOTECHomeVersion.version() + "'");

      SOLNOTECVelux velux = new SOLNOTECVelux();
      velux.onAdd = device => Console.WriteLine("add: " + device);
      velux.onUpdate = device => Console.WriteLine("update: " + device);
      velux.onError = message => Console.WriteLine("error: " + message);
      velux.onInvalidIP = () => Console.WriteLine("invalid IP");
      velux.onInvalidLogin = () => Console.WriteLine("invalid login");

      SOLNOTECDebugSwitch debug = new SOLNOTECDebugSwitch(typeof(SOLNOTECVelux).Assembly, "SOLNOTEC", false);
      // The cast gives both branches of the conditional one delegate type; passing null turns the
      // console log off again.
      debug.onChanged = on => velux.setConsole(on ? debug.Log : (Action<string>)null);
      debug.Start();

      CPLLCSDKDeviceListInterlock modes = new CPLLCSDKDeviceListInterlock(
        new Program(), new SOLNOTECListButtonsDevice { Name = "Modes" }, "Mode"
      );

      // The command loop starts whether Link succeeded or not.
      Console.WriteLine("Link: " + velux.Link(host, port, args[2]));
      Console.WriteLine(cHelp);

      string line;
      while ((line = Console.ReadLine()) != null) {
        // Splitting at the first space only keeps inner spaces in rest, so "check my pass" checks
        // the password "my pass"; "position 3 0.5" gives verb "position", id 3 and value 0.5.
        string[] part = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        string verb = (part.Length > 0) ? part[0] : string.Empty;
        string rest = (part.Length > 1) ? part[1].Trim() : string.Empty;
        string[] words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int id = -1;
        // When parsing fails, id stays -1 and value stays -1.0; hasId and hasValue keep those
        // values from reaching a command.
        double value = -1.0;
        bool hasId = words.Length > 0 && int.TryParse(words[0], out id);
        // Invariant culture means "0.5" is read with a dot whatever the machine's locale.
        bool hasValue = words.Length > 1 && double.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        // Both lookups run for every line, even when the verb uses neither.
        VeluxNode node = velux.Nodes.FirstOrDefault(n => n.NodeID == id);
        VeluxScene scene = velux.Scenes.FirstOrDefault(s => s.SceneID == id);

        if (verb == "quit") {
          break;
        } else if (verb == "list") {
          Console.WriteLine(velux);
          velux.Nodes.ForEach(n => Console.WriteLine(n));
          velux.Scenes.ForEach(s => Console.WriteLine(s));
        } else if (verb == "check" && rest.Length > 0) {
          // A null result from checkLogin is printed as inconclusive.
          Console.WriteLine("checkLogin: " + (velux.checkLogin(host, port, rest)?.ToString() ?? "inconclusive"));
        } else if (verb == "mode" && rest.Length > 0) {
          modes.setMode(rest);
          Console.WriteLine("mode: " + modes.Current);
        } else if (verb == "scene" && hasId) {
          if (scene == null) {
            Console.WriteLine("no scene " + id);
          } else {
            scene.setPress();
          }
        } else if ((verb == "open" || verb == "close" || verb == "stop") && hasId
            || (verb == "position" || verb == "tilt") && hasId && hasValue) {
          if (node == null) {
            Console.WriteLine("no node " + id);
          } else if (verb == "open") {
            node.setOpen();
          } else if (verb == "close") {
            node.setClose();
          } else if (verb == "stop") {
            node.setStop();
          } else if (verb == "position") {
            node.setPosition(value);
          } else {
            node.setTiltPosition(value);
          }
        } else if (verb.Length > 0) {
          Console.WriteLine("can't read '" + line.Trim() + "'; " + cHelp);
        }
      }

      // Reached on quit or when ReadLine returns null at end of input.
      velux.Dispose();
      debug.Dispose();
      return 0;
    }
  }
}
