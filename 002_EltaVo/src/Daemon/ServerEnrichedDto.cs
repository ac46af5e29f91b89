/*
 * Data shapes sent to the cloud, one for a server and one for a game catalog entry; both are bare
 * property bags with no validation.
 */
namespace EltaVo.Daemon;

/// <summary>
/// Per-server payload handed to the cloud.
/// </summary>
public class ServerEnrichedDto
{
    public string id { get; set; }
    public string name { get; set; }
    public string game { get; set; }
    public string status { get; set; }
    public string ip { get; set; }
    public string port { get; set; }
    public string queryPort { get; set; }
    public string pid { get; set; }
    public string map { get; set; }
    public string maxPlayers { get; set; }
    public string players { get; set; }
    /// <summary>
    /// Unlike the string counts around it, this is an int, so it is 0 when unset.
    /// </summary>
    public int currentPlayers { get; set; }
    public string icon { get; set; }
    public string appId { get; set; }
    public double memoryMB { get; set; }
    /// <summary>
    /// Starts as "0", so an unset mod count is sent as that text rather than null.
    /// </summary>
    public string modCount { get; set; } = "0";
}

/// <summary>
/// One row of the game catalog handed to the cloud.
/// </summary>
public class GameCatalogDto
{
    public string name { get; set; }
    public string icon { get; set; }
    public string defaultPort { get; set; }
    public string defaultQueryPort { get; set; }
    public bool requiresSteamAuth { get; set; }
    public string source { get; set; }
}
