/*
 * Finds the running OS version by sending the "ver" console command and taking the major.minor
 * after "| OS " that follows a "'CP4:" or "'CH5" marker. The result lives in static fields guarded
 * by one lock and is never fetched again once found. Failed lookups are retried on later calls,
 * but after three attempts only when 60000 ms have passed since the last one.
 */
using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;

namespace SOLNOTEC.License {
  /// <summary>
  /// Concurrency-safe reader of the running Crestron Home OS version.
  /// </summary>
  public static class SOLNOTECHomeVersion {
    public static Action<string> onConsole;
    public static Action<string,Exception> onException;

    private static readonly object mLock = new object();
    private static string mVersion = string.Empty;
    private static int mMajor;
    private static int mMinor;
    private static int mAttempts;
    private static int mLastAttempt;

    public static string version() {
      onConsole?.Invoke("SOLNOTECHomeVersion.version()");
      lock (mLock) {
        getVersion();
        return mVersion;
      }
    }

    /// <summary>
    /// Returns whether the Home version is at least major.minor.
    /// Unknown is returned before a reliable answer exists.
    /// </summary>
    public static bool atLeast(int major, int minor, bool unknown = false) {
      onConsole?.Invoke(string.Format(
        "SOLNOTECHomeVersion.atLeast({0}.{1})", major, minor
      ));
      lock (mLock) {
        getVersion();
        // Until a version is parsed, callers get their own fallback; with OS 3.2 parsed,
        // atLeast(3, 1) is true and atLeast(4, 0) is false.
        if (mVersion == string.Empty) {
          return unknown;
        }
        return (SOLNOTECHomeVersion.mMajor > major)
            || ((SOLNOTECHomeVersion.mMajor == major)
             && (SOLNOTECHomeVersion.mMinor >= minor));
      }
    }

    private static void getVersion() {
      if (mVersion != string.Empty) {
        return;
      }
      // From the third failed attempt on, calls within 60000 ticks of the last attempt return
      // without sending the command.
      if ((mAttempts >= 3) && ((Environment.TickCount - mLastAttempt) < 60000)) {
        return;
      }

      mAttempts++;
      mLastAttempt = Environment.TickCount;
      onConsole?.Invoke(string.Format(
        "SOLNOTECHomeVersion.getVersion() attempt {0}", mAttempts
      ));

      try {
        string response = string.Empty;
        bool done = CrestronConsole.SendControlSystemCommand("ver", ref response);
        Match match = getVersion(response);
        onConsole?.Invoke(string.Format(
          "SOLNOTECHomeVersion.getVersion() done = {0}, matched = {1}",
          done, match.Success
        ));
        // With no match, mVersion stays empty, so a later call tries again.
        if (!match.Success) {
          return;
        }
        // Major and minor are compared as integers, so "3.10" counts as newer than "3.9".
        mMajor = int.Parse(match.Groups[2].Value);
        mMinor = int.Parse(match.Groups[3].Value);
        // mVersion is set last, so a parse exception leaves it empty and a later call retries.
        mVersion = match.Groups[1].Value;
      } catch (Exception x) {
        if (onException != null) {
          onException("SOLNOTECHomeVersion.getVersion", x);
        }
      }
    }

    private static Match getVersion(string text) {
      onConsole?.Invoke("SOLNOTECHomeVersion.getVersion(text)");
      Match match = Match.Empty;
      // The markers are tried in order and the first match wins; group 1 is the whole
      // "major.minor", and groups 2 and 3 are its parts.
      foreach (string marker in new[]{ "'CP4:", "'CH5" }) {
        match = Regex.Match(
          text ?? string.Empty,
          Regex.Escape(marker) + "[^|]+\\| OS ((\\d+)\\.(\\d+))"
        );
        if (match.Success) {
          break;
        }
      }
      return match;
    }
  }
}
