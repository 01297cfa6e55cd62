/*
 * Frame rules: VeluxFrame build and parse through SOLNOTECSlip's decoder.
 */
using System.Collections.Generic;
using SOLNOTEC.Devices;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests {
  public class FrameTests {
    private static List<byte[]> decode(params byte[][] chunks) {
      List<byte[]> frames = new List<byte[]>();
      SOLNOTECSlip slip = new SOLNOTECSlip { onFrame = frames.Add };
      foreach (byte[] chunk in chunks) {
        slip.add(chunk);
      }
      return frames;
    }

    [Fact]
    public void BuildThroughSlipParsesBack() {
      List<byte[]> frames = decode(VeluxFrame.build(VeluxCommand.GetStateCfm, new byte[] { 0x12, 0x34 }));

      Assert.Single(frames);
      Assert.True(VeluxFrame.parse(frames[0], out ushort command, out byte[] data));
      Assert.Equal(VeluxCommand.GetStateCfm, command);
      Assert.Equal(new byte[] { 0x12, 0x34 }, data);
    }
  }
}
