namespace EltaVo.Plugins;

/// <summary>
/// What a plugin module tells the manager about itself: the game's full name (the name servers are saved
/// under) and the images shown in the install list.
/// </summary>
public class Plugin
{
    public string FullName { get; set; } = string.Empty;
    public string GameImage { get; set; } = string.Empty;
    public string AuthorImage { get; set; } = string.Empty;
}
