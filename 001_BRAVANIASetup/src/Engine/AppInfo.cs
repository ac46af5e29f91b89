namespace BRAVANIA.Setup.Engine
{
    /// <summary>What this setup carries.</summary>
    internal static class AppInfo
    {
        public const string ProductName = "56K-GSM";
        public const string Publisher = "zenveTix";
        /// <summary>The program the payload installs, the one shortcuts, autostart and the firewall point at.</summary>
        public const string ExeName = "telrovel-gsm.exe";

        /// <summary>The version this setup installs: the setup's assembly version, which is the program's, e.g. "0.1.3".</summary>
        public static string Version { get; } = typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
