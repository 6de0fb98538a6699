/*
 * Installs a background collector as a Windows service and makes sure it works. Main calls
 * Instalar, which does the steps in order: it checks for an existing service, places the embedded
 * Coletor.exe under Program Files, registers and starts the service, reads a sample from its local
 * HTTP endpoint, and finally adds the portal to an Edge machine policy. Any failure becomes an
 * exception that Main shows to the user and turns into exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Instalador
{
    private static readonly string Pasta = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CalmeRio Coletor");
    private static readonly string Arquivo = Path.Combine(Pasta, "Coletor.exe");
    private const string Nome = "CalmeRioColetor";
    private const string Portal = "https://diagnostico.calmerio.com.br";
    /// <summary>
    /// Under HKLM, each value in this key holds one allowed URL, and values are named "1", "2", and
    /// so on.
    /// </summary>
    private const string Politica = @"SOFTWARE\Policies\Microsoft\Edge\LoopbackNetworkAllowedForUrls";

    /// <summary>
    /// Hashes the installed file and the embedded stream with SHA-256. Reading the stream moves it
    /// to its end, so the caller cannot copy it afterwards.
    /// </summary>
    private static bool MesmoExecutavel(Stream incorporado)
    {
        using (FileStream atual = File.OpenRead(Arquivo))
        using (SHA256 sha = SHA256.Create())
            return sha.ComputeHash(atual).SequenceEqual(sha.ComputeHash(incorporado));
    }

    /// <summary>
    /// A match counts only if the unquoted path, the LocalService account and the Auto start mode
    /// all agree. A service with the same name but any other setting throws instead of returning
    /// true.
    /// </summary>
    private static bool ServicoExiste()
    {
        const string consulta = "SELECT PathName,StartName,StartMode FROM Win32_Service WHERE Name='" + Nome + "'";
        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(consulta))
        using (ManagementObjectCollection results = searcher.Get())
            foreach (ManagementObject service in results)
            using (service)
            {
                string caminho = ((string)service["PathName"]).Trim('"');
                if (!string.Equals(caminho, Arquivo, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals((string)service["StartName"], "NT AUTHORITY\\LocalService", StringComparison.OrdinalIgnoreCase) ||
                    (string)service["StartMode"] != "Auto")
                    throw new InvalidOperationException("Já existe um serviço com outra configuração. A TI precisa verificá-lo.");
                return true;
            }
        return false;
    }

    /// <summary>
    /// Registers the service through WMI's Win32_Service.Create. A nonzero ReturnValue is reported
    /// together with its code.
    /// </summary>
    private static void CriarServico()
    {
        using (ManagementClass services = new ManagementClass("Win32_Service"))
        using (ManagementBaseObject parameters = services.GetMethodParameters("Create"))
        {
            parameters["Name"] = Nome;
            parameters["DisplayName"] = "CalmeRio - CPU e RAM";
            parameters["PathName"] = "\"" + Arquivo + "\"";
            parameters["StartMode"] = "Automatic";
            parameters["ServiceType"] = (byte)0x10;
            parameters["ErrorControl"] = (byte)1;
            parameters["StartName"] = "NT AUTHORITY\\LocalService";
            using (ManagementBaseObject result = services.InvokeMethod("Create", parameters, null))
            {
                if ((uint)result["ReturnValue"] != 0)
                    throw new InvalidOperationException("O Windows recusou o registro do serviço. Código " + result["ReturnValue"]);
            }
        }
    }

    private static void Instalar()
    {
        // The service is checked before any file is written, so a service with a conflicting setup
        // stops the install before the folder is changed.
        bool instalado = ServicoExiste();
        Directory.CreateDirectory(Pasta);
        // A reparse point (junction or symlink) here would send the writes outside the local
        // folder.
        if ((File.GetAttributes(Pasta) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("O diretório do coletor precisa ser uma pasta local.");
        using (Stream incorporado = Assembly.GetExecutingAssembly().GetManifestResourceStream("Coletor.exe"))
        {
            if (File.Exists(Arquivo))
            {
                // An existing executable is kept only if it is a plain file whose hash matches the
                // embedded one. Otherwise the install stops rather than overwriting it.
                if ((File.GetAttributes(Arquivo) & FileAttributes.ReparsePoint) != 0 || !MesmoExecutavel(incorporado))
                    throw new IOException("Há outro executável na pasta do coletor. Peça à TI para conferir a versão instalada.");
            }
            else
            {
                // Writing to a unique temporary file and then moving it means Arquivo never exists
                // half-written. CreateNew fails if the temporary name is already taken.
                string temporario = Path.Combine(Pasta, Guid.NewGuid() + ".tmp");
                using (FileStream executavel = new FileStream(temporario, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    incorporado.CopyTo(executavel);
                // File.Move throws if Arquivo appeared in the meantime. In that case the finally
                // block removes the leftover temporary file.
                try { File.Move(temporario, Arquivo); }
                finally { if (File.Exists(temporario)) File.Delete(temporario); }
            }
        }
        if (!instalado) CriarServico();
        using (ServiceController servico = new ServiceController(Nome))
        {
            // Start is only called from Stopped. WaitForStatus throws if the service is not
            // Running within 15 seconds.
            if (servico.Status == ServiceControllerStatus.Stopped) servico.Start();
            servico.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
        }
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:37851/v1/sample");
        // Setting no proxy keeps the loopback call direct.
        request.Proxy = null;
        request.AllowAutoRedirect = false;
        request.Headers["Origin"] = Portal;
        request.Timeout = 5000;
        using (WebResponse response = request.GetResponse())
        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
        {
            Dictionary<string, object> medicao = new JavaScriptSerializer()
                .Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
            // The reading must report version 1 and a positive usable value. A missing key throws
            // as well.
            if (Convert.ToInt32(medicao["version"]) != 1 || Convert.ToInt64(medicao["usable"]) <= 0)
                throw new IOException("O serviço iniciou, mas a leitura de memória falhou.");
        }
        using (RegistryKey chave = Registry.LocalMachine.CreateSubKey(Politica))
        {
            string[] nomes = chave.GetValueNames();
            // The portal is added only once. If it is missing, it takes the lowest free name: with
            // "1" and "3" present, it is written as "2".
            if (!nomes.Any(n => Equals(chave.GetValue(n), Portal)))
            {
                int indice = 1;
                while (chave.GetValue(indice.ToString()) != null) indice++;
                chave.SetValue(indice.ToString(), Portal, RegistryValueKind.String);
            }
        }
    }

    /// <summary>
    /// Windows Forms expects a single-threaded apartment for the message boxes.
    /// </summary>
    [STAThread]
    private static int Main()
    {
        try
        {
            Instalar();
            MessageBox.Show("Coletor instalado e memória verificada. Feche e reabra o Microsoft Edge para fazer o teste.",
                "Diagnóstico CalmeRio", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show("A instalação não foi concluída. Detalhe para a TI:\n\n" + ex.Message,
                "Diagnóstico CalmeRio", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
