using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using EltaVo.Functions;

namespace EltaVo.Plugins
{
    /// <summary>
    /// Loads the plugin assemblies (*.dll) in the plugins folder. Each public, non-abstract class implementing
    /// IPlugin is one game module: it has a constructor taking the server's ServerConfig (null while only its
    /// Plugin metadata is read) and the members GameManager calls on every module (Start, Stop, Update...).
    /// </summary>
    public class PluginManagement
    {
        /// <summary>
        /// Returns one entry per module found, and one with Error set per file or module that failed to load.
        /// With shouldAwait the loading runs on a worker thread and is awaited.
        /// </summary>
        public async Task<List<PluginMetadata>> LoadPlugins(bool shouldAwait)
        {
            return shouldAwait ? await Task.Run(Load) : Load();
        }

        private static List<PluginMetadata> Load()
        {
            var plugins = new List<PluginMetadata>();
            string pluginDir = ServerPath.GetPlugins();
            if (!Directory.Exists(pluginDir))
                return plugins;

            foreach (string file in Directory.GetFiles(pluginDir, "*.dll"))
            {
                string fileName = Path.GetFileName(file);
                try
                {
                    var moduleTypes = Assembly.LoadFrom(file).GetExportedTypes()
                        .Where(t => typeof(IPlugin).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract);
                    foreach (Type type in moduleTypes)
                    {
                        var metadata = new PluginMetadata { FileName = fileName, Type = type };
                        try
                        {
                            var plugin = ((IPlugin)Activator.CreateInstance(type, new object[] { null })).Plugin;
                            metadata.Plugin = plugin;
                            metadata.FullName = plugin.FullName;
                            metadata.GameImage = plugin.GameImage;
                            metadata.AuthorImage = plugin.AuthorImage;
                            metadata.IsLoaded = true;
                        }
                        catch (Exception ex)
                        {
                            metadata.Error = (ex.InnerException ?? ex).Message;
                            Logger.Log(string.Empty, $"[PLUGIN] {type.FullName} in {fileName} could not be loaded: {metadata.Error}");
                        }
                        plugins.Add(metadata);
                    }
                }
                catch (Exception ex)
                {
                    plugins.Add(new PluginMetadata { FileName = fileName, Error = ex.Message });
                    Logger.Log(string.Empty, $"[PLUGIN] {fileName} could not be loaded: {ex.Message}");
                }
            }

            return plugins;
        }
    }
}
