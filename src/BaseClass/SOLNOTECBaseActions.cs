/*
 * A device that links to a host and reports what it finds: its firmware, whether it is linked and
 * online, and the events for errors, exceptions, a discovery pass (onBegin, onAdd, onEnd), device
 * updates, a bad address and a refused login.
 */
using System;

namespace SOLNOTEC.BaseClass {
  public class SOLNOTECBaseActions : SOLNOTECBaseDevice {
    public Action<string> onError;
    public Action<string, Exception> onException;
    public Action onBegin;
    public Action onEnd;
    public Action onInvalidIP;
    public Action onInvalidLogin;
    public Action<SOLNOTECBaseDevice> onAdd;
    public Action<SOLNOTECBaseDevice> onUpdate;

    public string FirmwareVersion { get; set; }
    public bool isOnline { get; set; }
    public bool isLinked { get; set; }

    public virtual void Dispose() {
    }
  }
}
