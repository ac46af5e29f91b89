using System.Windows.Controls;
using EltaVo.Functions;

namespace EltaVo
{
    /// <summary>Short help: what each screen does, where the data is kept and the local API address.</summary>
    public partial class HelpPage : Page
    {
        public HelpPage()
        {
            InitializeComponent();
            TextBlock_Folders.Text =
                $"Program folder: {ServerPath.BRAVANIA_PATH}\n" +
                $"Servers: {ServerPath.GetServersRoot()}\n" +
                $"Backups: {ServerPath.Get(ServerPath.FolderName.Backups)}\n" +
                $"Settings: {ServerPath.GetConfigs()}\n" +
                $"Logs: {ServerPath.GetLogs()}";
        }
    }
}
