/*
 * Shows one server's console output and sends typed commands to that server. InitializeWith binds
 * the page to a server id. It detaches from the previous console's OutputAdded event, loads the
 * text the new console already holds, and subscribes so UpdateServerLog appends later lines with a
 * timestamp on the UI dispatcher. The Send button and the Enter key both go through SendCommand,
 * which looks up the server metadata again by the stored id and forwards the command only while
 * the process is running.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EltaVo.Functions;

namespace EltaVo
{
    public partial class ConsolePage : Page
    {
        /// <summary>
        /// Kept as a string, and each lookup parses it to int, so an id that isn't numeric leaves
        /// no console attached and makes Send and Clear do nothing beyond clearing the text box.
        /// </summary>
        public string? CurrentServerId { get; private set; }
        private ServerConsole? _console;

        public ConsolePage()
        {
            InitializeComponent();
        }

        public void InitializeWith(string serverId)
        {
            CurrentServerId = serverId;
            LogTextBox.Clear();
            // New lines of the shown server's console stream in through UpdateServerLog.
            if (_console != null) _console.OutputAdded -= UpdateServerLog;
            // Reset before the lookup, so a failed lookup leaves no console attached and the next
            // call has nothing to unsubscribe.
            _console = null;

            if (int.TryParse(serverId, out int id))
            {
                var meta = GameManager.GetServerMetadata(id);
                if (meta != null && meta.ServerConsole != null)
                {
                    _console = meta.ServerConsole;
                    _console.OutputAdded += UpdateServerLog;
                    // Get supplies the history up to now, and later lines come through the
                    // subscription made just above.
                    LogTextBox.Text = meta.ServerConsole.Get();
                    LogTextBox.CaretIndex = LogTextBox.Text.Length;
                    LogScroller.ScrollToEnd();
                }
            }
        }

        public void UpdateServerLog(string text)
        {
            if (string.IsNullOrEmpty(text))
                return;

            // InvokeAsync at Background priority queues the append on the UI dispatcher without
            // making the raising thread wait.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                LogTextBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {text}{Environment.NewLine}");

                // Auto-scroll if already anchored at the bottom (grace threshold of 120px)
                if (LogScroller.ScrollableHeight - LogScroller.VerticalOffset < 120)
                {
                    // For example, with ScrollableHeight 2000 and VerticalOffset 1900 the gap is
                    // 100, under 120, so the view follows new output; at offset 1800 the gap is
                    // 200 and the user's position is kept.
                    LogTextBox.CaretIndex = LogTextBox.Text.Length;
                    LogScroller.ScrollToEnd();
                }
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Each notch moves LogScroller one line, up for any positive Delta and down otherwise,
        /// whatever the delta's size; Handled stops the TextBox from scrolling itself.
        /// </summary>
        private void LogTextBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (LogScroller == null) return;

            // Pass wheel directly to parent ScrollViewer
            if (e.Delta > 0)
                LogScroller.LineUp();
            else
                LogScroller.LineDown();

            e.Handled = true;
        }

        private void OnSendClicked(object sender, RoutedEventArgs e)
        {
            SendCommand();
        }

        private void CommandTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                SendCommand();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Whitespace-only input is ignored, and the text stays in the box when the process is
        /// missing or has exited.
        /// </summary>
        private void SendCommand()
        {
            string command = CommandTextBox.Text;
            if (string.IsNullOrWhiteSpace(command) || string.IsNullOrEmpty(CurrentServerId))
                return;

            if (int.TryParse(CurrentServerId, out int id))
            {
                var meta = GameManager.GetServerMetadata(id);
                if (meta != null && meta.Process != null && !meta.Process.HasExited)
                {
                    meta.ServerConsole.Input(meta.Process, command, meta.MainWindow);
                    CommandTextBox.Clear();
                }
            }
        }

        private void OnClearClicked(object sender, RoutedEventArgs e)
        {
            // The display is emptied even when the id doesn't resolve; the server's console is
            // cleared only when its metadata and ServerConsole exist.
            LogTextBox.Clear();
            if (int.TryParse(CurrentServerId, out int id))
            {
                var meta = GameManager.GetServerMetadata(id);
                if (meta != null && meta.ServerConsole != null)
                {
                    meta.ServerConsole.Clear();
                }
            }
        }
    }
}
