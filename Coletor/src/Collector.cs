/*
 * Runs as a Windows service, or from the console, that listens on a loopback TCP port and answers
 * a minimal HTTP endpoint with a JSON snapshot of CPU times and memory sizes. A background thread
 * accepts clients one at a time and passes each to Handle. Handle reads the request head, drops
 * malformed input, checks Host and Origin, and answers through Reply. The serving flag and the
 * listener, shared by OnStart and OnStop, end the accept loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;

internal sealed class Collector : ServiceBase {
  const string Origin = "https://diagnostico.calmerio.com.br";
  const int Port = 37851;
  volatile bool serving;
  readonly TcpListener listener = new TcpListener(IPAddress.Loopback, Port);

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  struct Memory {
    public uint Length;
    public uint Load;
    public ulong Total;
    public ulong Available;
    public ulong PageFile;
    public ulong AvailablePage;
    public ulong Virtual;
    public ulong AvailableVirtual;
    public ulong Extended;
  }

  [DllImport("kernel32.dll")]
  static extern bool GlobalMemoryStatusEx(ref Memory memory);
  [DllImport("kernel32.dll")]
  static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);
  [DllImport("kernel32.dll")]
  static extern bool GetPhysicallyInstalledSystemMemory(out ulong kb);
  [DllImport("kernel32.dll")]
  static extern ushort GetActiveProcessorGroupCount();

  static string Sample() {
    // GlobalMemoryStatusEx needs Length set to the struct's size before the call.
    var memory = new Memory { Length = (uint)Marshal.SizeOf(typeof(Memory)) };
    if (!GlobalMemoryStatusEx(ref memory)) throw new IOException();
    ulong idle, kernel, user;
    // CPU figures are kept only when exactly one processor group is active; otherwise idle and
    // total are emitted as null.
    bool cpu = GetSystemTimes(out idle, out kernel, out user)
      && GetActiveProcessorGroupCount() == 1;
    ulong installedKilobytes;
    string installed = GetPhysicallyInstalledSystemMemory(out installedKilobytes)
      ? (installedKilobytes * 1024UL).ToString(CultureInfo.InvariantCulture)
      : "null";
    var invariant = CultureInfo.InvariantCulture;
    // The invariant culture keeps digits free of group separators, so the result stays valid JSON.
    return string.Format(
      invariant,
      "{{\"version\":1,\"idle\":{0},\"total\":{1},\"installed\":{2},\"usable\":{3},\"available\":{4}}}",
      cpu ? idle.ToString(invariant) : "null",
      cpu ? (kernel + user).ToString(invariant) : "null",
      installed,
      memory.Total,
      memory.Available);
  }

  protected override void OnStart(string[] args) {
    listener.ExclusiveAddressUse = true;
    // The backlog holds up to 8 pending connections.
    listener.Start(8);
    serving = true;
    var thread = new Thread(delegate() {
      while (serving) {
        try {
          // Handle runs on this thread, so one slow client delays the rest. IO and socket errors
          // are ignored and the loop continues; disposal after Stop ends the thread.
          Handle(listener.AcceptTcpClient());
        } catch (IOException) {
        } catch (SocketException) {
        } catch (ObjectDisposedException) {
          return;
        }
      }
    });
    // A background thread does not keep the process alive on its own.
    thread.IsBackground = true;
    thread.Start();
  }

  protected override void OnStop() {
    // The flag is cleared before Stop, so a failing accept ends the loop rather than retrying.
    serving = false;
    listener.Stop();
  }

  static void Main(string[] args) {
    // "--sample" prints one snapshot and exits without opening the port.
    if (args.Length == 1 && args[0] == "--sample") {
      Console.WriteLine(Sample());
      return;
    }
    var service = new Collector { ServiceName = "CalmeRioColetor" };
    // "--console" serves until a line is read from standard input.
    if (args.Length == 1 && args[0] == "--console") {
      service.OnStart(args);
      Console.ReadLine();
      service.OnStop();
      return;
    }
    Run(service);
  }

  static void Reply(NetworkStream stream, string status, string body, bool allowed) {
    string cors = allowed
      ? "Access-Control-Allow-Origin: " + Origin + "\r\nAccess-Control-Allow-Methods: GET\r\nAccess-Control-Allow-Private-Network: true\r\n"
      : "";
    // Content-Length counts characters, which equals bytes because every body here is ASCII.
    byte[] bytes = Encoding.ASCII.GetBytes(
      "HTTP/1.1 " + status + "\r\n" + cors
      + "Cache-Control: no-store\r\nContent-Type: application/json\r\nConnection: close\r\nContent-Length: "
      + body.Length + "\r\n\r\n" + body);
    stream.Write(bytes, 0, bytes.Length);
  }

  static void Handle(TcpClient client) {
    using (client) {
      // Each read or write may wait 1000 ms, and the stopwatch caps the whole head read near 1500
      // ms, checked between reads.
      client.ReceiveTimeout = client.SendTimeout = 1000;
      using (NetworkStream stream = client.GetStream()) {
        var buffer = new byte[8192];
        int used = 0;
        string header = "";
        var stopwatch = Stopwatch.StartNew();
        while (used < buffer.Length && stopwatch.ElapsedMilliseconds < 1500) {
          int read = stream.Read(buffer, used, buffer.Length - used);
          if (read == 0) return;
          used += read;
          header = Encoding.ASCII.GetString(buffer, 0, used);
          if (header.Contains("\r\n\r\n")) break;
        }
        // The head must end exactly where reading stopped, so a request whose body arrives with
        // its head is dropped without a reply.
        if (!header.EndsWith("\r\n\r\n", StringComparison.Ordinal)) return;
        string[] lines = header.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        // A request line plus at least two headers is needed, since Host and Origin are both
        // required.
        if (lines.Length < 3) return;
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 1; i < lines.Length; i++) {
          int colon = lines[i].IndexOf(':');
          // A line with no colon, or with an empty name, closes the connection.
          if (colon < 1) return;
          string name = lines[i].Substring(0, colon);
          if (headers.ContainsKey(name)) return;
          headers.Add(name, lines[i].Substring(colon + 1).Trim());
        }
        string host;
        string origin;
        if (!headers.TryGetValue("Host", out host) || host != "127.0.0.1:" + Port
          || !headers.TryGetValue("Origin", out origin) || origin != Origin) {
          Reply(stream, "403 Forbidden", "{}", false);
          return;
        }
        // The request line is compared whole, so a query string or another HTTP version falls
        // through to 404.
        if (lines[0] == "OPTIONS /v1/sample HTTP/1.1") {
          Reply(stream, "204 No Content", "", true);
        } else if (lines[0] == "GET /v1/sample HTTP/1.1") {
          Reply(stream, "200 OK", Sample(), true);
        } else {
          Reply(stream, "404 Not Found", "{}", false);
        }
      }
    }
  }
}
