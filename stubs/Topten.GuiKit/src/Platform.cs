// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;
using System.Diagnostics;
using System.IO;

namespace Topten.GuiKit
{
    /// <summary>
    /// Operating-system services: folders, running a script, opening a URL.
    /// </summary>
    public static class Platform
    {
        /// <summary>The per-user application data folder ($XDG_CONFIG_HOME or ~/.config on Linux).</summary>
        public static string AppDataFolder => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);

        /// <summary>Run a shell script in a working folder, without waiting for it.</summary>
        public static void Exec(string script, string workingDir)
        {
            var psi = new ProcessStartInfo
            {
                UseShellExecute = false,
            };
            if (OperatingSystem.IsWindows())
            {
                psi.FileName = "cmd.exe";
                psi.ArgumentList.Add("/c");
                psi.ArgumentList.Add(script);
            }
            else
            {
                psi.FileName = "/bin/sh";
                psi.ArgumentList.Add("-c");
                psi.ArgumentList.Add(script);
            }
            if (!string.IsNullOrEmpty(workingDir) && Directory.Exists(workingDir))
                psi.WorkingDirectory = workingDir;
            Process.Start(psi)?.Dispose();
        }

        /// <summary>Open a URL with the desktop's handler (xdg-open on Linux).</summary>
        public static void OpenURL(string url)
        {
            var psi = new ProcessStartInfo { UseShellExecute = false };
            if (OperatingSystem.IsWindows())
            {
                psi.FileName = url;
                psi.UseShellExecute = true;
            }
            else
            {
                psi.FileName = OperatingSystem.IsMacOS() ? "open" : "xdg-open";
                psi.ArgumentList.Add(url);
            }
            try
            {
                Process.Start(psi)?.Dispose();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // No desktop handler on this machine
            }
        }
    }
}
