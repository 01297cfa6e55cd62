/*
 * Calls onTimedout every given number of seconds on its own thread, below normal priority when
 * lowPriority is set. An exception from onTimedout goes to onException. Dispose ends the thread.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support {
  public class SOLNOTECPolling : IDisposable {
    public bool lowPriority;
    public Action onTimedout;
    public Action<string, Exception> onException;

    private ManualResetEvent mStop = new ManualResetEvent(false);

    public void Start(int seconds) {
      Thread thread = new Thread(() => run(seconds)) {
        IsBackground = true,
        Priority = lowPriority ? ThreadPriority.BelowNormal : ThreadPriority.Normal
      };
      thread.Start();
    }

    public void Dispose() {
      mStop.Set();
    }

    private void run(int seconds) {
      while (!mStop.WaitOne(seconds * 1000)) {
        try {
          onTimedout?.Invoke();
        } catch (Exception x) {
          onException?.Invoke("SOLNOTECPolling.onTimedout", x);
        }
      }
    }
  }
}
