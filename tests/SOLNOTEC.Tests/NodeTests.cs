/*
 * Node rules: VeluxNode.category and configure, the gateway reports ingest and reportMain, the
 * scene's fallback name, and VeluxCommand.error.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests {
  /// <summary>
  /// Builds nodes through the helper, which makes node 3 of an unlinked SOLNOTECVelux with the
  /// given type and name. Raw values come from VeluxFrame so the expected fractions read back
  /// exactly. No gateway or socket takes part; each test checks the state a node keeps after
  /// configure, ingest, beginMove or reportMain.
  /// </summary>
  public class NodeTests {
    private static VeluxNode node(int type, string name = "Node") {
      VeluxNode node = new VeluxNode(new SOLNOTECVelux(), 3);
      node.configure(type, name, 0, 0, false, null);
      return node;
    }

    /// <summary>
    /// Tilt parameter 0 marks a type without tilt; all three tilt flags follow whether it is above
    /// 0.
    /// </summary>
    [Theory]
    [InlineData(0x0040, "Roof Window", SOLNOTECCoverCat.shade, 1)]
    [InlineData(0x0082, "Venetian Blind", SOLNOTECCoverCat.shade, 3)]
    [InlineData(0x0340, "Shutter", SOLNOTECCoverCat.shade, 0)]
    [InlineData(0x04C0, "Curtain Motor", SOLNOTECCoverCat.curtain, 0)]
    [InlineData(0x017A, "Garage Door Opener", SOLNOTECCoverCat.garagedoor, 0)]
    [InlineData(0x01C0, "Gate Opener", SOLNOTECCoverCat.gate, 0)]
    public void ConfigureTakesModelCategoryAndTiltFromTheType(int type, string model, SOLNOTECCoverCat category, int tilt) {
      VeluxNode configured = node(type);
      Assert.Equal(model, configured.Model);
      Assert.Equal(category, configured.Category);
      Assert.Equal(tilt, configured.TiltParameter);
      Assert.Equal(tilt > 0, configured.hasTilt && configured.hasOpenTilt && configured.hasCloseTilt);
    }

    [Fact]
    public void ConfigureNamesUnknownTypesAndBlankNames() {
      VeluxNode unknown = new VeluxNode(new SOLNOTECVelux(), 3);
      // configure returns false for a type it does not know, yet still names the model from the
      // hex type; the blank name falls back to the model plus the node number.
      Assert.False(unknown.configure(0x1234, " ", 0, 0, false, null));
      Assert.Equal("Type 0x1234", unknown.Model);
      Assert.Equal("Type 0x1234 #3", unknown.Name);

      Assert.Equal("Roof Window #3", node(0x0040, "").Name);
      // Names are trimmed, and only an empty result falls back.
      Assert.Equal("Attic", node(0x0040, "  Attic ").Name);
      Assert.Equal("Scene #4", new VeluxScene(new SOLNOTECVelux(), 4, null).Name);
    }

    [Fact]
    public void IngestTellsMovingFromTheTargetAndSettledFromThePosition() {
      VeluxNode blind = node(0x0082);
      // With 4 first, the state follows the target against the position: 0.7 above 0.4 is opening,
      // and the reverse is closing. With 5 it follows the position alone, whatever the target.
      Assert.True(blind.ingest(4, VeluxFrame.raw(0.4), VeluxFrame.raw(0.7), VeluxFrame.rawTilt(0.5)));
      Assert.Equal(SOLNOTECMoveState.opening, blind.state);
      Assert.Equal(0.5, blind.tilt);
      // A cUnknown tilt leaves the last tilt, 0.5, in place.
      blind.ingest(4, VeluxFrame.raw(0.7), VeluxFrame.raw(0.4), VeluxFrame.cUnknown);
      Assert.Equal(SOLNOTECMoveState.closing, blind.state);

      blind.ingest(5, VeluxFrame.raw(1.0), VeluxFrame.raw(0.4), VeluxFrame.cUnknown);
      Assert.Equal(SOLNOTECMoveState.open, blind.state);
      blind.ingest(5, VeluxFrame.raw(0.0), VeluxFrame.raw(0.0), VeluxFrame.cUnknown);
      Assert.Equal(SOLNOTECMoveState.closed, blind.state);
      Assert.True(blind.isOn);
      Assert.Equal(0.5, blind.tilt);
    }

    [Fact]
    public void IngestKeepsTheLastStateForOutOfRangeValues() {
      VeluxNode shutter = node(0x0340);
      shutter.ingest(5, VeluxFrame.raw(0.5), VeluxFrame.raw(0.5), VeluxFrame.rawTilt(0.2));
      // An all-unknown position and target change nothing, so ingest returns false and the node
      // keeps 0.5 and stop; the shutter has no tilt, so its tilt stays 0.0.
      Assert.False(shutter.ingest(5, VeluxFrame.cUnknown, VeluxFrame.cUnknown, VeluxFrame.rawTilt(0.2)));
      Assert.Equal(0.5, shutter.position);
      Assert.Equal(SOLNOTECMoveState.stop, shutter.state);
      Assert.Equal(0.0, shutter.tilt);

      shutter.reportAvailable(false);
      // The same report now returns true because it makes the node available again.
      Assert.True(shutter.ingest(5, VeluxFrame.cUnknown, VeluxFrame.cUnknown, VeluxFrame.cUnknown));
      Assert.True(shutter.isAvailable);
    }

    [Fact]
    public void ReportMainSettlesOnlyAMoveInProgress() {
      VeluxNode shutter = node(0x0340);
      shutter.ingest(5, VeluxFrame.raw(0.5), VeluxFrame.raw(0.5), VeluxFrame.cUnknown);
      // beginMove from 0.5 to 1.0 sets opening, and the matching report settles it to open.
      shutter.beginMove(1.0);
      Assert.Equal(SOLNOTECMoveState.opening, shutter.state);
      Assert.True(shutter.reportMain(VeluxFrame.raw(1.0)));
      Assert.Equal(SOLNOTECMoveState.open, shutter.state);

      Assert.False(shutter.reportMain(VeluxFrame.cUnknown));
      // With no move in progress, a new position is stored but the state stays open.
      Assert.True(shutter.reportMain(VeluxFrame.raw(0.0)));
      Assert.Equal(0.0, shutter.position);
      Assert.Equal(SOLNOTECMoveState.open, shutter.state);
    }

    [Fact]
    public void ErrorTextNamesKnownCodesAndFallsBackToHex() {
      Assert.Equal("wrong password", VeluxCommand.error(0x0C));
      Assert.Equal("unknown command", VeluxCommand.error(0x07));
      // Codes without text come back in hex with four digits.
      Assert.Equal("KLF error 0x0003", VeluxCommand.error(0x03));
    }
  }
}
