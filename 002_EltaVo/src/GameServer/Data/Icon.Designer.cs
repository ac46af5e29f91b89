using System.Resources;

namespace EltaVo.GameServer.Data
{
    /// <summary>
    /// Strongly typed access to Icon.resx: the built-in modules' full names mapped to their image paths.
    /// </summary>
    internal class Icon
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager =>
            resourceMan ??= new ResourceManager("EltaVo.GameServer.Data.Icon", typeof(Icon).Assembly);
    }
}
