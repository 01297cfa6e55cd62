/*
 * The device behind an SDK button list.
 */
namespace SOLNOTEC.BaseClass {
  public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice {
  }
}
