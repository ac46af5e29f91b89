/*
 * Holds the settings for bringing a game server under management, plus a small record for the
 * outcome. Four settings can be reached under two names each. Each name pair reads and writes one
 * private field, so a value set through either name is seen through both.
 */
using System;

namespace EltaVo.Daemon
{
    /// <summary>
    /// Success tells whether the import worked. ServerId and Error are nullable, and Error defaults
    /// to null, so a successful result can be built from the first two values alone.
    /// </summary>
    public sealed record ImportResult(bool Success, string? ServerId, string? Error = null);

    public sealed class ImportRequest
    {
        private string _name;
        /// <summary>Display name.</summary>
        public string Name { get => _name; set => _name = value; }

        /// <summary>Path to the launcher/executable.</summary>
        public string Executable { get; set; }

        private string _workingDirectory;
        /// <summary>Working directory.</summary>
        public string WorkingDirectory { get => _workingDirectory; set => _workingDirectory = value; }

        private string _arguments;
        /// <summary>Full command line.</summary>
        public string Arguments { get => _arguments; set => _arguments = value; }

        /// <summary>Game port advertised for this server.</summary>
        public string Port { get; set; }

        /// <summary>Optional query port.</summary>
        public string QueryPort { get; set; }

        private string _stopCommand;
        /// <summary>Console command sent to stop the server.</summary>
        public string StopCommand { get => _stopCommand; set => _stopCommand = value; }

        /// <summary>Which game label to attach.</summary>
        public string GameLabel { get; set; }

        /// <summary>
        /// The default is 30 both here and in the constructor's parameter, so either constructor
        /// gives 30 unless a value is passed.
        /// </summary>
        public int StopTimeoutSeconds { get; set; } = 30;

        public ImportRequest() { }

        /// <summary>
        /// The parameters share the property names, which is why each assignment below qualifies
        /// its target with this. Any string setting left out stays null.
        /// </summary>
        public ImportRequest(string Name, string Executable, string? WorkingDirectory = null,
            string? Arguments = null, string Port = null, string QueryPort = null,
            string? StopCommand = null, string GameLabel = null, int StopTimeoutSeconds = 30)
        {
            this.Name = Name;
            this.Executable = Executable;
            this.WorkingDirectory = WorkingDirectory;
            this.Arguments = Arguments;
            this.Port = Port;
            this.QueryPort = QueryPort;
            this.StopCommand = StopCommand;
            this.GameLabel = GameLabel;
            this.StopTimeoutSeconds = StopTimeoutSeconds;
        }

        // Naming aliases over the same backing fields.
        public string DisplayName { get => _name; set => _name = value; }
        /// <summary>
        /// Example: setting Directory to a path makes WorkingDirectory return that same path, and
        /// the reverse also holds.
        /// </summary>
        public string Directory { get => _workingDirectory; set => _workingDirectory = value; }
        public string StartParameters { get => _arguments; set => _arguments = value; }
        public string GracefulStopCommand { get => _stopCommand; set => _stopCommand = value; }
    }
}
