using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace DorviZo.Agent;

/// <summary>
/// Settings are stored as one DPAPI blob under ProgramData. The agent counts as configured only
/// when both the id and the secret key are non-empty.
/// </summary>
public class AgentConfig
{
    private const string StartupKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string StartupName = "DorviZo Agent";

    public string DorvizoId { get; set; } = "";
    public string SecretKey { get; set; } = "";
    public string AccessPassword { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string ServerHttp { get; set; } = "http://server.example:47291";
    public string ServerWs { get; set; } = "ws://server.example:47291";

    public bool IsConfigured => !string.IsNullOrEmpty(DorvizoId) && !string.IsNullOrEmpty(SecretKey);

    private static string ConfigDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorviZo");

    private static string ConfigPath => Path.Combine(ConfigDir, "agent.cfg");

    // ── Startup HKCU 
    public static void RegisterStartup()
    {
        // Every failure is swallowed, so registration is best effort and never throws to the
        // caller.
        try
        {
            // ExePath — Environment.ProcessPath .NET
            string appPath = Environment.ProcessPath ?? "";
            // Environment.ProcessPath can be null. The fallback takes the assembly location, and
            // when the app is launched through the host that location is the .dll, so it is
            // swapped for the .exe beside it.
            if (string.IsNullOrEmpty(appPath))
            {
                // DLL — .exe kayıt
                appPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                if (appPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                    appPath = Path.ChangeExtension(appPath, ".exe");
            }
            if (string.IsNullOrEmpty(appPath)) return;
            // The value is quoted so a path with spaces still starts correctly. If the Run key
            // cannot be opened, the write is skipped quietly and the shortcut below is still made.
            using (var key = Registry.CurrentUser.OpenSubKey(StartupKeyPath, writable: true))
                key?.SetValue(StartupName, $"\"{appPath}\"");

            // Startup klasöründe .lnk oluştur
            string startupFolder = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            string shortcutPath = Path.Combine(startupFolder, StartupName + ".lnk");
            // eski kayıt varsa sil
            try { if (File.Exists(shortcutPath)) File.Delete(shortcutPath); } catch { }
            CreateShortcut(appPath, shortcutPath);
        }
        catch { }
    }

    public static void UnregisterStartup()
    {
        try
        {
            using (var key = Registry.CurrentUser.OpenSubKey(StartupKeyPath, writable: true))
                key?.DeleteValue(StartupName, throwOnMissingValue: false);
            string startupFolder = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            string shortcutPath = Path.Combine(startupFolder, StartupName + ".lnk");
            try { if (File.Exists(shortcutPath)) File.Delete(shortcutPath); } catch { }
        }
        catch { }
    }

    public static bool IsStartupRegistered()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(StartupKeyPath);
            // Either the Run value or the startup shortcut counts as registered. Any error reports
            // false.
            if (key?.GetValue(StartupName) != null) return true;
            // .lnk kontrolü
            string startupFolder = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            string shortcutPath = Path.Combine(startupFolder, StartupName + ".lnk");
            return File.Exists(shortcutPath);
        }
        catch { return false; }
    }

    private static void CreateShortcut(string targetPath, string shortcutPath)
    {
        try
        {
            // WScript.Shell - PowerShell'siz kısayol oluştur
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return;
            dynamic? shell = Activator.CreateInstance(shellType);
            if (shell == null) return;
            dynamic? sc = shell.CreateShortcut(shortcutPath);
            sc.TargetPath = targetPath;
            sc.WorkingDirectory = Path.GetDirectoryName(targetPath) ?? "";
            sc.Save();
        }
        catch { }
    }

    // ── DPAPI encrypt/decrypt 

    private static byte[] Protect(byte[] data) => ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
    /// <summary>
    /// CurrentUser scope means only the account that saved the file can decrypt it, and only on
    /// this machine, though other accounts can read the file itself under ProgramData.
    /// </summary>
    private static byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);

    // ── Save / Load 
    public void Save()
    {
        Directory.CreateDirectory(ConfigDir);
        // Every public property is serialized, including the secret key and access password.
        // Encryption is what protects them on disk.
        string json = JsonSerializer.Serialize(this);
        byte[] encrypted = Protect(Encoding.UTF8.GetBytes(json));
        File.WriteAllBytes(ConfigPath, encrypted);
    }

    /// <summary>
    /// A missing file, an unreadable file, a failed decrypt or bad JSON all give a fresh default
    /// config. None of these throws.
    /// </summary>
    public static AgentConfig Load()
    {
        try
        {
            if (!File.Exists(ConfigPath)) return new AgentConfig();
            byte[] raw = File.ReadAllBytes(ConfigPath);
            byte[] json = Unprotect(raw);
            return JsonSerializer.Deserialize<AgentConfig>(Encoding.UTF8.GetString(json))
                   ?? new AgentConfig();
        }
        catch { return new AgentConfig(); }
    }

    public static void Delete()
    {
        try { if (File.Exists(ConfigPath)) File.Delete(ConfigPath); } catch { }
    }
}
