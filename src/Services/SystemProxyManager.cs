/*
 * Turns the current user's Windows proxy on or off by writing the Internet Settings registry
 * values, then tells WinINet to reload them. SetSystemProxy writes the enable flag, the server and
 * the bypass list. ClearSystemProxy only sets the enable flag to zero, leaving the server and
 * bypass values in place. Both methods swallow every exception, so a failed write is silent.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BunkerVPN.Services
{
    public static class SystemProxyManager
    {
        [DllImport("wininet.dll")]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        private const int INTERNET_OPTION_REFRESH = 37;
        private const string UserRoot = "HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings";

        public static void SetSystemProxy(string host = "127.0.0.1", int port = 2080)
        {
            try
            {
                string proxyServer = $"{host}:{port}";
                // Semicolon-separated patterns; local names and addresses matching these prefixes
                // skip the proxy.
                string proxyOverride = "<local>;localhost;127.*;10.*;172.16.*;192.168.*";

                Registry.SetValue(UserRoot, "ProxyEnable", 1, RegistryValueKind.DWord);
                Registry.SetValue(UserRoot, "ProxyServer", proxyServer, RegistryValueKind.String);
                Registry.SetValue(UserRoot, "ProxyOverride", proxyOverride, RegistryValueKind.String);

                NotifyWindows();
            }
            catch (Exception)
            {
            }
        }

        public static void ClearSystemProxy()
        {
            try
            {
                Registry.SetValue(UserRoot, "ProxyEnable", 0, RegistryValueKind.DWord);
                NotifyWindows();
            }
            catch (Exception)
            {
            }
        }

        private static void NotifyWindows()
        {
            // Settings-changed is sent before refresh, so running programs first learn the values
            // changed and then reload them.
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
        }
    }
}
