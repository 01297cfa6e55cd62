/*
 * Stand-in for the control processor's console, which no machine here has. PrintLine writes to
 * standard output, and SendControlSystemCommand answers a console command with the text of the
 * environment variable CRESTRON_CONSOLE_ plus the command in upper case, so "ver" reads
 * CRESTRON_CONSOLE_VER; an unset variable answers false with an empty response.
 */
using System;

namespace Crestron.SimplSharp {
  public static class CrestronConsole {
    public static void PrintLine(string message) {
      Console.WriteLine(message);
    }

    public static bool SendControlSystemCommand(string command, ref string response) {
      string value = Environment.GetEnvironmentVariable(
        "CRESTRON_CONSOLE_" + (command ?? string.Empty).ToUpperInvariant()
      );
      response = value ?? string.Empty;
      return value != null;
    }
  }
}
