/*
 * One test a job that needs no gateway: the debug switch, the OS version reader and the interlock
 * list.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;
using Xunit;

namespace SOLNOTEC.Tests {
  /// <summary>
  /// Tests jobs that run without a gateway. The class implements ICPLLCOwner so it can pass itself
  /// as the owner of the interlock list. The debug test works in a license folder under the current
  /// directory and waits at most ten seconds for each event.
  /// </summary>
  public class LocalJobTests : ICPLLCOwner {
    [Fact]
    public void DebugSwitchFollowsTheFlagFileAndAtStartKeepsItOn() {
      // Removing the flag file first makes the test start with it absent, so the first change seen
      // must be to on.
      string file = Path.Combine("license", "debug");
      Directory.CreateDirectory("license");
      File.Delete(file);
      BlockingCollection<bool> changes = new BlockingCollection<bool>();
      SemaphoreSlim keptChecks = new SemaphoreSlim(0);

      // The two switches differ only in the last argument; the one built with true stays on after
      // the file goes.
      using (SOLNOTECDebugSwitch debug = new SOLNOTECDebugSwitch(typeof(SOLNOTECVelux).Assembly, "SOLNOTEC", false))
      using (SOLNOTECDebugSwitch kept = new SOLNOTECDebugSwitch(typeof(SOLNOTECVelux).Assembly, "SOLNOTEC", true)) {
        debug.onChanged = changes.Add;
        // Counts the kept switch's checks by its console messages ending in guardOn().
        kept.onConsole = message => { if (message.EndsWith("guardOn()")) keptChecks.Release(); };
        debug.Start();
        kept.Start();
        Assert.False(debug.isOn);

        // Each switch checks the file on its own clock, so both see it come before it goes.
        File.WriteAllText(file, string.Empty);
        Assert.True(changes.TryTake(out bool on, 10000) && on && debug.isOn);
        Assert.True(keptChecks.Wait(10000));
        File.Delete(file);
        Assert.True(changes.TryTake(out on, 10000) && !on && !debug.isOn);
        Assert.True(keptChecks.Wait(10000));
        Assert.True(kept.isOn);
      }
    }

    [Fact]
    public void HomeVersionReadsTheConsoleAnswer() {
      // The string also holds v2.8 and v2.8.1; only the number after OS counts, cut to major and
      // minor, so 3.2.15 gives 3.2.
      Environment.SetEnvironmentVariable("CRESTRON_CONSOLE_VER", "CP4 Cntrl Eng [v2.8 (Jan 01 2026), #00000000] 'CP4: v2.8.1 | OS 3.2.15");

      Assert.Equal("3.2", SOLNOTECHomeVersion.version());
      // atLeast compares the major first: 2.9 passes because 2 is below 3, while 3.3 and 4.0 fail.
      Assert.True(SOLNOTECHomeVersion.atLeast(3, 2));
      Assert.True(SOLNOTECHomeVersion.atLeast(2, 9));
      Assert.False(SOLNOTECHomeVersion.atLeast(3, 3));
      Assert.False(SOLNOTECHomeVersion.atLeast(4, 0));
    }

    [Fact]
    public void InterlockListKeepsTheLastModeCurrent() {
      CPLLCSDKDeviceListInterlock modes = new CPLLCSDKDeviceListInterlock(
        this, new SOLNOTECListButtonsDevice { Name = "Modes" }, "Mode"
      );
      // Current is empty before any mode is set and then holds the last mode set.
      Assert.Equal(string.Empty, modes.Current);
      modes.setMode("Night");
      modes.setMode("Day");
      Assert.Equal("Day", modes.Current);
    }
  }
}
