/*
 * SLIP framing as the KLF 200 uses it: an END byte (0xC0) before and after each frame, with 0xC0
 * inside a frame sent as DB DC and 0xDB sent as DB DD. encode wraps one frame; add takes received
 * bytes in any split and calls onFrame with each whole unescaped frame, skipping the empty frames
 * between two END bytes; reset drops a half-built frame.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.Support {
  public class SOLNOTECSlip {
    private const byte cEnd = 0xC0;
    private const byte cEsc = 0xDB;
    private const byte cEscEnd = 0xDC;
    private const byte cEscEsc = 0xDD;

    public Action<byte[]> onFrame;

    private List<byte> mFrame = new List<byte>();
    private bool mEscape;
    private object mLock = new object();

    public static byte[] encode(byte[] frame) {
      List<byte> buffer = new List<byte>(frame.Length + 8);
      buffer.Add(cEnd);
      foreach (byte value in frame) {
        if (value == cEnd) {
          buffer.Add(cEsc);
          buffer.Add(cEscEnd);
        } else if (value == cEsc) {
          buffer.Add(cEsc);
          buffer.Add(cEscEsc);
        } else {
          buffer.Add(value);
        }
      }
      buffer.Add(cEnd);
      return buffer.ToArray();
    }

    public void add(byte[] data) {
      List<byte[]> frames = new List<byte[]>();

      lock (mLock) {
        foreach (byte value in data) {
          if (value == cEnd) {
            if (mFrame.Count > 0) {
              frames.Add(mFrame.ToArray());
            }
            mFrame.Clear();
            mEscape = false;
          } else if (mEscape) {
            mFrame.Add(
              (value == cEscEnd) ? cEnd : ((value == cEscEsc) ? cEsc : value)
            );
            mEscape = false;
          } else if (value == cEsc) {
            mEscape = true;
          } else {
            mFrame.Add(value);
          }
        }
      }

      // Frames are handed on outside the lock, so a handler may call reset.
      foreach (byte[] frame in frames) {
        onFrame?.Invoke(frame);
      }
    }

    public void reset() {
      lock (mLock) {
        mFrame.Clear();
        mEscape = false;
      }
    }
  }
}
