using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// Both programs take port 37851, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ColetorTests {
  public const string Portal = "https://diagnostico.calmerio.com.br";
  public const string Get = "GET /v1/sample HTTP/1.1\r\nHost: 127.0.0.1:37851\r\nOrigin: " + Portal + "\r\n\r\n";
  const string Cors = "Access-Control-Allow-Origin: " + Portal
    + "\r\nAccess-Control-Allow-Methods: GET\r\nAccess-Control-Allow-Private-Network: true\r\n";
  public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

  static ColetorTests() {
    // Mono looks for kernel32's calls in the process itself; every child inherits the stand-in.
    Environment.SetEnvironmentVariable("LD_PRELOAD", Path.Combine(Bin, "libkernel32.so"));
  }

  internal static Process Start(string program, string arguments) {
    var start = new ProcessStartInfo(program, arguments) {
      UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
    };
    return Process.Start(start);
  }

  // The collector binds its port exclusively, which Linux refuses for a minute after the collector
  // has closed a connection first (TIME_WAIT), as it does after answering the installer.
  internal static void WaitForPort() {
    for (int wait = 0; ; wait++) {
      var listener = new TcpListener(IPAddress.Loopback, 37851) { ExclusiveAddressUse = true };
      try {
        listener.Start();
        listener.Stop();
        return;
      } catch (SocketException) {
        if (wait == 90) throw;
        Thread.Sleep(1000);
      }
    }
  }

  // Sends one raw request once the port answers, and returns all that comes back.
  internal static string Ask(string request) {
    for (int attempt = 0; ; attempt++) {
      try {
        using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) {
          // Closing with a reset spares the collector's port a minute in TIME_WAIT, which its
          // exclusive bind would trip on at the next start.
          socket.LingerState = new LingerOption(true, 0);
          socket.Connect(IPAddress.Loopback, 37851);
          socket.Send(Encoding.ASCII.GetBytes(request));
          var reply = new MemoryStream();
          var buffer = new byte[8192];
          for (int read; (read = socket.Receive(buffer)) > 0; ) reply.Write(buffer, 0, read);
          return Encoding.ASCII.GetString(reply.ToArray());
        }
      } catch (SocketException) {
        if (attempt == 100) throw;
        Thread.Sleep(100);
      }
    }
  }

  internal static void AssertReading(string json) {
    var reading = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
    Assert.Equal(1, reading["version"]);
    long usable = Convert.ToInt64(reading["usable"]), available = Convert.ToInt64(reading["available"]);
    Assert.True(available > 0 && available <= usable, json);
  }

  internal static void AssertAnswers(string reply) {
    Assert.StartsWith("HTTP/1.1 200 OK\r\n" + Cors, reply);
    AssertReading(reply.Substring(reply.IndexOf("\r\n\r\n") + 4));
  }

  [Fact]
  public void SamplePrintsOneReading() {
    Process collector = Start("mono", Path.Combine(Bin, "Coletor.exe") + " --sample");
    string output = collector.StandardOutput.ReadToEnd();
    collector.WaitForExit();
    Assert.Equal(0, collector.ExitCode);
    AssertReading(output);
  }

  [Fact]
  public void ConsoleAnswersThePortalAloneUntilEnter() {
    WaitForPort();
    Process collector = Start("mono", Path.Combine(Bin, "Coletor.exe") + " --console");
    try {
      AssertAnswers(Ask(Get));
      Assert.StartsWith("HTTP/1.1 204 No Content\r\n" + Cors, Ask(Get.Replace("GET", "OPTIONS")));
      foreach (string refused in new[] { Get.Replace("37851\r", "80\r"), Get.Replace("Origin: " + Portal, "Accept: */*") }) {
        string reply = Ask(refused);
        Assert.StartsWith("HTTP/1.1 403 Forbidden\r\n", reply);
        Assert.DoesNotContain("Access-Control", reply);
      }
      Assert.StartsWith("HTTP/1.1 404 Not Found\r\n", Ask(Get.Replace("sample", "other")));
      Assert.Equal("", Ask(Get.Replace("Origin", "Host: 127.0.0.1:37851\r\nOrigin")));
      collector.StandardInput.WriteLine();
      Assert.True(collector.WaitForExit(10000));
    } finally {
      if (!collector.HasExited) collector.Kill();
    }
  }

  [Fact]
  public void ServiceAnswersUnderMonoService() {
    string lockFile = Path.Combine(Path.GetTempPath(), "coletor-test.lock");
    WaitForPort();
    Start("mono-service", "-l:" + lockFile + " " + Path.Combine(Bin, "Coletor.exe")).WaitForExit();
    try {
      AssertAnswers(Ask(Get));
    } finally {
      Stop(lockFile);
    }
  }

  // Ends the mono-service whose lock file is given, and waits until it has let go of the port.
  internal static void Stop(string lockFile) {
    if (!File.Exists(lockFile)) return;
    Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
    for (int wait = 0; File.Exists(lockFile) && wait < 100; wait++) Thread.Sleep(100);
  }
}
