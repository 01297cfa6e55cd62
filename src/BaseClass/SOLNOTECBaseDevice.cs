/*
 * The identity every device shares: its ID, index, name, maker, model, serial number and address,
 * whether it is available and initialised, and the console it logs to.
 */
using System;

namespace SOLNOTEC.BaseClass {
  public class SOLNOTECBaseDevice {
    public Action<string> onConsole;

    public string ID { get; set; }
    public int Index { get; set; }
    public string Name { get; set; }
    public string Manufacturer { get; set; }
    public string Model { get; set; }
    public string SerialNumber { get; set; }
    public string Address { get; set; }
    public bool isAvailable { get; set; }
    public bool isInitialized { get; set; }
  }
}
