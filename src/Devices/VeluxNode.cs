/*
 * Models one motorized window, blind, gate or shade as a cover device with a position, a movement
 * state and optional tilt. A node is created by number, then configure sets its type, model and
 * name. After that, ingest, reportMain and reportAvailable feed in gateway reports, and each
 * returns whether the visible state changed. User commands do nothing here beyond clamping and
 * tilt checks; they go to the owning SOLNOTECVelux device's SetPosition, Stop and SetTilt methods.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices {
  public class VeluxNode : SOLNOTECCoverDevice {
    /// <summary>
    /// The owning device receives every command from the set* overrides below.
    /// </summary>
    private SOLNOTECVelux mDevice;
    private int mNodeID;
    private int mType;
    private int mVariation;
    private int mPlacement;
    /// <summary>
    /// 0xFF until the first ingest stores a reported operating state.
    /// </summary>
    private int mState = 0xFF;
    /// <summary>
    /// Holds the orientation from category(): 0 means no tilt, and 1 or 3 turn on the tilt
    /// capabilities in configure.
    /// </summary>
    private int mTiltParameter;
    private bool mRain;
    private bool mLowPower;

    internal VeluxNode(SOLNOTECVelux device, int nodeID) {
      mDevice = device;

      this.nodeID(nodeID);

      // The node number serves as Index, Number and the "nodeN" ID, so nodes with the same number
      // share an ID.
      Index = nodeID;
      Number = nodeID;

      ID = string.Format("node{0}", nodeID);
      Manufacturer = "VELUX";

      // Every node offers position, stop and transition; tilt capabilities are set later, in
      // configure.
      hasPosition = true;
      hasStop = true;
      hasTransition = true;
      isAvailable = true;
    }

    public int NodeID {
      get { return mNodeID; }
    }

    private void nodeID(int value) {
      mNodeID = value;
    }

    public int NodeType {
      get { return mType; }
    }

    internal void nodeType(int value) {
      mType = value;
    }

    public int Variation {
      get { return mVariation; }
    }

    internal void variation(int value) {
      mVariation = value;
    }

    public int Placement {
      get { return mPlacement; }
    }

    internal void placement(int value) {
      mPlacement = value;
    }

    public int NodeState {
      get { return mState; }
    }

    internal void nodeState(int value) {
      mState = value;
    }

    public int TiltParameter {
      get { return mTiltParameter; }
    }

    internal void tiltParameter(int value) {
      mTiltParameter = value;
    }

    public bool hasRainSensor {
      get { return mRain; }
    }

    internal void rain(bool value) {
      mRain = value;
    }

    public bool isLowPower {
      get { return mLowPower; }
    }

    internal void lowPower(bool value) {
      mLowPower = value;
    }

    public override string ToString() {
      return string.Format(
        "Node {0} '{1}', Type {2}, Category = {3}, State = {4}, Position = {5}"
          + ((hasTilt) ? ", Tilt {6}" : "")
          + ((isAvailable) ? " [active]" : " [INACTIVE]"),
        ID, Name, NodeType, Category, state, position, tilt
      );
    }

    /// <summary>
    /// Unlisted types return null with category shade and orientation 0; configure then builds a
    /// fallback model text and returns false.
    /// </summary>
    internal static string category(
      int type,
      out SOLNOTECCoverCat category,
      out int orientation
    ) {
      category = SOLNOTECCoverCat.shade;
      orientation = 0;

      switch (type) {
        case 0x40:
          orientation = 1;
          return "Roof Window";

        case 0x80:
          return "Exterior Venetian";

        case 0x81:
          orientation = 3;
          return "Vertical Interior Blind";

        case 0x82:
          orientation = 3;
          return "Venetian Blind";

        case 0xC0:
          return "Louver Blind";

        case 0x100:
          return "Curtain Track";

        case 0x101:
          return "Projection Screen";

        case 0x280:
          return "Cellular/Honeycomb";

        case 0x340:
          return "Shutter";

        case 0x400:
        case 0x401:
          return "Blind";

        case 0x440:
          orientation = 3;
          return "Curtain Awning";

        case 0x480:
          orientation = 3;
          return "Curtains";

        case 0x600:
          return "Spot Light";

        case 0x601:
          return "Spot Light";

        case 0x740:
          return "Curtain Drive / Curtain Pad";

        // Only these types get a category other than shade.
        case 0x4C0:
          category = SOLNOTECCoverCat.curtain;
          return "Curtain Motor";

        case 0x140:
        case 0x17A:
          category = SOLNOTECCoverCat.garagedoor;
          return "Garage Door Opener";

        case 0x1C0:
        case 0x1FA:
          category = SOLNOTECCoverCat.gate;
          return "Gate Opener";

        default:
          return null;
      }
    }

    internal bool configure(
      int type,
      string name,
      int variation,
      int placement,
      bool lowPower,
      string serialNumber
    ) {
      onConsole?.Invoke(string.Format(
        "VeluxNode.configure({0}, Type = {1}, Name = '{2}', "
          + "Variation = {3}, Placement = {4}, LowPower = {5}, SN = '{6}')",
        NodeID, type, name, variation, placement, lowPower, serialNumber
      ));

      SOLNOTECCoverCat category;
      int orientation;
      string model = VeluxNode.category(
        type, out category, out orientation
      );

      // The stored fields are set before naming, because configureName may need Model for its
      // fallback.
      nodeType(type);
      this.variation(variation);
      this.placement(placement);
      this.lowPower(lowPower);
      // The rain-sensor flag is true only for type 0x101.
      rain(type == 0x101);

      SerialNumber = (serialNumber != null) ? serialNumber : string.Empty;
      Category = category;
      // An unknown type such as 0x1234 becomes the model "Type 0x1234".
      Model = (model != null) ? model : string.Format("Type 0x{0:X4}", type);

      tiltParameter(orientation);
      // Orientations 1 and 3 both just enable tilt; the value itself stays available through
      // TiltParameter.
      hasTilt = orientation > 0;
      hasOpenTilt = hasTilt;
      hasCloseTilt = hasTilt;

      // This runs after Model is set, because a blank name falls back to the model text.
      configureName(name);

      // The result reports only whether the type was recognised; the node is configured either
      // way.
      return (model != null);
    }

    internal bool configureName(string name) {
      onConsole?.Invoke(string.Format(
        "VeluxNode.configureName({0}, Name = '{1}')",
        NodeID, name
      ));

      // A blank name for node 3 of type 0x40 gives "Roof Window #3".
      string value = string.IsNullOrWhiteSpace(name)
        ? string.Format("{0} #{1}", Model, NodeID)
        : name.Trim();

      // Comparing before the assignment tells the caller whether the name really changed.
      bool changed = (value != Name);
      Name = value;

      return changed;
    }

    internal bool ingest(
      int operatingState,
      ushort main,
      ushort target,
      ushort tilt
    ) {
      onConsole?.Invoke(string.Format(
        "VeluxNode.ingest({0}, Type = 0x{1:X4}, Main = 0x{2:X4}, "
          + "Functional = 0x{3:X4}, Tilt = 0x{4:X4})",
        Name, operatingState, main, target, tilt
      ));

      // State, position, tilt and availability are captured as text, and the return compares them
      // with the same format afterward, so a node that becomes available again also reports true.
      string snapshot = string.Format(
        "{0}/{1}/{2}/{3}", state, position, this.tilt, isAvailable
      );
      // Both values go through open(), so raw values above cMax become -1.0 and are skipped below.
      double mainOpen = VeluxFrame.open(main);
      double targetOpen = VeluxFrame.open(target);

      nodeState(operatingState);
      // Any report marks the node available, even when its position is out of range.
      isAvailable = true;

      // Out-of-range positions leave the previous position, state and isOn untouched.
      if (mainOpen >= 0.0) {
        position = mainOpen;

        // The node counts as moving only when the operating state is 4, the target is known and it
        // differs by at least 0.005; main 0.40 and target 0.70 give opening.
        if (
          operatingState == 0x0004
            && targetOpen >= 0.0
            && Math.Abs(targetOpen - mainOpen) >= 0.005
        ) {
          state = (targetOpen > mainOpen)
            ? SOLNOTECMoveState.opening
            : SOLNOTECMoveState.closing;
        } else {
          // Otherwise the state comes from position alone: at most 0.005 is closed, at least 0.995
          // is open, and anything between is stop.
          state = (mainOpen <= 0.005)
            ? SOLNOTECMoveState.closed
            : (mainOpen >= 0.995)
              ? SOLNOTECMoveState.open
              : SOLNOTECMoveState.stop;
        }

        // isOn is true when the cover is fully closed.
        isOn = mainOpen <= 0.005;
        isInitialized = true;
      }

      // Tilt is updated only on tilt-capable nodes, and only for in-range raw values.
      double tiltOpen = VeluxFrame.tilt(tilt);
      if (hasTilt && tiltOpen >= 0.0) {
        this.tilt = tiltOpen;
      }

      return snapshot != string.Format(
        "{0}/{1}/{2}/{3}", state, position, this.tilt, isAvailable
      );
    }

    /// <summary>
    /// Sets opening or closing before any report arrives; a target within 0.005 of the position
    /// leaves the state as it is, and position waits for later reports.
    /// </summary>
    internal void beginMove(double target) {
      onConsole?.Invoke(string.Format(
        "VeluxNode.beginMove({0}, Target = {1})",
        Name, target
      ));

      if (Math.Abs(target - position) < 0.005) {
        return;
      }

      state = (target > position)
        ? SOLNOTECMoveState.opening
        : SOLNOTECMoveState.closing;
    }

    internal bool reportMain(ushort main) {
      onConsole?.Invoke(string.Format(
        "VeluxNode.reportMain({0}, Main = 0x{1:X4})",
        Name, main
      ));

      // The snapshot covers only state and position, so the return ignores tilt and availability.
      string snapshot = string.Format("{0}/{1}", state, position);
      double current = VeluxFrame.open(main);

      if (current >= 0.0) {
        position = current;
        isOn = current <= 0.005;
      }

      // Only a move in progress is settled here; a stopped, open or closed state is kept even if
      // the position changed.
      if (
        state == SOLNOTECMoveState.opening
          || state == SOLNOTECMoveState.closing
      ) {
        state = (position <= 0.005)
          ? SOLNOTECMoveState.closed
          : (position >= 0.995)
            ? SOLNOTECMoveState.open
            : SOLNOTECMoveState.stop;
      }

      return snapshot != string.Format("{0}/{1}", state, position);
    }

    internal bool reportAvailable(bool available) {
      onConsole?.Invoke(string.Format(
        "VeluxNode.reportAvailable({0}, Available = {1})",
        Name, available
      ));
      // Returns true only when availability actually flips.
      bool changed = (available != isAvailable);
      isAvailable = available;
      return changed;
    }

    /// <summary>
    /// Keeps user values in 0.0..1.0 before they reach the device.
    /// </summary>
    internal static double clamp(double value) {
      return (value < 0.0) ? 0.0 : ((value > 1.0) ? 1.0 : value);
    }

    public override void setOpen() {
      onConsole?.Invoke("VeluxNode('" + Name + "').setOpen()");
      // 1.0 is fully open and 0.0 fully closed, the same scale as VeluxFrame.open.
      mDevice.SetPosition(this, 1.0);
    }

    public override void setClose() {
      onConsole?.Invoke("VeluxNode('" + Name + "').setClose()");
      mDevice.SetPosition(this, 0.0);
    }

    public override void setStop() {
      onConsole?.Invoke("VeluxNode('" + Name + "').setStop()");
      mDevice.Stop(this);
    }

    public override void setPosition(double value) {
      onConsole?.Invoke(string.Format(
        "VeluxNode('{0}').setPosition({1})", Name, value
      ));
      mDevice.SetPosition(this, clamp(value));
    }

    public override void setTiltOpen() {
      onConsole?.Invoke(string.Format(
        "VeluxNode('{0}').setTiltOpen() [hasTilt = {1}]", Name, hasTilt
      ));
      // Tilt requests on nodes without tilt are logged and then dropped.
      if (hasTilt) {
        mDevice.SetTilt(this, 1.0);
      }
    }

    public override void setTiltClose() {
      onConsole?.Invoke(string.Format(
        "VeluxNode('{0}').setTiltClose() [hasTilt = {1}]", Name, hasTilt
      ));
      if (hasTilt) {
        mDevice.SetTilt(this, 0.0);
      }
    }

    public override void setTiltPosition(double value) {
      onConsole?.Invoke(string.Format(
        "VeluxNode('{0}').setTiltPosition({1}) [hasTilt = {2}]",
        Name, value, hasTilt
      ));
      if (hasTilt) {
        mDevice.SetTilt(this, clamp(value));
      }
    }
  }
}
