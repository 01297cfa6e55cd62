/*
 * Holds the 16-bit command codes exchanged with the gateway and turns an error notification code
 * into short readable text. Most codes come in request/confirm pairs where the confirm is the
 * request plus one, such as 0x0008 and 0x0009. Separate notification codes cover updates that
 * arrive without a request.
 */
namespace SOLNOTEC.Devices {
  /// <summary>
  /// VELUX KLF API 3 app-message commands.
  /// </summary>
  public static class VeluxCommand {
    /// <summary>
    /// The codes are ushort so each fits the two command bytes that VeluxFrame.build writes high
    /// byte first.
    /// </summary>
    public const ushort
      ErrorNtf               = 0x0000,
      GetVersionReq          = 0x0008,
      GetVersionCfm          = 0x0009,
      GetProtocolVersionReq  = 0x000A,
      GetProtocolVersionCfm  = 0x000B,
      GetStateReq            = 0x000C,
      GetStateCfm            = 0x000D,
      GetAllNodesReq         = 0x0202,
      GetAllNodesCfm         = 0x0203,
      GetAllNodesNtf         = 0x0204,
      GetAllNodesFinishedNtf = 0x0205,
      NodeInformationChangedNtf = 0x020C,
      NodeStatePositionNtf   = 0x0211,
      HouseMonitorEnableReq  = 0x0240,
      HouseMonitorEnableCfm  = 0x0241,
      HouseMonitorDisableReq = 0x0242,
      HouseMonitorDisableCfm = 0x0243,
      CommandSendReq         = 0x0300,
      CommandSendCfm         = 0x0301,
      CommandRunStatusNtf    = 0x0302,
      CommandRemainingTimeNtf = 0x0303,
      SessionFinishedNtf     = 0x0304,
      GetSceneListReq        = 0x040C,
      GetSceneListCfm        = 0x040D,
      GetSceneListNtf        = 0x040E,
      ActivateSceneReq       = 0x0412,
      ActivateSceneCfm       = 0x0413,
      SceneInformationChangedNtf = 0x0419,
      SetUtcReq              = 0x2000,
      SetUtcCfm              = 0x2001,
      PasswordEnterReq       = 0x3000,
      PasswordEnterCfm       = 0x3001;

    /// <summary>Decode KLF200 ErrorNtf code.</summary>
    public static string error(int code) {
      // Only five codes have their own text; any other value, zero included, falls back to hex, so
      // 0x03 gives "KLF error 0x0003".
      switch (code) {
        case 0x01: return "syntax error";
        case 0x02: return "illegal value";
        case 0x07: return "unknown command";
        case 0x08: return "wink pending";
        case 0x0C: return "wrong password";
        default:   return string.Format("KLF error 0x{0:X4}", code);
      }
    }
  }
}
