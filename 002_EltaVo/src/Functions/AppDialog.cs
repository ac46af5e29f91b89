using System.Linq;
using System.Windows;
using EltaVo.Views;

namespace EltaVo.Functions
{
    /// <summary>
    /// The program's message and input boxes: each shows an <see cref="AppDialogWindow"/> modally over the
    /// active window. Call on the UI thread.
    /// </summary>
    public static class AppDialog
    {
        public static MessageBoxResult Show(string message, string title, MessageBoxButton button, MessageBoxImage icon)
        {
            var dialog = new AppDialogWindow(message, title, button, icon);
            ShowModal(dialog);
            return dialog.Result;
        }

        /// <summary>
        /// Asks for one line of text, starting from <paramref name="defaultInput"/>. Returns the text entered,
        /// or null when the prompt is cancelled.
        /// </summary>
        public static string? Prompt(string message, string title, string defaultInput)
        {
            var dialog = new AppDialogWindow(message, title, MessageBoxButton.OKCancel, MessageBoxImage.Question, isPrompt: true, defaultInput: defaultInput);
            ShowModal(dialog);
            return dialog.Result == MessageBoxResult.OK ? dialog.InputText : null;
        }

        private static void ShowModal(Window dialog)
        {
            // The active window owns the dialog, so it opens centred over it; failing that, the main window
            // does while it is on screen (hidden in the tray it cannot own a dialog anyone would see).
            var windows = Application.Current.Windows.OfType<Window>();
            var owner = windows.FirstOrDefault(w => w.IsActive && w != dialog) ?? Application.Current.MainWindow;
            if (owner != null && owner != dialog && owner.IsVisible)
            {
                dialog.Owner = owner;
            }
            else
            {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            dialog.ShowDialog();
        }
    }
}
