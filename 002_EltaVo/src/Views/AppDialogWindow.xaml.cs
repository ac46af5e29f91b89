using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Wpf.Ui.Controls;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace EltaVo.Views
{
    /// <summary>
    /// Themed in-house replacement for MessageBox / InputBox. Retains full native dialog UX
    /// with high-fidelity Fluent interactions, symbol icons, and Enter / Esc hotkeys.
    /// </summary>
    public partial class AppDialogWindow : FluentWindow
    {
        /// <summary>
        /// YesNoCancel is treated like YesNo, so with only two buttons its outcome is Yes or No,
        /// never Cancel.
        /// </summary>
        private readonly bool _isYesNo;
        /// <summary>
        /// For labels, the prompt flag wins over the button kind, but _isYesNo still drives the
        /// result. A prompt opened with YesNo shows Confirm and Cancel, yet Confirm yields Yes.
        /// </summary>
        private readonly bool _isPrompt;

        /// <summary>
        /// The resolved dialog result, mirroring native MessageBox outcomes.
        /// </summary>
        public MessageBoxResult Result { get; private set; } = MessageBoxResult.Cancel;

        /// <summary>
        /// The text entered by the user when configured as an input prompt.
        /// </summary>
        public string InputText => PromptTextBox.Text;

        public AppDialogWindow(string message, string title = "56K-GSM", MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.Information, bool isPrompt = false, string defaultInput = "")
        {
            InitializeComponent();
            _isPrompt = isPrompt;
            _isYesNo = button == MessageBoxButton.YesNo || button == MessageBoxButton.YesNoCancel;

            // The window title and the visible heading fall back to different texts when no title
            // is given.
            Title = string.IsNullOrWhiteSpace(title) ? "56K-GSM" : title;
            TitleText.Text = string.IsNullOrWhiteSpace(title) ? "System Notification" : title;
            MessageText.Text = message ?? string.Empty;

            // Receives the raw title rather than the fallback, and reads _isPrompt, so it must run
            // after that field is set.
            ConfigureAppearance(icon, title);

            if (_isPrompt)
            {
                InputContainer.Visibility = Visibility.Visible;
                PromptTextBox.Text = defaultInput ?? string.Empty;
                PrimaryButton.Content = "Confirm";
                SecondaryButton.Content = "Cancel";
                SecondaryButton.Visibility = Visibility.Visible;
                Result = MessageBoxResult.Cancel;

                // Focus waits for Loaded because the text box cannot take keyboard focus before
                // the window is shown. Selecting the default text lets typing replace it.
                Loaded += (_, _) =>
                {
                    PromptTextBox.Focus();
                    PromptTextBox.SelectAll();
                };
            }
            else if (_isYesNo)
            {
                PrimaryButton.Content = "Yes";
                SecondaryButton.Content = "No";
                SecondaryButton.Visibility = Visibility.Visible;
                // A yes/no dialog closed without an answer reads as No.
                Result = MessageBoxResult.No;
            }
            else if (button == MessageBoxButton.OKCancel)
            {
                PrimaryButton.Content = "OK";
                SecondaryButton.Content = "Cancel";
                SecondaryButton.Visibility = Visibility.Visible;
                Result = MessageBoxResult.Cancel;
            }
            else
            {
                PrimaryButton.Content = "OK";
                SecondaryButton.Visibility = Visibility.Collapsed;
                // A single-button dialog reports OK however it is closed.
                Result = MessageBoxResult.OK;
            }
        }

        /// <summary>
        /// The first matching branch wins, checked in order: error, warning, question or prompt,
        /// success keywords, then info. Titles are lowercased, so keywords match in any case. For
        /// example, "Delete Failed" with a Warning icon gets the error style because "fail" is
        /// tested first. "Confirm" with a Question icon gets the warning style. A prompt titled
        /// "Delete item" gets the warning style rather than the edit icon. Badge fills use alpha 32
        /// and borders use alpha 80 of the icon colour.
        /// </summary>
        private void ConfigureAppearance(MessageBoxImage icon, string title)
        {
            string safeTitle = (title ?? string.Empty).ToLowerInvariant();

            if (icon == MessageBoxImage.Error || icon == MessageBoxImage.Hand || icon == MessageBoxImage.Stop || safeTitle.Contains("error") || safeTitle.Contains("fail") || safeTitle.Contains("crash"))
            {
                DialogIcon.Symbol = SymbolRegular.ErrorCircle24;
                DialogIcon.Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113));
                IconBadge.Background = new SolidColorBrush(Color.FromArgb(32, 248, 113, 113));
                IconBadge.BorderBrush = new SolidColorBrush(Color.FromArgb(80, 248, 113, 113));
                SubtitleText.Text = "56K-GSM Alert";
            }
            else if (icon == MessageBoxImage.Warning || safeTitle.Contains("warn") || safeTitle.Contains("confirm") || safeTitle.Contains("delete"))
            {
                DialogIcon.Symbol = SymbolRegular.Warning24;
                DialogIcon.Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11));
                IconBadge.Background = new SolidColorBrush(Color.FromArgb(32, 245, 158, 11));
                IconBadge.BorderBrush = new SolidColorBrush(Color.FromArgb(80, 245, 158, 11));
                SubtitleText.Text = "56K-GSM Confirmation";
            }
            else if (icon == MessageBoxImage.Question || _isPrompt)
            {
                DialogIcon.Symbol = _isPrompt ? SymbolRegular.Edit24 : SymbolRegular.QuestionCircle24;
                DialogIcon.Foreground = new SolidColorBrush(Color.FromRgb(232, 160, 32));
                IconBadge.Background = new SolidColorBrush(Color.FromArgb(32, 232, 160, 32));
                IconBadge.BorderBrush = new SolidColorBrush(Color.FromArgb(80, 232, 160, 32));
                SubtitleText.Text = _isPrompt ? "56K-GSM Input Required" : "56K-GSM Confirmation";
            }
            else if (safeTitle.Contains("success") || safeTitle.Contains("complete") || safeTitle.Contains("copied") || safeTitle.Contains("saved") || safeTitle.Contains("updated"))
            {
                DialogIcon.Symbol = SymbolRegular.CheckmarkCircle24;
                DialogIcon.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                IconBadge.Background = new SolidColorBrush(Color.FromArgb(32, 16, 185, 129));
                IconBadge.BorderBrush = new SolidColorBrush(Color.FromArgb(80, 16, 185, 129));
                SubtitleText.Text = "56K-GSM Operation Complete";
            }
            else
            {
                DialogIcon.Symbol = SymbolRegular.Info24;
                DialogIcon.Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248));
                IconBadge.Background = new SolidColorBrush(Color.FromArgb(32, 56, 189, 248));
                IconBadge.BorderBrush = new SolidColorBrush(Color.FromArgb(80, 56, 189, 248));
                SubtitleText.Text = "56K-GSM Command Center";
            }
        }

        private void PrimaryButton_Click(object sender, RoutedEventArgs e)
        {
            // A prompt's Confirm gives OK unless it was opened with a yes/no button.
            Result = _isYesNo ? MessageBoxResult.Yes : MessageBoxResult.OK;
            DialogResult = true;
            Close();
        }

        private void SecondaryButton_Click(object sender, RoutedEventArgs e)
        {
            Result = _isYesNo ? MessageBoxResult.No : MessageBoxResult.Cancel;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Enter always acts as the primary button, even while typing in the prompt box, so it
        /// submits the text. Esc presses the secondary button when one is shown and otherwise the
        /// primary one, so Esc on an OK-only dialog returns OK. Marking the key handled stops it
        /// from reaching other handlers.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                PrimaryButton_Click(this, new RoutedEventArgs());
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                if (SecondaryButton.Visibility == Visibility.Visible)
                {
                    SecondaryButton_Click(this, new RoutedEventArgs());
                }
                else
                {
                    PrimaryButton_Click(this, new RoutedEventArgs());
                }
            }
        }
    }
}
