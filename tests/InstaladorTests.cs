using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.ServiceProcess;
using Microsoft.Win32;
using Xunit;

// Each test installs in a fresh working folder, where Mono puts "CalmeRio Coletor", and undoes the
// service, its process and the registry keys after.
public class InstaladorTests : IDisposable {
  const string Politica = @"SOFTWARE\Policies\Microsoft\Edge\LoopbackNetworkAllowedForUrls";
  const string Servico = @"SYSTEM\CurrentControlSet\Services\CalmeRioColetor";
  const string Arquivo = "CalmeRio Coletor/Coletor.exe";
  readonly string anterior = Environment.CurrentDirectory;

  public InstaladorTests() {
    // Clears what an interrupted earlier run left behind. The working folder still equals anterior
    // here, so no folder is deleted.
    Dispose();
    Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
  }

  public void Dispose() {
    ColetorTests.Stop(Path.Combine(Path.GetTempPath(), "CalmeRioColetor.lock"));
    Registry.LocalMachine.DeleteSubKeyTree(Politica, false);
    Registry.LocalMachine.DeleteSubKeyTree(Servico, false);
    if (Environment.CurrentDirectory != anterior) {
      string pasta = Environment.CurrentDirectory;
      Environment.CurrentDirectory = anterior;
      Directory.Delete(pasta, true);
    }
  }

  // Runs Instalar() as Main does, with the exception it throws.
  static void Instalar() {
    try {
      typeof(ManagementClass).Assembly.GetType("Instalador")
        .GetMethod("Instalar", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
    } catch (TargetInvocationException e) {
      // Rethrowing the inner exception keeps its type and stack, so Assert.Throws sees IOException
      // or InvalidOperationException rather than TargetInvocationException.
      ExceptionDispatchInfo.Capture(e.InnerException).Throw();
    }
  }

  static ManagementObjectCollection Servicos() {
    return new ManagementObjectSearcher(
      "SELECT PathName,StartName,StartMode FROM Win32_Service WHERE Name='CalmeRioColetor'").Get();
  }

  static string[] Valores() {
    using (RegistryKey chave = Registry.LocalMachine.OpenSubKey(Politica))
      return chave.GetValueNames().OrderBy(n => n).Select(n => n + "=" + chave.GetValue(n)).ToArray();
  }

  [Fact]
  public void InstalaEReinstalaSemRepetir() {
    using (RegistryKey chave = Registry.LocalMachine.CreateSubKey(Politica)) {
      chave.SetValue("1", "https://um.example");
      chave.SetValue("2", "https://dois.example");
    }
    // The installer must add the portal under the next free number, 3, after the two existing
    // entries.
    string[] esperados = { "1=https://um.example", "2=https://dois.example", "3=" + ColetorTests.Portal };
    ColetorTests.WaitForPort();
    // A second run must leave the same single service and the same three policy values, with no
    // duplicate entry.
    for (int vez = 0; vez < 2; vez++) {
      Instalar();
      Assert.Equal(File.ReadAllBytes(Path.Combine(ColetorTests.Bin, "Coletor.exe")), File.ReadAllBytes(Arquivo));
      ManagementBaseObject servico = Assert.Single(Servicos());
      Assert.Equal("\"" + Arquivo + "\"", servico["PathName"]);
      Assert.Equal("NT AUTHORITY\\LocalService", servico["StartName"]);
      Assert.Equal("Auto", servico["StartMode"]);
      Assert.Equal(ServiceControllerStatus.Running, new ServiceController("CalmeRioColetor").Status);
      ColetorTests.AssertAnswers(ColetorTests.Ask(ColetorTests.Get));
      Assert.Equal(esperados, Valores());
    }
  }

  [Fact]
  public void RecusaOutroExecutavelOuOutroServico() {
    // A different file already at the executable's path must stop the install before any service
    // is created.
    Directory.CreateDirectory("CalmeRio Coletor");
    File.WriteAllText(Arquivo, "outro");
    Assert.Equal("Há outro executável na pasta do coletor. Peça à TI para conferir a versão instalada.",
      Assert.Throws<IOException>(() => Instalar()).Message);
    Assert.Empty(Servicos());
    Directory.Delete("CalmeRio Coletor", true);

    using (ManagementClass classe = new ManagementClass("Win32_Service")) {
      ManagementBaseObject parametros = classe.GetMethodParameters("Create");
      parametros["Name"] = "CalmeRioColetor";
      parametros["PathName"] = "\"/opt/outro/Coletor.exe\"";
      parametros["StartName"] = "NT AUTHORITY\\LocalService";
      parametros["StartMode"] = "Automatic";
      classe.InvokeMethod("Create", parametros, null);
    }
    Assert.Equal("Já existe um serviço com outra configuração. A TI precisa verificá-lo.",
      Assert.Throws<InvalidOperationException>(() => Instalar()).Message);
    // The folder was deleted above, so its absence shows that the conflicting service was detected
    // before the executable was copied.
    Assert.False(Directory.Exists("CalmeRio Coletor"));
  }
}
