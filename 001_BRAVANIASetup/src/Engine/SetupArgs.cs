using System;

namespace BRAVANIA.Setup.Engine
{
    /// <summary>
    /// The command line. Switches may start with '/', '-' or '--' and ignore case:
    /// <c>/uninstall</c> (or <c>/u</c>), <c>/silent</c> (or <c>/s</c>, <c>/quiet</c>, <c>/q</c>),
    /// <c>/dir=&lt;folder&gt;</c> (or <c>/D=</c>, or the folder as the next argument) and
    /// <c>/fromtemp</c>, the mark the temporary uninstaller copy is started with.
    /// Anything else is ignored.
    /// </summary>
    internal sealed class SetupArgs
    {
        internal const string FromTempSwitch = "/fromtemp";

        public bool Uninstall { get; private set; }
        public bool Silent { get; private set; }
        public bool FromTemp { get; private set; }
        public string? InstallDir { get; private set; }

        public static SetupArgs Parse(string[] args)
        {
            var result = new SetupArgs();
            for (int i = 0; i < args.Length; i++)
            {
                var arg = args[i].Trim();
                if (arg.Length < 2 || (arg[0] != '/' && arg[0] != '-')) continue;

                var body = arg.TrimStart('/', '-');
                var eq = body.IndexOf('=');
                var name = (eq < 0 ? body : body[..eq]).ToLowerInvariant();
                string? value = eq < 0 ? null : body[(eq + 1)..];

                switch (name)
                {
                    case "uninstall" or "u":
                        result.Uninstall = true;
                        break;
                    case "silent" or "s" or "quiet" or "q":
                        result.Silent = true;
                        break;
                    case "fromtemp":
                        result.FromTemp = true;
                        break;
                    case "dir" or "d":
                        if (value is null && i + 1 < args.Length) value = args[++i];
                        value = value?.Trim().Trim('"');
                        if (!string.IsNullOrEmpty(value)) result.InstallDir = value;
                        break;
                }
            }
            return result;
        }
    }
}
