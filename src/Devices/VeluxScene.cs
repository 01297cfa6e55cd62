/*
 * Represents one gateway scene as a button device whose press is forwarded to the owning
 * SOLNOTECVelux device. A scene is built from a number and a name and is marked initialised and
 * available at once. Later name and availability updates return whether anything changed.
 */
using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices {
  public class VeluxScene : SOLNOTECButtonDevice {
    private SOLNOTECVelux mDevice;
    private int mSceneID;

    internal VeluxScene(SOLNOTECVelux device, int sceneID, string name) {
      mDevice = device;

      // The scene number becomes both Index and the "sceneN" ID.
      this.sceneID(sceneID);

      Index = sceneID;
      ID = string.Format("scene{0}", sceneID);
      Manufacturer = "VELUX";
      Model = "Scene";
      isInitialized = true;
      isAvailable = true;

      // This runs after SceneID is set, because a blank name falls back to "Scene #N".
      this.configureName(name);
    }

    public int SceneID {
      get { return mSceneID; }
    }

    private void sceneID(int value) {
      mSceneID = value;
    }

    public override string ToString() {
      return "Scene '" + ID + "': " + Name
          + ((isAvailable) ? " [active]" : " [INACTIVE]");
    }

    internal bool configureName(string name) {
      onConsole?.Invoke(string.Format(
        "VeluxScene.configureName({0}, '{1}')", SceneID, name
      ));

      string value = string.IsNullOrWhiteSpace(name)
        ? string.Format("Scene #{0}", SceneID)
        : name.Trim();

      // Comparing before the assignment tells the caller whether to publish the new name.
      bool changed = (value != Name);
      Name = value;

      return changed;
    }

    internal bool reportAvailable(bool available) {
      onConsole?.Invoke(string.Format(
        "VeluxScene.reportAvailable({0}, Available = {1})",
        Name, available
      ));
      bool changed = (available != isAvailable);
      isAvailable = available;
      return changed;
    }

    public override void setPress() {
      onConsole?.Invoke("VeluxScene('" + Name + "').setPress()");
      // A press changes no state here; the device's Activate handles it.
      mDevice.Activate(this);
    }
  }
}
