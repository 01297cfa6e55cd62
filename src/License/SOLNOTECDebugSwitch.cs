/*
 * Turns a debug mode on or off from several sources: the atStart flag, two file flags watched
 * through SOLNOTECFileFlag, and an optional alsoOn callback polled by SOLNOTECPolling. Every
 * change funnels into guardOn, which recomputes the combined state under a lock, prints a console
 * line and starts the logger when debug turns on. It then calls onChanged outside the lock. alsoOn
 * must be assigned before Start, since the poller is created only when it is set; Dispose stops
 * the poller, the flags and the logger.
 */
using System;
using System.Reflection;
using Crestron.SimplSharp;
using SOLNOTEC.Support;

namespace SOLNOTEC.License {
  /// <summary>
  /// Thin facade over SOLNOTECFileFlag and SOLNOTECPolling.
  /// </summary>
  public class SOLNOTECDebugSwitch : IDisposable {
    public Action<bool> onChanged;
    public Action<string,Exception> onException;
    public Action<string> onConsole;
    /// <summary>
    /// An extra on-condition; an exception it throws is reported and counts as false.
    /// </summary>
    public Func<bool> alsoOn;

    private bool mOn;
    private Assembly mAssembly;
    private string mModule;
    /// <summary>
    /// atStart keeps debug on for good, because guardOn ORs it in and the other sources cannot turn
    /// it off.
    /// </summary>
    private bool mAtStart;
    private SOLNOTECFileFlag mSwitch;
    private SOLNOTECFileFlag mDebugSwitch;
    private SOLNOTECPolling mPolling;
    private bool mAlsoOn;
    private bool mDisposed;
    private SOLNOTECLogger mLogger = new SOLNOTECLogger();
    private string mDriverVersion = "[0.0.0]";
    /// <summary>
    /// Guards the recompute and the update of mOn, since flag and poller callbacks can call guardOn
    /// concurrently.
    /// </summary>
    private object mLockOn = new object();

    public SOLNOTECDebugSwitch(
      Assembly assembly, string module, bool atStart
    ) {
      mAssembly = assembly;
      mModule = module;
      mAtStart = atStart;
      mOn = atStart;
      // With atStart the logger runs from construction, before Start is called.
      if (isOn) {
        this.startLogger();
      }
    }

    public SOLNOTECLogger Logger {
      get { return mLogger; }
    }

    private void setLogger(SOLNOTECLogger logger) {
      mLogger = logger;
    }

    public bool isOn {
      get { return mOn; }
    }

    private void setOn(bool value) {
      mOn = value;
    }

    public string driverVersion {
      get { return mDriverVersion; }
    }

    private void setDriverVersion(string value) {
      mDriverVersion = value;
    }

    public void Dispose() {
      onConsole?.Invoke("SOLNOTECDebugSwitch.Dispose()");
      mDisposed = true;
      if (mPolling != null) {
        mPolling.Dispose();
      }
      if (mSwitch != null) {
        mSwitch.Dispose();
      }
      if (mDebugSwitch != null) {
        mDebugSwitch.Dispose();
      }
      if (Logger != null) {
        Logger.Stop();
      }
    }

    public void Start() {
      string module = mAssembly.GetName().Name;
      setDriverVersion(SOLNOTECLicenseFiles.driverVersion(mAssembly));

      if (driverVersion == string.Empty) {
        setDriverVersion("[0.0.0]");
      }
      onConsole?.Invoke("SOLNOTECDebugSwitch.Start('" + module);

      if (mAtStart) {
        CrestronConsole.PrintLine(
          mModule + " " + driverVersion + " DEBUG mode"
        );
      }
      // One flag is named after the assembly and the other is the shared "debug" flag; either one
      // being set turns debug on.
      mSwitch = new SOLNOTECFileFlag("license", module);
      mDebugSwitch = new SOLNOTECFileFlag("license", "debug");

      foreach (SOLNOTECFileFlag flag in new[] { mSwitch, mDebugSwitch }) {
        flag.onException = flagException;
        // A flag change goes to guardOn(bool), which ignores the value and recomputes from every
        // source.
        flag.onChanged = guardOn;
        flag.Start();
      }

      // Without alsoOn there is nothing to poll, so no poller is created.
      if (alsoOn == null) {
        return;
      }

      mPolling = new SOLNOTECPolling();
      mPolling.lowPriority = false;
      // A poller exception goes to pollingException, which only forwards it to
      // onException.
      mPolling.onException = pollingException;
      mPolling.onTimedout = pollingManual;
      mPolling.Start(30);
      // One immediate poll means a callback that is already true takes effect without waiting for
      // the first timeout.
      pollingManual();
    }

    private void pollingManual() {
      // Poll ticks that arrive after Dispose are ignored.
      if (mDisposed) {
        return;
      }

      bool value = false;
      try {
        value = ((alsoOn != null) && alsoOn());
      } catch (Exception x) {
        if (onException != null) {
          onException("pollingManual too", x);
        }
      }
      // Only a change in alsoOn's result leads to a recompute, not every poll.
      if (value == mAlsoOn) {
        return;
      }

      mAlsoOn = value;
      guardOn();
    }

    public void Log(string message) {
      Logger.Log(message);
    }

    private void guardOn() {
      onConsole?.Invoke("SOLNOTECDebugSwitch.guardOn()");
      if (mDisposed) {
        return;
      }

      bool newOn;

      lock (mLockOn) {
        newOn = mAtStart || mAlsoOn
             || ((mSwitch != null) && mSwitch.isSet)
             || ((mDebugSwitch != null) && mDebugSwitch.isSet);

        // If the combined state is unchanged, there is no console line and no callback.
        if (newOn == isOn) {
          return;
        }

        CrestronConsole.PrintLine(
          mModule + " " + driverVersion + " DEBUG mode "
            + (newOn ? "started" : "stopped")
        );

        setOn(newOn);

        // Turning debug off leaves the logger running; Logger.Stop is called only from Dispose.
        if (newOn) {
          this.startLogger();
        }
      }

      // The callback runs after the lock is released, so handlers do not run while mLockOn is
      // held.
      if (onChanged != null) {
        onChanged(newOn);
      }
    }

    private void startLogger() {
      Logger.Start();
      // The console printer is attached only when no display handler exists, so one the caller
      // assigned is kept.
      if (Logger.displayMessage == null) {
        Logger.displayMessage = logger;
      }
    }

    private void flagException(string reason, Exception x) {
      if (onException != null) {
        onException(reason, x);
      }
    }

    private void guardOn(bool value) {
      guardOn();
    }

    private void pollingException(string reason, Exception x) {
      if (onException != null) {
        onException(reason, x);
      }
    }

    private void logger(string message) {
      CrestronConsole.PrintLine(
        mModule + " " + message
      );
    }
  }
}
