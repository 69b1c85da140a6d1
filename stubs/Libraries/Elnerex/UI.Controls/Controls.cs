// Stand-in for the maker's Windows Forms control library Elnerex.UI.Controls (not published):
// the "please wait" form and the owner window wrapper.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Elnerex.UI.Controls
{
    /// <summary>
    /// Wraps a native window handle so that forms can be shown modal to it.
    /// </summary>
    public class Win32Window : IWin32Window
    {
        public Win32Window(IntPtr hwnd)
        {
            Handle = hwnd;
        }

        public IntPtr Handle { get; }
    }

    /// <summary>
    /// A modal form with a message that pumps messages while work runs elsewhere; the work closes it with a
    /// posted Close(). With a visibility delay it stays transparent until the delay has passed, so short
    /// waits show nothing.
    /// </summary>
    public class ProgressForm : Form
    {
        private readonly Timer m_visibilityTimer;

        public ProgressForm(string text)
            : this(text, 0)
        {
        }

        public ProgressForm(string text, int visibilityDelay)
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(320, 80);
            Controls.Add(new ProgressBar { Style = ProgressBarStyle.Marquee, Dock = DockStyle.Bottom, Height = 20 });
            Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });

            if (visibilityDelay > 0)
            {
                Opacity = 0;
                m_visibilityTimer = new Timer { Interval = visibilityDelay };
                m_visibilityTimer.Tick += (s, e) =>
                {
                    m_visibilityTimer.Stop();
                    Opacity = 1;
                };
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            m_visibilityTimer?.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_visibilityTimer?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
