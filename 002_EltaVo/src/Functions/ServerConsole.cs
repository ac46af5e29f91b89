using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace EltaVo.Functions
{
    /// <summary>
    /// The console of one server: the last <see cref="MAX_LINES"/> output lines, and input sent to the process.
    /// </summary>
    public class ServerConsole
    {
        public const int MAX_LINES = 1000;

        private readonly string _serverId;
        private readonly List<string> _lines = new List<string>();

        /// <summary>Raised for each new line (on the thread that added it).</summary>
        public event Action<string>? OutputAdded;

        public ServerConsole(string serverId)
        {
            _serverId = serverId;
        }

        /// <summary>Collects process output; usable as a DataReceivedEventHandler.</summary>
        public void AddOutput(object sender, DataReceivedEventArgs e)
        {
            // Null marks the end of the stream.
            if (e.Data != null) Add(e.Data);
        }

        public void Add(string text)
        {
            lock (_lines)
            {
                _lines.Add(text);
                if (_lines.Count > MAX_LINES) _lines.RemoveRange(0, _lines.Count - MAX_LINES);
            }
            OutputAdded?.Invoke(text);
        }

        public string Get()
        {
            lock (_lines) return string.Join(Environment.NewLine, _lines);
        }

        public void Clear()
        {
            lock (_lines) _lines.Clear();
        }

        /// <summary>
        /// Writes the line to the process's stdin when it is redirected; otherwise types it into the server's
        /// window (mainWindow, else the process's main window).
        /// </summary>
        public void Input(Process p, string text, IntPtr mainWindow)
        {
            try
            {
                bool redirected;
                // StartInfo throws for a process this program did not start (one taken over after a restart).
                try { redirected = p.StartInfo.RedirectStandardInput; }
                catch (InvalidOperationException) { redirected = false; }

                if (redirected)
                {
                    p.StandardInput.WriteLine(text);
                    p.StandardInput.Flush();
                }
                else
                {
                    TypeIntoWindow(mainWindow != IntPtr.Zero ? mainWindow : p.MainWindowHandle, text);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not send console input", ex, _serverId);
            }
        }

        private const uint WM_CHAR = 0x0102;

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        private void TypeIntoWindow(IntPtr window, string text)
        {
            if (window == IntPtr.Zero)
            {
                Logger.Log(_serverId, "[CONSOLE] The server has no input stream or window to send the command to.");
                return;
            }
            foreach (char c in text + "\r")
                PostMessage(window, WM_CHAR, (IntPtr)c, IntPtr.Zero);
        }
    }
}
