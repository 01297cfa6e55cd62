/*
 * One test a gateway job: the library linked to the KLF 200 stand-in, checked through what the
 * library reports and what reached the stand-in.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests {
  public class GatewayJobTests {
    /// <summary>
    /// Starts a rig and fails the test at once if the first link does not succeed.
    /// </summary>
    private static Rig linked() {
      Rig rig = new Rig();
      Assert.True(rig.Link());
      return rig;
    }

    [Fact]
    public void LinkAnnouncesEveryNodeAndSceneFromTheListing() {
      using (Rig rig = linked()) {
        Assert.Equal(
          new[] { "begin", "add node0", "add node1", "add node2", "add scene0", "add scene1", "end" },
          rig.Events
        );
        Assert.Equal("2.0.0.71.0", rig.Velux.FirmwareVersion);
        Assert.Equal("3.14", rig.Velux.ProtocolVersion);
        Assert.Equal(2, rig.Velux.GatewayState);
        Assert.True(rig.Velux.isReady && rig.Velux.isOnline);

        // Name, position and tilt come from the listing line "node 0 0x0040 1.0 0.5 Roof window";
        // the model comes from the type 0x0040.
        VeluxNode roof = rig.Node(0);
        Assert.Equal("Roof window", roof.Name);
        Assert.Equal("Roof Window", roof.Model);
        Assert.Equal(1.0, roof.position);
        Assert.Equal(0.5, roof.tilt);
        Assert.Equal(0.5, rig.Node(2).position);
        Assert.Equal("Night", rig.Velux.Scenes[1].Name);

        // The gateway drops the link and comes back: the socket connects again on its own, and
        // the link logs in and lists once more.
        int port = rig.Gateway.Port;
        rig.Gateway.Dispose();
        Assert.True(rig.Wait(() => !rig.Velux.isReady && !roof.isAvailable));
        rig.Gateway.Start(port);
        // Waiting the reconnect interval first leaves Wait its full ten seconds for the new login
        // and listing.
        Thread.Sleep(TimeSpan.FromSeconds(SOLNOTECVelux.cReconnectSeconds));
        Assert.True(rig.Wait(() => rig.Velux.isReady && roof.isAvailable));
      }
    }

    [Fact]
    public void LinkReportsAnAddressOrPasswordThatFails() {
      // Binding port 0 and stopping at once yields a port with nothing listening, so the connect
      // itself fails.
      TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int unused = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();

      using (Rig rig = new Rig()) {
        Assert.False(rig.Velux.Link("127.0.0.1", unused, Rig.cPassword));
        Assert.Single(rig.Seen("invalid IP"));
        Assert.False(rig.Link("wrong"));
        Assert.Single(rig.Seen("invalid login"));
        Assert.False(rig.Velux.isReady);
      }
    }

    [Fact]
    public void CheckLoginAnswersForThePassword() {
      using (Rig rig = new Rig()) {
        Assert.True(rig.Velux.checkLogin("127.0.0.1", rig.Gateway.Port, Rig.cPassword));
        Assert.False(rig.Velux.checkLogin("127.0.0.1", rig.Gateway.Port, "wrong"));
      }
    }

    [Fact]
    public void MovesReachTheGatewayAndItsNotificationsMoveTheNode() {
      using (Rig rig = linked()) {
        VeluxNode node = rig.Node(2);
        // A move to 0.25 ends in stop, since that is neither end.
        var moves = new (Action move, double open, SOLNOTECMoveState state)[] {
          (node.setClose, 0.0, SOLNOTECMoveState.closed),
          (node.setOpen, 1.0, SOLNOTECMoveState.open),
          (() => node.setPosition(0.25), 0.25, SOLNOTECMoveState.stop)
        };
        foreach (var step in moves) {
          // Counting updates before each move makes the wait need an update from this move, not
          // one left from the previous step.
          int updates = rig.Seen("update node2").Count;
          step.move();
          Assert.True(rig.Wait(() =>
            rig.Gateway.node(2).Main == VeluxFrame.raw(step.open)
              && node.position == step.open && node.state == step.state
              && rig.Seen("update node2").Count > updates
          ));
        }
      }
    }

    [Fact]
    public void StopHoldsTheNodeWhereItIs() {
      using (Rig rig = linked()) {
        VeluxNode node = rig.Node(2);
        node.setStop();
        Assert.True(rig.Wait(() => rig.Seen("gateway node 2 'Shutter' command 0xD200").Count == 1));
        Assert.Equal(VeluxFrame.raw(0.5), rig.Gateway.node(2).Main);
        Assert.Equal(0.5, node.position);
        Assert.Equal(SOLNOTECMoveState.stop, node.state);
      }
    }

    [Fact]
    public void TiltReachesTheGatewayOnlyForTiltNodes() {
      using (Rig rig = linked()) {
        VeluxNode blind = rig.Node(1);
        // The blind's tilt lands in Fp[2] and the roof window's in Fp[0], in line with their tilt
        // parameters 3 and 1 in NodeTests.
        blind.setTiltPosition(0.5);
        Assert.True(rig.Wait(() =>
          rig.Gateway.node(1).Fp[2] == VeluxFrame.rawTilt(0.5) && blind.tilt == 0.5
        ));

        // The roof window's command is sent after the shutter's would be, so once it arrives
        // the shutter's would have too.
        rig.Node(2).setTiltPosition(0.5);
        // The shutter's type has tilt parameter 0, so its tilt request reaches no gateway node.
        rig.Node(0).setTiltClose();
        Assert.True(rig.Wait(() => rig.Gateway.node(0).Fp[0] == VeluxFrame.rawTilt(0.0)));
        Assert.Empty(rig.Seen("gateway node 2"));
      }
    }

    [Fact]
    public void SceneActivatesAndNothingIsSentAfterUnLink() {
      using (Rig rig = linked()) {
        rig.Velux.Scenes[1].setPress();
        Assert.True(rig.Wait(() => rig.Seen("gateway scene 1 'Night' activated").Count == 1));

        // After UnLink each of the two calls reports an error ending in not connected, and the
        // only gateway line is the scene activation from before.
        rig.Velux.UnLink();
        rig.Velux.Scenes[1].setPress();
        rig.Node(0).setOpen();
        Assert.Equal(2, rig.Seen("error").Count(e => e.EndsWith("not connected")));
        Assert.Single(rig.Seen("gateway"));
      }
    }

    [Fact]
    public void GatewayRenameAndEndReachTheDevices() {
      using (Rig rig = linked()) {
        Assert.True(rig.Gateway.rename(0, "Loft window"));
        Assert.True(rig.Wait(() => rig.Node(0).Name == "Loft window" && rig.Seen("update node0").Count == 1));

        rig.Gateway.Dispose();
        // Six updates: one from the rename, plus one for each of the three nodes and two scenes as
        // they go unavailable.
        Assert.True(rig.Wait(() => rig.Seen("update").Count == 6));
        Assert.False(rig.Velux.isOnline);
        Assert.DoesNotContain(rig.Velux.Nodes, node => node.isAvailable);
        Assert.DoesNotContain(rig.Velux.Scenes, scene => scene.isAvailable);
      }
    }

    [Fact]
    public void SetConsoleHandsTheConsoleToNodesAndScenesAndNullTakesItBack() {
      using (Rig rig = linked()) {
        ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        VeluxNode node = rig.Node(2);
        // Calls on nodes and scenes are then echoed as text such as
        // VeluxNode('Shutter').setClose() to the delegate given here.
        rig.Velux.setConsole(lines.Enqueue);
        node.setClose();
        rig.Velux.Scenes[1].setPress();
        Assert.True(rig.Wait(() =>
          node.state == SOLNOTECMoveState.closed && rig.Seen("gateway scene 1 'Night' activated").Count == 1
        ));
        Assert.Contains("VeluxNode('Shutter').setClose()", lines);
        Assert.Contains("VeluxScene('Night').setPress()", lines);

        // With null, no more lines reach the queue: neither the call nor the position line.
        rig.Velux.setConsole(null);
        node.setOpen();
        Assert.True(rig.Wait(() => node.state == SOLNOTECMoveState.open));
        Assert.DoesNotContain(lines, line => line.Contains("setOpen") || line.Contains("Shutter = 1"));
      }
    }

    [Fact]
    public void UnLinkEndsTheLink() {
      using (Rig rig = linked()) {
        // UnLink clears all three flags before it returns, as the asserts run without Wait.
        rig.Velux.UnLink();
        Assert.False(rig.Velux.isLinked);
        Assert.False(rig.Velux.isOnline);
        Assert.False(rig.Velux.isReady);
      }
    }
  }
}
