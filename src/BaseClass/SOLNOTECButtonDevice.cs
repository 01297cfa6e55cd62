/*
 * A device that is pressed, such as a scene; what a press does is left to each kind of button.
 */
namespace SOLNOTEC.BaseClass {
  public abstract class SOLNOTECButtonDevice : SOLNOTECBaseDevice {
    public abstract void setPress();
  }
}
