/*
 * Hands each logged message to displayMessage while the logger is started; messages logged while
 * it is stopped are dropped.
 */
using System;

namespace SOLNOTEC.Support {
  public class SOLNOTECLogger {
    public Action<string> displayMessage;

    private volatile bool mStarted;

    public void Start() {
      mStarted = true;
    }

    public void Stop() {
      mStarted = false;
    }

    public void Log(string message) {
      if (mStarted) {
        displayMessage?.Invoke(message);
      }
    }
  }
}
