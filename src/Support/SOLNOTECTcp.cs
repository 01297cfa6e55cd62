/*
 * A TCP client with optional TLS. Link connects within connectTimeout seconds, starts a receive
 * thread that hands the bytes of each read to onRx, raises onConnected and returns whether it
 * connected. The gateway's certificate is self-signed, so any server certificate is accepted.
 * When the peer closes or a read fails, onDisconnected is raised and, while autoReconnect is on,
 * a new connect follows after reconnectDelay seconds. UnLink closes without reconnecting.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;

namespace SOLNOTEC.Support {
  /// <summary>
  /// mStream is non-null only while linked: connect sets it under mLock, close clears it, and
  /// TxSend and isConnected read it.
  /// </summary>
  public class SOLNOTECTcp : IDisposable {
    public bool useTls { get; set; }
    public bool autoReconnect { get; set; }
    public int reconnectDelay { get; set; }
    public int connectTimeout { get; set; }
    public bool traceRx { get; set; }

    public Action<string> onConsole;
    public Action<string, Exception> onException;
    public Action<byte[]> onRx;
    public Action onConnected;
    public Action onDisconnected;

    private string mHost;
    private int mPort;
    private bool mNoDelay;
    private TcpClient mClient;
    private Stream mStream;
    /// <summary>
    /// Volatile because the receive thread reads it without the lock after UnLink sets it.
    /// </summary>
    private volatile bool mClosed;
    /// <summary>
    /// Setting this event ends a reconnect wait at once instead of after reconnectDelay.
    /// </summary>
    private ManualResetEvent mClose = new ManualResetEvent(false);
    private object mLock = new object();
    /// <summary>
    /// A separate lock keeps frames from concurrent senders from interleaving, without holding
    /// mLock during a slow write.
    /// </summary>
    private object mTxLock = new object();

    public bool isConnected {
      get {
        lock (mLock) {
          return mStream != null && mClient.Connected;
        }
      }
    }

    /// <summary>
    /// noDelay turns off the socket's send coalescing, so each small frame goes out at once.
    /// </summary>
    public bool Link(string host, int port, bool noDelay) {
      onConsole?.Invoke(string.Format("SOLNOTECTcp.Link({0}, {1})", host, port));
      mHost = host;
      mPort = port;
      mNoDelay = noDelay;
      // Both are cleared so that an earlier UnLink neither makes connect refuse the new client nor
      // cuts the next reconnect wait short.
      mClosed = false;
      mClose.Reset();

      // If the first connect fails, no receive thread starts, so autoReconnect does not apply to
      // it.
      if (!connect()) {
        return false;
      }
      new Thread(receive) { IsBackground = true, Name = "SOLNOTECTcp" }.Start();
      onConnected?.Invoke();
      return true;
    }

    public bool TxSend(byte[] data) {
      // The stream is read once into a local, so a concurrent close cannot null it between the
      // check and the write; a disposed stream throws instead, and TxSend returns false.
      Stream stream = mStream;
      if (stream == null) {
        return false;
      }
      try {
        lock (mTxLock) {
          stream.Write(data, 0, data.Length);
          stream.Flush();
        }
        return true;
      } catch (Exception x) {
        onConsole?.Invoke("SOLNOTECTcp.TxSend() failed: " + x.Message);
        return false;
      }
    }

    public void UnLink() {
      onConsole?.Invoke("SOLNOTECTcp.UnLink()");
      // mClosed is set before close disposes the stream, so the receive thread's failed Read finds
      // it set and returns without raising onDisconnected or reconnecting.
      mClosed = true;
      mClose.Set();
      close();
    }

    public void Dispose() {
      UnLink();
    }

    private bool connect() {
      TcpClient client = new TcpClient { NoDelay = mNoDelay };
      try {
        // With a connectTimeout of 5, the wait lasts 5000 ms; on timeout, the catch disposes the
        // client.
        if (!client.ConnectAsync(mHost, mPort).Wait(connectTimeout * 1000)) {
          throw new TimeoutException("connect timed out");
        }
        Stream stream = client.GetStream();
        if (useTls) {
          SslStream ssl = new SslStream(
            stream, false, (sender, certificate, chain, errors) => true
          );
          if (!ssl.AuthenticateAsClientAsync(mHost).Wait(connectTimeout * 1000)) {
            throw new TimeoutException("TLS handshake timed out");
          }
          stream = ssl;
        }
        // If UnLink ran while connecting, the new client is disposed instead of stored, so no
        // connection outlives UnLink.
        lock (mLock) {
          if (mClosed) {
            client.Dispose();
            return false;
          }
          mClient = client;
          mStream = stream;
        }
        return true;
      } catch (Exception x) {
        client.Dispose();
        // GetBaseException unwraps the AggregateException that Wait throws, so the message is the
        // socket's own.
        onConsole?.Invoke(string.Format(
          "SOLNOTECTcp.connect({0}, {1}) failed: {2}",
          mHost, mPort, x.GetBaseException().Message
        ));
        return false;
      }
    }

    private void close() {
      lock (mLock) {
        mStream?.Dispose();
        mClient?.Dispose();
        mStream = null;
        mClient = null;
      }
    }

    private void receive() {
      byte[] buffer = new byte[4096];

      // Each pass of this loop serves one connection, from its first read until it drops.
      while (!mClosed) {
        Stream stream = mStream;
        try {
          int count;
          // Read returns 0 when the peer closes; a stream already nulled skips straight to the
          // disconnect handling.
          while (stream != null && (count = stream.Read(buffer, 0, buffer.Length)) > 0) {
            // A fresh copy is needed because buffer is reused by the next read while onRx may keep
            // the array.
            byte[] data = new byte[count];
            Array.Copy(buffer, data, count);
            if (traceRx) {
              onConsole?.Invoke("SOLNOTECTcp rx " + BitConverter.ToString(data));
            }
            onRx?.Invoke(data);
          }
        } catch (Exception x) {
          // After UnLink, a read failing on the disposed stream is expected, so it is not logged.
          if (!mClosed) {
            onConsole?.Invoke("SOLNOTECTcp.receive() failed: " + x.Message);
          }
        }
        if (mClosed) {
          return;
        }

        // Closing before onDisconnected means isConnected is already false inside the handler.
        close();
        try {
          onDisconnected?.Invoke();
        } catch (Exception x) {
          onException?.Invoke("SOLNOTECTcp.onDisconnected", x);
        }

        bool connected = false;
        // WaitOne runs before each try, so with reconnectDelay 10 the first retry comes after 10
        // s, then every 10 s, until it connects, autoReconnect turns off, or UnLink sets mClose.
        while (!connected && autoReconnect && !mClose.WaitOne(reconnectDelay * 1000)) {
          connected = connect();
        }
        // The thread ends here; only a later Link starts a new one.
        if (!connected) {
          return;
        }
        // The outer loop then reads from the new mStream.
        onConnected?.Invoke();
      }
    }
  }
}
