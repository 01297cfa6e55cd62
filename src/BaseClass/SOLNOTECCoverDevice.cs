/*
 * A motorised cover: its capabilities, its movement state, and its position and tilt as open
 * fractions (1.0 = open). The commands are left to each kind of cover.
 */
namespace SOLNOTEC.BaseClass {
  public enum SOLNOTECCoverCat {
    shade,
    curtain,
    garagedoor,
    gate
  }

  public enum SOLNOTECMoveState {
    opening,
    closing,
    open,
    closed,
    stop
  }

  public abstract class SOLNOTECCoverDevice : SOLNOTECBaseDevice {
    public int Number { get; set; }
    public SOLNOTECCoverCat Category { get; set; }
    public bool hasPosition { get; set; }
    public bool hasStop { get; set; }
    public bool hasTransition { get; set; }
    public bool hasTilt { get; set; }
    public bool hasOpenTilt { get; set; }
    public bool hasCloseTilt { get; set; }
    public SOLNOTECMoveState state { get; set; }
    public double position { get; set; }
    public double tilt { get; set; }
    public bool isOn { get; set; }

    public abstract void setOpen();
    public abstract void setClose();
    public abstract void setStop();
    public abstract void setPosition(double value);
    public abstract void setTiltOpen();
    public abstract void setTiltClose();
    public abstract void setTiltPosition(double value);
  }
}
