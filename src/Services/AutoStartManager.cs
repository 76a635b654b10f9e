/*
 * Registers or removes the current user's Windows Run registry entry so the running executable
 * starts at logon with an --autostart argument. IsAutoStartEnabled checks only whether the named
 * value exists, not which path it holds. SetAutoStart writes the quoted path of the current
 * process or deletes the value. Both methods swallow registry errors: the check returns false and
 * the setter does nothing.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace BunkerVPN.Services
{
    public static class AutoStartManager
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string AppName = "BunkerVPN";

        public static bool IsAutoStartEnabled()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKey, false);
                return key?.GetValue(AppName) != null;
            }
            catch { return false; }
        }

        public static void SetAutoStart(bool enable)
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
                if (key == null) return;

                if (enable)
                {
                    var exePath = Process.GetCurrentProcess().MainModule?.FileName;
                    if (!string.IsNullOrEmpty(exePath))
                    {
                        // The quotes keep a path with spaces as one argument, so the flag after it
                        // is read separately.
                        key.SetValue(AppName, $"\"{exePath}\" --autostart");
                    }
                }
                else
                {
                    // Passing false means disabling an entry that does not exist is a no-op
                    // instead of an exception.
                    key.DeleteValue(AppName, false);
                }
            }
            catch (Exception) { }
        }
    }
}
