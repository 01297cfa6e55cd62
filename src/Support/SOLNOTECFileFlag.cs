/*
 * A flag that is set while the file folder/name exists under the working directory. Start checks
 * at once and then every cSeconds seconds, and onChanged reports each flip; an exception while
 * checking goes to onException. Dispose stops the checks.
 */
using System;
using System.IO;
using System.Threading;

namespace SOLNOTEC.Support {
  public class SOLNOTECFileFlag : IDisposable {
    public const int cSeconds = 2;

    public Action<bool> onChanged;
    public Action<string, Exception> onException;

    private string mPath;
    private volatile bool mSet;
    private Timer mTimer;

    public SOLNOTECFileFlag(string folder, string name) {
      mPath = Path.Combine(folder, name);
    }

    public bool isSet {
      get { return mSet; }
    }

    public void Start() {
      check();
      mTimer = new Timer(state => check(), null, cSeconds * 1000, cSeconds * 1000);
    }

    public void Dispose() {
      mTimer?.Dispose();
    }

    private void check() {
      try {
        bool value = File.Exists(mPath);
        if (value == mSet) {
          return;
        }
        mSet = value;
        onChanged?.Invoke(value);
      } catch (Exception x) {
        onException?.Invoke("SOLNOTECFileFlag(" + mPath + ")", x);
      }
    }
  }
}
