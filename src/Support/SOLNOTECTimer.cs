/*
 * Calls back once after the given number of seconds, or every that many seconds while repeat is
 * true; with now set, the first call comes at once. Dispose stops it.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support {
  public class SOLNOTECTimer : IDisposable {
    private Timer mTimer;

    public SOLNOTECTimer(Action callback, int seconds, bool repeat, bool now) {
      int period = seconds * 1000;
      mTimer = new Timer(
        state => callback(), null,
        now ? 0 : period, repeat ? period : Timeout.Infinite
      );
    }

    public void Dispose() {
      mTimer.Dispose();
    }
  }
}
