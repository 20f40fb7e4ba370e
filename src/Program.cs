/*
 * Extracts an embedded package and certificate into a fixed folder under the temp path, trusts the
 * certificate machine-wide, then installs the package through a child PowerShell process. Main
 * fixes the order: extract both files, optionally report their sizes and stop, import the
 * certificate, install, then report. Each outcome goes to a message box, or with the quiet switch
 * to a log file in the temp folder. The exit code is 0 on success, PowerShell's exit code on a
 * failed install, or 1 on an exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class Program {
    [STAThread]
    private static int Main(string[] args) {
        // Each switch is accepted with a slash or a dash, matched case-insensitively, and the two
        // switches can be combined.
        bool quiet = Has(args, "/quiet") || Has(args, "-quiet");
        bool check = Has(args, "/check") || Has(args, "-check");
        string work = Path.Combine(Path.GetTempPath(), "NewWebFileSetup");
        Directory.CreateDirectory(work);

        string msix = Path.Combine(work, "NewWebFile.msix");
        string cer = Path.Combine(work, "NewWebFile.cer");
        try {
            Extract("NewWebFile.msix", msix);
            Extract("NewWebFile.cer", cer);
            // Check mode returns right after extraction, so the certificate store and installed
            // packages are left untouched.
            if (check) {
                string report = "MSIX: " + new FileInfo(msix).Length + " bytes; CER: " + new FileInfo(cer).Length + " bytes";
                if (quiet) Log(report); else MessageBox.Show(report, "Новый веб-файл", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }

            // The certificate is imported first so the package's signature is trusted when it is
            // added; writing the LocalMachine store needs administrator rights, and a failure
            // there reaches the catch below.
            ImportCert(cer);
            string output, error;
            int code = Install(msix, out output, out error);
            if (code != 0) {
                // Standard error is shown when it has text, otherwise standard output.
                string detail = "Не удалось установить пакет.\r\n\r\n" + (string.IsNullOrEmpty(error) ? output : error);
                if (quiet) Log(detail); else MessageBox.Show(detail, "Новый веб-файл", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return code;
            }
            string done = "Установлено. Перезапустите Проводник, чтобы меню появилось:\r\n\r\ntaskkill /f /im explorer.exe; start explorer.exe";
            if (quiet) Log("OK"); else MessageBox.Show(done, "Новый веб-файл", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        } catch (Exception ex) {
            // The extracted files are never deleted, so the message names their folder.
            string message = "Ошибка установки:\r\n" + ex.Message + "\r\n\r\nВременные файлы: " + work;
            if (quiet) Log(message); else MessageBox.Show(message, "Новый веб-файл", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static bool Has(string[] args, string name) {
        if (args == null) return false;
        foreach (string arg in args)
            if (string.Equals(arg, name, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static void Extract(string name, string path) {
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
            // A resource name that does not match the manifest throws here, and Main reports it.
            if (s == null) throw new InvalidOperationException("Не найден ресурс " + name);
            // File.Create overwrites any file left by an earlier run.
            using (FileStream f = File.Create(path)) s.CopyTo(f);
        }
    }

    private static void ImportCert(string path) {
        X509Certificate2 cert = new X509Certificate2(path);
        X509Store store = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        try {
            // The thumbprint lookup keeps reruns from adding the same certificate twice.
            if (store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false).Count == 0) store.Add(cert);
        } finally {
            store.Close();
        }
    }

    private static int Install(string msix, out string output, out string error) {
        // Doubling single quotes keeps the path inside PowerShell's single-quoted literal, so a
        // folder named it's becomes it''s.
        string escaped = msix.Replace("'", "''");
        // Any installed package with this name is removed first, ignoring removal errors; a
        // failure in Add-AppxPackage lands in the catch, which writes the message to standard
        // error and exits 1.
        string command = "$ErrorActionPreference='Stop'; " +
            "try { $p=Get-AppxPackage -Name 'NewWebFile.ContextMenu' -ErrorAction SilentlyContinue; " +
            "if($p){Remove-AppxPackage -Package $p.PackageFullName -ErrorAction SilentlyContinue}; " +
            "Add-AppxPackage -Path '" + escaped + "' -ForceApplicationShutdown; exit 0 } catch { Write-Error $_.Exception.Message; exit 1 }";
        ProcessStartInfo info = new ProcessStartInfo("powershell.exe",
            "-NoProfile -ExecutionPolicy Bypass -Command \"" + command + "\"");
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        using (Process p = Process.Start(info)) {
            // Standard error is read alongside standard output, so neither pipe can fill and
            // stall PowerShell while the other is being read.
            Task<string> errorRead = p.StandardError.ReadToEndAsync();
            output = p.StandardOutput.ReadToEnd();
            error = errorRead.Result;
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    private static void Log(string message) {
        // Each call overwrites the log, and write failures are swallowed so logging cannot change
        // the exit code.
        try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "NewWebFile-Setup.log"), message); } catch { }
    }
}
