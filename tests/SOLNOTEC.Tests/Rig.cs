/*
 * Test helper: the KLF 200 stand-in started in-process on a free loopback port, and a
 * SOLNOTECVelux joined to it as the example joins it. Everything the two report lands in Events,
 * and Wait blocks on those reports until a condition holds, for ten seconds at most.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Klf200;
using SOLNOTEC.Devices;

namespace SOLNOTEC.Tests {
  internal sealed class Rig : IDisposable {
    public const string cPassword = "secret";

    public readonly Klf200Gateway Gateway = new Klf200Gateway(cPassword, new[] {
      "node 0 0x0040 1.0 0.5 Roof window",
      "node 1 0x0082 0.0 1.0 Office blind",
      "node 2 0x0340 0.5 0 Shutter",
      "scene 0 Morning",
      "scene 1 Night"
    });
    public readonly SOLNOTECVelux Velux = new SOLNOTECVelux();
    public readonly List<string> Events = new List<string>();

    private readonly AutoResetEvent mChanged = new AutoResetEvent(false);

    public Rig() {
      Gateway.onLog = line => note("gateway " + line);
      Velux.onBegin = () => note("begin");
      Velux.onEnd = () => note("end");
      Velux.onAdd = device => note("add " + device.ID);
      Velux.onUpdate = device => note("update " + device.ID);
      Velux.onError = message => note("error " + message);
      Velux.onInvalidIP = () => note("invalid IP");
      Velux.onInvalidLogin = () => note("invalid login");
      Gateway.Start(0);
    }

    public bool Link(string password = cPassword) {
      return Velux.Link("127.0.0.1", Gateway.Port, password);
    }

    public VeluxNode Node(int id) {
      return Velux.Nodes.Single(node => node.NodeID == id);
    }

    public List<string> Seen(string prefix) {
      lock (Events) {
        return Events.Where(e => e.StartsWith(prefix)).ToList();
      }
    }

    public bool Wait(Func<bool> condition) {
      DateTime deadline = DateTime.UtcNow.AddSeconds(10);
      while (!condition()) {
        TimeSpan left = deadline - DateTime.UtcNow;
        if (left <= TimeSpan.Zero || !mChanged.WaitOne(left)) {
          return condition();
        }
      }
      return true;
    }

    public void Dispose() {
      Velux.Dispose();
      Gateway.Dispose();
    }

    private void note(string message) {
      lock (Events) {
        Events.Add(message);
      }
      mChanged.Set();
    }
  }
}
