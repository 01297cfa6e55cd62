/*
 * Stand-in for the VELUX KLF 200 gateway, which no machine here has. It listens with TLS on
 * 127.0.0.1 only, with a self-signed certificate made at start, and answers the KLF API 3 requests
 * the library sends, framed with the library's own SOLNOTECSlip and VeluxFrame. Its nodes and
 * scenes come from lines of text: "node <id> <type> <position> <tilt> <name>" or
 * "scene <id> <name>", positions and tilt as open fractions. A command moves a node at once.
 * The stand-in does not know which functional parameter a product uses for tilt, so the given
 * tilt starts in all four.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using SOLNOTEC.Devices;
using SOLNOTEC.Support;

namespace Klf200 {
  public class Klf200Node {
    public int ID;
    public int Type;
    public string Name;
    public ushort Main;
    public ushort[] Fp = new ushort[4];
  }

  public class Klf200Gateway : IDisposable {
    public Action<string> onLog;

    private string mPassword;
    private Dictionary<int, Klf200Node> mNodes = new Dictionary<int, Klf200Node>();
    private SortedDictionary<int, string> mScenes = new SortedDictionary<int, string>();
    private List<SslStream> mClients = new List<SslStream>();
    private TcpListener mListener;
    private X509Certificate2 mCertificate;

    public Klf200Gateway(string password, IEnumerable<string> lines) {
      mPassword = password;
      foreach (string line in lines) {
        string[] part = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (part.Length >= 6 && part[0] == "node") {
          Klf200Node node = new Klf200Node {
            ID = int.Parse(part[1]),
            Type = Convert.ToInt32(part[2], 16),
            Main = VeluxFrame.raw(double.Parse(part[3], CultureInfo.InvariantCulture)),
            Name = string.Join(" ", part, 5, part.Length - 5)
          };
          Array.Fill(node.Fp, VeluxFrame.rawTilt(double.Parse(part[4], CultureInfo.InvariantCulture)));
          mNodes[node.ID] = node;
        } else if (part.Length >= 3 && part[0] == "scene") {
          mScenes[int.Parse(part[1])] = string.Join(" ", part, 2, part.Length - 2);
        }
      }
    }

    public int Port {
      get { return ((IPEndPoint)mListener.LocalEndpoint).Port; }
    }

    public Klf200Node node(int id) {
      lock (mNodes) {
        return mNodes.TryGetValue(id, out Klf200Node node) ? node : null;
      }
    }

    /// <summary>Listens on 127.0.0.1 at port, or at any free port for 0.</summary>
    public void Start(int port) {
      using (RSA key = RSA.Create(2048)) {
        CertificateRequest request = new CertificateRequest(
          "CN=KLF200", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1
        );
        mCertificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
      }
      mListener = new TcpListener(IPAddress.Loopback, port);
      mListener.Start();
      new Thread(accept) { IsBackground = true }.Start();
    }

    /// <summary>Drops every link and stops listening.</summary>
    public void Dispose() {
      mListener?.Stop();
      lock (mClients) {
        foreach (SslStream client in mClients) {
          client.Dispose();
        }
        mClients.Clear();
      }
    }

    /// <summary>Renames a node, as another app would, and tells every client.</summary>
    public bool rename(int id, string name) {
      Klf200Node node = this.node(id);
      if (node == null) {
        return false;
      }
      node.Name = name;
      byte[] data = new byte[69];
      data[0] = (byte)id;
      putText(data, 1, name);
      VeluxFrame.put16(data, 65, id);
      onLog?.Invoke(string.Format("node {0} renamed '{1}'", id, name));
      lock (mClients) {
        foreach (SslStream client in mClients) {
          send(client, VeluxCommand.NodeInformationChangedNtf, data);
        }
      }
      return true;
    }

    /// <summary>A name field holds at most 63 bytes, so it stays zero-terminated.</summary>
    private static void putText(byte[] data, int offset, string text) {
      byte[] value = Encoding.UTF8.GetBytes(text);
      Array.Copy(value, 0, data, offset, Math.Min(value.Length, 63));
    }

    /// <summary>
    /// Current and target position, FP1 to FP4, no remaining time and the time stamp, as both the
    /// listing and the position notification lay them out.
    /// </summary>
    private static void putState(byte[] data, int offset, Klf200Node node) {
      VeluxFrame.put16(data, offset, node.Main);
      VeluxFrame.put16(data, offset + 2, node.Main);
      for (int i = 0; i < 4; i++) {
        VeluxFrame.put16(data, offset + 4 + 2 * i, node.Fp[i]);
      }
      VeluxFrame.put32(data, offset + 14, (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    private void accept() {
      try {
        while (true) {
          TcpClient client = mListener.AcceptTcpClient();
          new Thread(() => serve(client)) { IsBackground = true }.Start();
        }
      } catch (Exception) {
        // The listener was stopped.
      }
    }

    private void serve(TcpClient client) {
      SslStream ssl = new SslStream(client.GetStream(), false);
      SOLNOTECSlip slip = new SOLNOTECSlip();
      slip.onFrame = frame => {
        if (VeluxFrame.parse(frame, out ushort command, out byte[] data)) {
          answer(ssl, command, data);
        }
      };
      try {
        ssl.AuthenticateAsServer(mCertificate);
        lock (mClients) {
          mClients.Add(ssl);
        }
        byte[] buffer = new byte[4096];
        int count;
        while ((count = ssl.Read(buffer, 0, buffer.Length)) > 0) {
          byte[] data = new byte[count];
          Array.Copy(buffer, data, count);
          slip.add(data);
        }
      } catch (Exception) {
        // The client went, or the stand-in is ending.
      }
      lock (mClients) {
        mClients.Remove(ssl);
      }
      ssl.Dispose();
      client.Dispose();
    }

    private void send(SslStream client, ushort command, byte[] data) {
      try {
        lock (client) {
          client.Write(VeluxFrame.build(command, data));
        }
      } catch (Exception) {
        // The client is gone; its reader cleans up.
      }
    }

    private void answer(SslStream client, ushort command, byte[] data) {
      switch (command) {
        case VeluxCommand.PasswordEnterReq:
          send(client, VeluxCommand.PasswordEnterCfm, new byte[] {
            (byte)((VeluxFrame.text(data, 0, 32) == mPassword) ? 0 : 1)
          });
          break;
        case VeluxCommand.GetVersionReq:
          send(client, VeluxCommand.GetVersionCfm, new byte[] { 0, 2, 0, 0, 71, 0, 6, 14, 3 });
          break;
        case VeluxCommand.GetProtocolVersionReq:
          send(client, VeluxCommand.GetProtocolVersionCfm, new byte[] { 0, 3, 0, 14 });
          break;
        case VeluxCommand.GetStateReq:
          send(client, VeluxCommand.GetStateCfm, new byte[] { 2, 0, 0, 0, 0, 0 });
          break;
        case VeluxCommand.SetUtcReq:
          send(client, VeluxCommand.SetUtcCfm, null);
          break;
        case VeluxCommand.HouseMonitorEnableReq:
          send(client, VeluxCommand.HouseMonitorEnableCfm, null);
          break;
        case VeluxCommand.HouseMonitorDisableReq:
          send(client, VeluxCommand.HouseMonitorDisableCfm, null);
          break;
        case VeluxCommand.GetAllNodesReq:
          listNodes(client);
          break;
        case VeluxCommand.GetSceneListReq:
          listScenes(client);
          break;
        case VeluxCommand.CommandSendReq:
          commandSend(client, data);
          break;
        case VeluxCommand.ActivateSceneReq:
          activateScene(client, data);
          break;
        default:
          send(client, VeluxCommand.ErrorNtf, new byte[] { 0x07 });
          break;
      }
    }

    private void listNodes(SslStream client) {
      List<Klf200Node> nodes;
      lock (mNodes) {
        nodes = new List<Klf200Node>(mNodes.Values);
      }
      send(client, VeluxCommand.GetAllNodesCfm, new byte[] { (byte)((nodes.Count > 0) ? 0 : 1), (byte)nodes.Count });
      foreach (Klf200Node node in nodes) {
        byte[] data = new byte[124];
        data[0] = (byte)node.ID;
        VeluxFrame.put16(data, 1, node.ID);
        putText(data, 4, node.Name);
        VeluxFrame.put16(data, 69, node.Type);
        data[76] = 0x53;
        data[83] = (byte)node.ID;
        data[84] = 5;
        putState(data, 85, node);
        send(client, VeluxCommand.GetAllNodesNtf, data);
      }
      send(client, VeluxCommand.GetAllNodesFinishedNtf, null);
    }

    private void listScenes(SslStream client) {
      List<KeyValuePair<int, string>> scenes = new List<KeyValuePair<int, string>>(mScenes);
      send(client, VeluxCommand.GetSceneListCfm, new byte[] { (byte)scenes.Count });
      // Three scenes at most a notification keep each frame within the largest data length.
      for (int first = 0; first < scenes.Count; first += 3) {
        int count = Math.Min(3, scenes.Count - first);
        byte[] data = new byte[2 + 65 * count];
        data[0] = (byte)count;
        for (int i = 0; i < count; i++) {
          data[1 + 65 * i] = (byte)scenes[first + i].Key;
          putText(data, 2 + 65 * i, scenes[first + i].Value);
        }
        data[data.Length - 1] = (byte)(scenes.Count - first - count);
        send(client, VeluxCommand.GetSceneListNtf, data);
      }
    }

    private void commandSend(SslStream client, byte[] data) {
      if (data.Length < 66) {
        send(client, VeluxCommand.ErrorNtf, new byte[] { 0x01 });
        return;
      }
      List<Klf200Node> moved = new List<Klf200Node>();
      for (int i = 0; i < data[41] && i < 20; i++) {
        moved.Add(node(data[42 + i]));
      }
      bool known = moved.Count > 0 && !moved.Contains(null);
      send(client, VeluxCommand.CommandSendCfm, new byte[] { data[0], data[1], (byte)(known ? 1 : 0) });
      if (!known) {
        return;
      }

      ushort main = VeluxFrame.u16(data, 7);
      foreach (Klf200Node node in moved) {
        // 0xD200 stops the node where it is and 0xD100 keeps its position; a flagged functional
        // parameter in range, such as tilt, is stored.
        if (main <= VeluxFrame.cMax) {
          node.Main = main;
        }
        for (int i = 0; i < 4; i++) {
          ushort value = VeluxFrame.u16(data, 9 + 2 * i);
          if ((data[5] & (0x80 >> i)) != 0 && value <= VeluxFrame.cMax) {
            node.Fp[i] = value;
          }
        }
        onLog?.Invoke(string.Format(
          "node {0} '{1}' command 0x{2:X4}: main 0x{3:X4}, FP 0x{4:X4} 0x{5:X4} 0x{6:X4} 0x{7:X4}",
          node.ID, node.Name, main, node.Main, node.Fp[0], node.Fp[1], node.Fp[2], node.Fp[3]
        ));

        byte[] state = new byte[20];
        state[0] = (byte)node.ID;
        state[1] = 5;
        putState(state, 2, node);
        send(client, VeluxCommand.NodeStatePositionNtf, state);

        byte[] run = new byte[13];
        run[0] = data[0];
        run[1] = data[1];
        run[3] = (byte)node.ID;
        VeluxFrame.put16(run, 5, node.Main);
        run[8] = 1;
        send(client, VeluxCommand.CommandRunStatusNtf, run);
      }
      send(client, VeluxCommand.SessionFinishedNtf, new byte[] { data[0], data[1] });
    }

    private void activateScene(SslStream client, byte[] data) {
      if (data.Length < 6) {
        send(client, VeluxCommand.ErrorNtf, new byte[] { 0x01 });
        return;
      }
      bool known = mScenes.TryGetValue(data[4], out string name);
      send(client, VeluxCommand.ActivateSceneCfm, new byte[] { (byte)(known ? 0 : 2), data[0], data[1] });
      if (known) {
        onLog?.Invoke(string.Format("scene {0} '{1}' activated", data[4], name));
      }
    }
  }
}
