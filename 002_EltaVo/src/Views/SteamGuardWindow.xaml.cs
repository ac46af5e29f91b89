using System.Windows;

namespace EltaVo.Views
{
    /// <summary>
    /// Modal prompt for the Steam Guard code SteamCMD waits for. Cancel (or Esc) closes it with
    /// DialogResult false.
    /// </summary>
    public partial class SteamGuardWindow : Wpf.Ui.Controls.FluentWindow
    {
        public string SteamGuardCode { get; private set; } = string.Empty;

        public SteamGuardWindow()
        {
            InitializeComponent();
        }

        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            SteamGuardCode = TextBox_Code.Text.Trim();
            DialogResult = true;
        }
    }
}
