/*
 * Starts the KLF 200 gateway stand-in: dotnet run --project stubs/Klf200 -- <port> <password>
 * <nodes file>. Port 0 takes any free port. Typed lines "rename <node> <name>" rename a node as
 * another app would; ending the program drops every link.
 */
using System;
using System.IO;
using System.Threading;

namespace Klf200 {
  public static class Program {
    public static int Main(string[] args) {
      if (args.Length < 3) {
        Console.WriteLine("usage: Klf200 <port> <password> <nodes file>");
        return 2;
      }
      Klf200Gateway gateway = new Klf200Gateway(args[1], File.ReadAllLines(args[2]));
      gateway.onLog = Console.WriteLine;
      gateway.Start(int.Parse(args[0]));
      Console.WriteLine("KLF 200 stand-in listening on 127.0.0.1:" + gateway.Port);

      string line;
      while ((line = Console.ReadLine()) != null) {
        string[] part = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        int id;
        if (part.Length == 3 && part[0] == "rename" && int.TryParse(part[1], out id)) {
          if (!gateway.rename(id, part[2])) {
            Console.WriteLine("no node " + id);
          }
        } else if (part.Length > 0) {
          Console.WriteLine("usage: rename <node> <name>");
        }
      }
      // Without a console to read, the stand-in keeps serving until it is ended.
      Thread.Sleep(Timeout.Infinite);
      return 0;
    }
  }
}
