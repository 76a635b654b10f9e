/*
 * Runs the sing-box core as a child process for one server at a time. StartAsync stops any earlier
 * run, writes a generated config to a temp file, launches the executable and forwards its output
 * lines through LogReceived. The single _coreProcess field is the shared state: IsRunning reads
 * it, and Stop kills, disposes and clears it. In SystemProxy mode, starting also points the
 * Windows proxy at the local mixed inbound, and Stop clears that setting again.
 */
using System.IO;
using System.Diagnostics;
using BunkerVPN.Models;

namespace BunkerVPN.Services
{
    public class CoreManager
    {
        private Process? _coreProcess;
        public bool IsRunning => _coreProcess != null && !_coreProcess.HasExited;

        public event Action<string>? LogReceived;
        public event Action? CoreExited;

        /// <summary>
        /// Prefers core\sing-box.exe next to the app, then sing-box.exe in the app folder. If
        /// neither exists it still returns the first path, so callers must check File.Exists, as
        /// StartAsync does.
        /// </summary>
        public static string GetCoreExecutablePath()
        {
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            string localCorePath = Path.Combine(appDir, "core", "sing-box.exe");
            if (File.Exists(localCorePath))
                return localCorePath;

            string fallbackPath = Path.Combine(appDir, "sing-box.exe");
            if (File.Exists(fallbackPath))
                return fallbackPath;

            return localCorePath;
        }

        public async Task<bool> StartAsync(ServerNode node, AppSettings settings)
        {
            // Calling Stop first replaces any running core and resets the proxy setting before the
            // new one starts.
            Stop();

            string coreExe = GetCoreExecutablePath();
            if (!File.Exists(coreExe))
            {
                LogReceived?.Invoke("[-] sing-box core not found at: " + coreExe);
                return false;
            }

            string config;
            // Only the NotSupportedException from an unknown link becomes a log line and a false
            // result; any other exception from config building reaches the caller.
            try { config = ConfigGenerator.GenerateSingBoxConfig(node, settings); }
            catch (NotSupportedException ex)
            {
                LogReceived?.Invoke("[-] " + ex.Message);
                return false;
            }
            // The same temp file name is overwritten on every start.
            string configPath = Path.Combine(Path.GetTempPath(), "bunker_singbox_config.json");

            await File.WriteAllTextAsync(configPath, config);
            LogReceived?.Invoke($"[+] [PC v{UpdateService.CurrentVersion}] Starting core with server: {node.Name} ({node.Protocol}) in {settings.VpnMode} mode...");

            var startInfo = new ProcessStartInfo
            {
                FileName = coreExe,
                Arguments = $"run -c \"{configPath}\"",
                WorkingDirectory = Path.GetDirectoryName(coreExe),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            // Suppress v1.13/v1.14 migration warnings preventing TUN creation under Windows system stack
            startInfo.EnvironmentVariables["ENABLE_DEPRECATED_TUN_ADDRESS_FIELDS"] = "true";
            // These variables are set only in the child process environment, where the core reads
            // them.
            startInfo.EnvironmentVariables["ENABLE_DEPRECATED_SPECIAL_OUTBOUNDS"] = "true";
            startInfo.EnvironmentVariables["ENABLE_LEGACY_TUN_ADDRESS_FIELDS"] = "1";
            startInfo.EnvironmentVariables["ENABLE_LEGACY_SPECIAL_OUTBOUNDS"] = "1";

            try
            {
                // EnableRaisingEvents is required for Exited to fire. The output handlers skip the
                // null line that arrives when a stream closes, and they also skip empty lines.
                _coreProcess = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
                _coreProcess.OutputDataReceived += (s, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                        LogReceived?.Invoke(e.Data);
                };
                _coreProcess.ErrorDataReceived += (s, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                        LogReceived?.Invoke(e.Data);
                };
                // Process events run on pool threads, so LogReceived and CoreExited subscribers
                // may be called off the UI thread.
                _coreProcess.Exited += (s, e) =>
                {
                    LogReceived?.Invoke("[-] sing-box core process exited.");
                    CoreExited?.Invoke();
                };

                if (_coreProcess.Start())
                {
                    // Asynchronous reads must begin after Start. They also keep the redirected
                    // pipes drained, so the core does not stall on full output buffers.
                    _coreProcess.BeginOutputReadLine();
                    _coreProcess.BeginErrorReadLine();

                    if (settings.VpnMode.Equals("SystemProxy", StringComparison.OrdinalIgnoreCase))
                    {
                        // The port matches the listen_port of the mixed inbound in the generated
                        // config.
                        SystemProxyManager.SetSystemProxy("127.0.0.1", 2080);
                        LogReceived?.Invoke("[+] System Proxy configured to 127.0.0.1:2080");
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                LogReceived?.Invoke("[-] Failed to start core process: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Clears the system proxy even when no core is running, then kills the whole process tree
        /// and waits up to one second. Exceptions are swallowed, and the finally block still
        /// disposes and clears the field, including after a core that exited on its own.
        /// </summary>
        public void Stop()
        {
            try
            {
                SystemProxyManager.ClearSystemProxy();
                if (_coreProcess != null && !_coreProcess.HasExited)
                {
                    _coreProcess.Kill(true);
                    _coreProcess.WaitForExit(1000);
                }
            }
            catch { }
            finally
            {
                // Also when the core exited by itself, so its handle is released
                _coreProcess?.Dispose();
                _coreProcess = null;
            }
        }
    }
}
