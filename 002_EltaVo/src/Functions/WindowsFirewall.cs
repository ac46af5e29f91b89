using System;
using System.Diagnostics;
using System.IO;

namespace EltaVo.Functions
{
    /// <summary>
    /// Windows Firewall rules for a server's programs, managed through <c>netsh advfirewall</c>.
    /// </summary>
    public class WindowsFirewall
    {
        private readonly string? _name;
        private readonly string _path;

        /// <param name="name">A rule name to remove; null removes the rules of every program under <paramref name="path"/>.</param>
        /// <param name="path">The folder (or one program) the rules allow.</param>
        public WindowsFirewall(string? name, string path)
        {
            _name = name;
            _path = path;
        }

        /// <summary>
        /// Removes the rules by name when a name was given, else every rule whose program is an .exe under the
        /// path. Never throws: a folder that is gone or a rule that does not exist is simply skipped.
        /// </summary>
        public void RemoveRuleEx()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_name))
                {
                    RunNetsh($"advfirewall firewall delete rule name=\"{_name}\"");
                    return;
                }

                if (File.Exists(_path))
                {
                    RunNetsh($"advfirewall firewall delete rule name=all program=\"{_path}\"");
                    return;
                }

                if (string.IsNullOrWhiteSpace(_path) || !Directory.Exists(_path)) return;

                foreach (var exe in Directory.EnumerateFiles(_path, "*.exe", SearchOption.AllDirectories))
                {
                    RunNetsh($"advfirewall firewall delete rule name=all program=\"{exe}\"");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"[Firewall] Removing rules for {_name ?? _path} failed", ex);
            }
        }

        private static void RunNetsh(string arguments)
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo("netsh", arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                process?.WaitForExit(15000);
            }
            catch (Exception)
            {
                // netsh missing or refused (no admin rights): the rule stays, nothing else to do.
            }
        }
    }
}
