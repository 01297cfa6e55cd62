/*
 * Frame rules: VeluxFrame build and parse, SOLNOTECSlip across escaped bytes and split reads, and
 * the conversions between raw values and open fractions.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.Devices;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests {
  /// <summary>
  /// Checks the frame layer with fixed bytes and exact values. Frames built by VeluxFrame.build go
  /// through SOLNOTECSlip and parse back, and parse is fed frames that each break one rule. SLIP
  /// input arrives in chunks that cut an escape in two, and the open and tilt conversions are
  /// checked both ways at their ends and middle.
  /// </summary>
  public class FrameTests {
    /// <summary>
    /// Feeds the chunks to one SOLNOTECSlip in order, so state left by one chunk, such as a pending
    /// escape, carries into the next; returns every frame it completed.
    /// </summary>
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

    [Fact]
    public void BuildLaysOutAKnownFrameAndRefusesTooMuchData() {
      // Traced: 0xC0 opens and closes the frame, 0x04 counts one data byte plus three (the
      // empty-data frame in the parse test has 0x03), 0x30 0x01 is the command, the data byte 0xC0
      // goes out as 0xDB 0xDC, and 0xF5 equals 0x00^0x04^0x30^0x01^0xC0.
      Assert.Equal(
        new byte[] { 0xC0, 0x00, 0x04, 0x30, 0x01, 0xDB, 0xDC, 0xF5, 0xC0 },
        VeluxFrame.build(VeluxCommand.PasswordEnterCfm, new byte[] { 0xC0 })
      );
      Assert.Throws<ArgumentException>(() => VeluxFrame.build(VeluxCommand.CommandSendReq, new byte[251]));
    }

    [Fact]
    public void ParseRefusesABadChecksumLengthOrLead() {
      byte[] good = { 0x00, 0x03, 0x00, 0x0C, 0x0F };
      Assert.True(VeluxFrame.parse(good, out ushort command, out byte[] data));
      Assert.Equal(VeluxCommand.GetStateReq, command);
      Assert.Empty(data);

      // Each bad frame breaks one rule: the checksum is off by one, the length says 4 with three
      // bytes after it, the lead byte is 0x01, and a length of 2 leaves no room for a command; the
      // last three carry a checksum that matches their bytes, so only that fault refuses them.
      Assert.False(VeluxFrame.parse(new byte[] { 0x00, 0x03, 0x00, 0x0C, 0x0E }, out command, out data));
      Assert.False(VeluxFrame.parse(new byte[] { 0x00, 0x04, 0x00, 0x0C, 0x08 }, out command, out data));
      Assert.False(VeluxFrame.parse(new byte[] { 0x01, 0x03, 0x00, 0x0C, 0x0E }, out command, out data));
      Assert.False(VeluxFrame.parse(new byte[] { 0x00, 0x02, 0x00, 0x02 }, out command, out data));
    }

    [Fact]
    public void SlipUnescapesAcrossSplitReadsAndSkipsEmptyFrames() {
      byte[] frame = { 0xC0, 0xDB, 0x01 };
      Assert.Equal(new byte[] { 0xC0, 0xDB, 0xDC, 0xDB, 0xDD, 0x01, 0xC0 }, SOLNOTECSlip.encode(frame));

      // The leading and trailing 0xC0 pairs make empty frames that are skipped, and the 0xDB
      // ending the first chunk still escapes the 0xDC that starts the second.
      List<byte[]> frames = decode(
        new byte[] { 0xC0, 0xC0, 0xDB }, new byte[] { 0xDC, 0xDB }, new byte[] { 0xDD, 0x01, 0xC0, 0xC0 }
      );
      Assert.Single(frames);
      Assert.Equal(frame, frames[0]);
    }

    [Fact]
    public void SlipResetDropsTheHalfBuiltFrame() {
      List<byte[]> frames = new List<byte[]>();
      SOLNOTECSlip slip = new SOLNOTECSlip { onFrame = frames.Add };
      // reset drops both the open frame and the pending 0xDB, so the next 0xDC is kept as a plain
      // byte.
      slip.add(new byte[] { 0xC0, 0x01, 0xDB });
      slip.reset();
      slip.add(new byte[] { 0xDC, 0x02, 0xC0 });

      Assert.Equal(new[] { new byte[] { 0xDC, 0x02 } }, frames);
    }

    [Theory]
    [InlineData((ushort)0x0000, (ushort)0x6400, 1.0)]
    [InlineData((ushort)0x6400, (ushort)0x9600, 0.5)]
    [InlineData((ushort)0xC800, (ushort)0xC800, 0.0)]
    public void RawValuesAndOpenFractionsMirrorEachOther(ushort raw, ushort rawTilt, double open) {
      // Open runs from 0x0000 (1.0) down to 0xC800 (0.0); tilt runs from 0x6400 (1.0) down to
      // 0xC800 (0.0), so 0x9600 is half.
      Assert.Equal(open, VeluxFrame.open(raw));
      Assert.Equal(raw, VeluxFrame.raw(open));
      Assert.Equal(open, VeluxFrame.tilt(rawTilt));
      Assert.Equal(rawTilt, VeluxFrame.rawTilt(open));
    }

    [Fact]
    public void ConversionsClampAndMarkUnknownValues() {
      // Values past the range read as -1, while fractions outside 0..1 are clamped to the ends of
      // the raw range.
      Assert.Equal(-1.0, VeluxFrame.open(0xC801));
      Assert.Equal(-1.0, VeluxFrame.tilt(VeluxFrame.cTarget));
      Assert.Equal(0.0, VeluxFrame.tilt(0x0000));
      Assert.Equal(VeluxFrame.cMax, VeluxFrame.raw(-0.5));
      Assert.Equal((ushort)0, VeluxFrame.raw(1.5));
      Assert.Equal((ushort)0x6400, VeluxFrame.rawTilt(2.0));
    }
  }
}
