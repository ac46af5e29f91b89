using System.Windows.Media;

namespace EltaVo.Images
{
    /// <summary>
    /// One entry of the install list: a game's full name and its picture.
    /// </summary>
    public class Row
    {
        public string Name { get; set; } = string.Empty;
        public ImageSource? Image { get; set; }
    }
}
