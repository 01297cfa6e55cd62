/*
 * Builds and checks the gateway's binary frames and converts between its 16-bit position values
 * and open fractions from 0.0 to 1.0. build lays out a leading zero, a length byte, two command
 * bytes, the data and an XOR checksum, then passes the bytes to SOLNOTECSlip.encode. parse checks
 * a payload that is already decoded and splits it back into command and data. The other helpers
 * read and write big-endian fields and zero-terminated text, and map raw positions and tilt to
 * fractions and back.
 */
using System;
using System.Text;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices {
  /// <summary>
  /// Build and parse SLIP-wrapped KLF API 3 frames.
  /// </summary>
  public static class VeluxFrame {
    /// <summary>
    /// With five framing bytes, the largest frame is 255 bytes and the length byte, lenData + 3, is
    /// at most 253.
    /// </summary>
    public const int cMaxData = 250;

    /// <summary>
    /// cMax is the fully closed raw value and 0 is fully open; every larger value here falls
    /// outside that range, so open() and tilt() return -1.0 for it.
    /// </summary>
    public const ushort
      cMax     = 0xC800,
      cTarget  = 0xD100,
      cCurrent = 0xD200,
      cDefault = 0xD300,
      cIgnore  = 0xD400,
      cUnknown = 0xF7FF;

    /// <summary>Build a complete SLIP-wrapped KLF frame around data.</summary>
    public static byte[] build(ushort command, byte[] data = null) {
      int lenData = (data != null) ? data.Length : 0;

      if (lenData > cMaxData) {
        throw new ArgumentException(
          string.Format("Velux data length out of range ({0} / {1})", lenData, cMaxData));
      }

      // The five extra bytes are the leading zero, the length, two command bytes and the trailing
      // checksum.
      byte[] frame = new byte[lenData + 5];

      frame[0] = 0x00;
      // The length counts the command, data and checksum but not itself or the leading zero, so 2
      // data bytes give 5.
      frame[1] = (byte)(lenData + 3);
      frame[2] = (byte)(command >> 8);
      frame[3] = (byte)(command);

      if (lenData > 0) {
        Array.Copy(data, 0, frame, 4, lenData);
      }

      // The XOR covers every byte before the checksum, including the leading zero and the length,
      // so XOR over the whole frame comes out zero.
      byte checksum = 0x00;
      for (int i = 0; i < frame.Length - 1; i++) {
        checksum ^= frame[i];
      }
      frame[frame.Length - 1] = checksum;

      // SLIP wrapping comes last, so the checksum covers the unescaped bytes.
      return SOLNOTECSlip.encode(frame);
    }

    /// <summary>Parse a decoded SLIP payload into its KLF command and data bytes.</summary>
    public static bool parse(byte[] frame, out ushort command, out byte[] data) {
      command = 0x0000;
      data = null;

      // Fewer than 5 bytes cannot hold the header and the checksum.
      if (frame == null || frame.Length < 5 || frame[0] != 0x00) {
        return false;
      }
      // The length byte must equal the total minus the leading zero and itself; frames that don't
      // match are rejected, not trimmed.
      if (frame[1] != frame.Length - 2) {
        return false;
      }

      byte checksum = 0x00;
      for (int i = 0; i < frame.Length - 1; i++) {
        checksum ^= frame[i];
      }
      if (checksum != frame[frame.Length - 1]) {
        return false;
      }

      command = (ushort)((frame[2] << 8) | frame[3]);
      // Data is everything between the command and the checksum; a 5-byte frame yields an empty
      // array, not null.
      data = new byte[frame.Length - 5];
      Array.Copy(frame, 4, data, 0, data.Length);

      return true;
    }

    public static ushort u16(byte[] data, int offset) {
      // A short buffer returns cUnknown instead of throwing, and open() later maps that to -1.0.
      if (data == null || offset + 1 >= data.Length) {
        return cUnknown;
      }
      return (ushort)((data[offset] << 8) | data[offset + 1]);
    }

    public static uint u32(byte[] data, int offset) {
      // A short buffer returns 0 here, which cannot be told apart from a real zero.
      if (data == null || offset + 3 >= data.Length) {
        return 0;
      }
      return ((uint)data[offset] << 24)
           | ((uint)data[offset + 1] << 16)
           | ((uint)data[offset + 2] << 8)
           | (uint)data[offset + 3];
    }

    /// <summary>
    /// There is no bounds check, so the caller must size the array; only the low 16 bits of value
    /// are written.
    /// </summary>
    public static void put16(byte[] data, int offset, int value) {
      data[offset] = (byte)(value >> 8);
      data[offset + 1] = (byte)value;
    }

    public static void put32(byte[] data, int offset, uint value) {
      data[offset] = (byte)(value >> 24);
      data[offset + 1] = (byte)(value >> 16);
      data[offset + 2] = (byte)(value >> 8);
      data[offset + 3] = (byte)value;
    }

    public static string text(byte[] data, int offset, int length) {
      if (data == null || offset >= data.Length) {
        return string.Empty;
      }

      // Length is cut to the bytes left, so a fixed-width field at the end of a short message
      // still reads.
      length = Math.Min(length, data.Length - offset);

      int end = offset;
      // Reading stops at the first zero byte, so zero padding after a name is dropped.
      while (end < offset + length && data[end] != 0x00) {
        end++;
      }

      // A decoding exception yields an empty string rather than propagating.
      try {
        return Encoding.UTF8.GetString(data, offset, end - offset).Trim();
      } catch (Exception) {
        return string.Empty;
      }
    }

    /// <summary>Velux password field is 32 bytes, zero padded.</summary>
    public static byte[] password(string password) {
      byte[] buffer = new byte[32];
      byte[] value = Encoding.UTF8.GetBytes(password ?? string.Empty);
      // At most 31 bytes are copied, so the last byte stays zero; a longer password is cut,
      // possibly inside a multi-byte character.
      Array.Copy(value, 0, buffer, 0, Math.Min(value.Length, 31));
      return buffer;
    }

    /// <summary>KLF main parameter to open fraction (1.0 = open).</summary>
    public static double open(ushort raw) {
      // -1.0 marks "not known", and callers test for it with >= 0.0.
      if (raw > cMax) {
        return -1.0;
      }
      // The scale is inverted: 0 gives 1.0, cMax (51200) gives 0.0, and 25600 gives 0.5.
      return 1.0 - (raw / (double)cMax);
    }

    public static ushort raw(double open) {
      if (open < 0.0) {
        open = 0.0;
      }
      if (open > 1.0) {
        open = 1.0;
      }
      // Clamped, then inverted: 0.25 open gives 0.75 × 51200 = 38400 (0x9600).
      return (ushort)Math.Round((1.0 - open) * cMax);
    }

    public static ushort rawTilt(double open) {
      if (open < 0.0) {
        open = 0.0;
      }
      if (open > 1.0) {
        open = 1.0;
      }
      // Tilt uses only the upper half of the range: 1.0 gives 25600, 0.5 gives 38400 and 0.0 gives
      // cMax.
      return (ushort)Math.Round((cMax - (open * (cMax / 2.0))));
    }

    public static double tilt(ushort raw) {
      if (raw > cMax) {
        return -1.0;
      }
      double half = cMax / 2.0;
      // Openness peaks at the midpoint 25600 and falls linearly to 0.0 at both 0 and cMax; 38400
      // gives 0.5.
      return 1.0 - Math.Abs(raw - half) / half;
    }
  }
}
