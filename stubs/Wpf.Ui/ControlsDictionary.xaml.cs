// Stand-in for WPF-UI 3.x: the control styles, defined in ControlsDictionary.xaml.
using System.Windows;

namespace Wpf.Ui.Markup
{
    public partial class ControlsDictionary : ResourceDictionary
    {
        public ControlsDictionary()
        {
            InitializeComponent();
        }
    }
}
