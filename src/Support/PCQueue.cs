/*
 * A bounded producer/consumer queue: TryEnqueue adds an item, or returns false when the queue is
 * full, and one worker thread of the given priority hands each item to onDequeued in order. Start
 * runs the worker and does nothing while it already runs; Stop ends it and drops what is queued.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SOLNOTEC.Support {
  public class PCQueue<T> : IDisposable {
    public Action<T> onDequeued;

    private string mName;
    private ThreadPriority mPriority;
    private BlockingCollection<T> mItems;
    private CancellationTokenSource mStop;
    private Thread mThread;
    private object mLock = new object();

    public PCQueue(string name, ThreadPriority priority, int capacity) {
      mName = name;
      mPriority = priority;
      mItems = new BlockingCollection<T>(capacity);
    }

    public bool TryEnqueue(T item) {
      return mItems.TryAdd(item);
    }

    public void Start() {
      lock (mLock) {
        if (mThread != null) {
          return;
        }
        mStop = new CancellationTokenSource();
        CancellationToken token = mStop.Token;
        mThread = new Thread(() => run(token)) {
          Name = mName, Priority = mPriority, IsBackground = true
        };
        mThread.Start();
      }
    }

    /// <summary>
    /// With wait set, Stop returns only after the worker has finished its current item.
    /// </summary>
    public void Stop(bool wait) {
      Thread thread;
      lock (mLock) {
        thread = mThread;
        mThread = null;
        mStop?.Cancel();
      }
      T item;
      while (mItems.TryTake(out item)) {
      }
      if (wait && thread != null && thread != Thread.CurrentThread) {
        thread.Join();
      }
    }

    public void Dispose() {
      Stop(false);
    }

    private void run(CancellationToken token) {
      try {
        foreach (T item in mItems.GetConsumingEnumerable(token)) {
          onDequeued?.Invoke(item);
        }
      } catch (OperationCanceledException) {
      }
    }
  }
}
