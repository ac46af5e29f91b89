/*
 * Requires each implementer to expose a read-only Plugin instance.
 */
namespace EltaVo.Plugins;

public interface IPlugin
{
    Plugin Plugin { get; }
}
