/*
 * Downloads a game server's config file from a fixed GitHub raw repository path and writes it to a
 * given local path. The path is built from the game name, with colons removed, and the local
 * file's name. Both overloads create the target directory and delete any existing file first, so
 * the result reflects only this download. The second overload also applies text replacements
 * afterwards. Each returns whether the file exists at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace EltaVo.Functions
{
    public static class Github
    {
        public static async Task<bool> DownloadGameServerConfig(string filePath, string gameFullName)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));

            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            try
            {
                using (var httpClient = new HttpClient())
                {
                    // For example, a game name "X: Y" and file path "...\server.cfg" give
                    // ".../master/X Y/server.cfg"; only the last segment of the local path is
                    // used.
                    var httpUrl = @"https://raw.githubusercontent.com/EltaVo/Game-Server-Configs/master/" + gameFullName.Replace(":", "") + "/" + Path.GetFileName(filePath);
                    using (var response = await httpClient.GetAsync(httpUrl))
                    {
                        // A non-success status writes nothing, so the file stays deleted and the
                        // method returns false without throwing.
                        if (response.IsSuccessStatusCode)
                        {
                            var httpStream = await response.Content.ReadAsStreamAsync();
                            using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                            {
                                await httpStream.CopyToAsync(fileStream);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A download cut off while copying leaves a truncated file, which is removed.
                File.Delete(filePath);
            }
            return File.Exists(filePath);
        }

        /// <summary>
        /// Replacement pairs are applied in list order, each replacing every occurrence, so later
        /// pairs see the output of earlier ones: ("a","b") then ("b","c") turns "a" into "c".
        /// </summary>
        public static async Task<bool> DownloadGameServerConfig(string configPath, string serverGame, List<(string, string)> replaceValues)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(configPath));

            if (File.Exists(configPath))
            {
                await Task.Run(() => File.Delete(configPath));
            }

            try
            {
                using (var httpClient = new HttpClient())
                {
                    var httpUrl = @"https://raw.githubusercontent.com/EltaVo/Game-Server-Configs/master/" + serverGame.Replace(":", "") + "/" + Path.GetFileName(configPath);
                    using (var response = await httpClient.GetAsync(httpUrl))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            var httpStream = await response.Content.ReadAsStreamAsync();
                            using (var fileStream = new FileStream(configPath, FileMode.Create, FileAccess.Write))
                            {
                                await httpStream.CopyToAsync(fileStream);
                            }
                        }
                    }
                }

                // If the response was not successful, no file exists, so this read throws and the
                // catch returns false.
                string configText = File.ReadAllText(configPath);
                replaceValues.ForEach(x => configText = configText.Replace(x.Item1, x.Item2));
                File.WriteAllText(configPath, configText);
            }
            catch
            {
                // As above, a truncated download is not left behind as the server's config.
                File.Delete(configPath);
                return false;
            }
            return File.Exists(configPath);
        }
    }
}
