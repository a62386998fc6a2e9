using System;
using System.Drawing;
using System.Windows.Forms;

namespace NordeTo
{
    /// <summary>The main window: the log lines, and a tray icon in tray mode.</summary>
    public class MainForm : Form
    {
        private ListBox lines = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true };
        private NotifyIcon trayIcon = new NotifyIcon { Icon = SystemIcons.Application, Text = "NordeTo" };

        public MainForm()
        {
            Text = "NordeTo";
            Size = new Size(640, 400);
            StartPosition = FormStartPosition.Manual;
            Controls.Add(lines);
            trayIcon.DoubleClick += (s, e) => { Show(); WindowState = FormWindowState.Normal; };
            FormClosed += (s, e) => trayIcon.Visible = false;
        }

        public void TrayVisible(bool visible)
        {
            trayIcon.Visible = visible;
        }

        public void AddLine(string text)
        {
            if (IsHandleCreated && InvokeRequired)
                BeginInvoke(new Action<string>(AddLine), text);
            else
                lines.Items.Add(text);
        }
    }
}
