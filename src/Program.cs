/*
 * Chooses how the process runs (windowed app, tray app or Windows service) and starts it. Main
 * lets WorkAsAdmin end the process first, then creates the unit manager and loads settings.
 * ApplyCommandLineArgs then lets arguments override the run mode and port before any branch reads
 * Settings.TypeRun. App and tray modes start the server before the WinForms message loop and stop
 * it after the loop returns, while service mode hands control to the service host.
 */
using System;
using System.Security.Cryptography;

public sealed class Program
{
    [STAThread]
    static public void Main(string[] args)
    {
        // When WorkAsAdmin returns true, Main returns before settings are loaded or any form is
        // created.
        if (NordeTo.Global.WorkAsAdmin(args)) return;

        NordeTo.Global.UnitManager = new NordeTo.UnitManager();

        NordeTo.Global.LoadSettings(true);

        // Must follow LoadSettings so that arguments override the loaded values rather than being
        // overwritten by them.
        Program.ApplyCommandLineArgs(args);


        NordeTo.Global.DateStart = DateTime.Now;
        // Tray mode turns WriteLinesVisble off here and back on just before its message loop
        // starts.
        if (NordeTo.Global.Settings.TypeRun == NordeTo.clsSettings.typeRunAsTrayApp) NordeTo.Global.WriteLinesVisble = false;

        bool isServiceRestartOk = false;
        // The nested check keeps an empty args array from being indexed, and "-5" only counts as
        // the first argument.
        if (args.Length > 0) if (args[0] == "-5") isServiceRestartOk = true;

        string stateService = NordeTo.Global.StatusService();
        // In service mode, a non-empty StatusService result shows the form with the tray icon
        // hidden instead of running the service host, unless "-5" was passed; this path returns
        // before StopServer.
        if ( NordeTo.Global.Settings.TypeRun == NordeTo.clsSettings.typeRunAsService && !isServiceRestartOk && stateService != "")
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

            NordeTo.Global.MainForm = new NordeTo.MainForm();
            NordeTo.Global.RunAbout();
            NordeTo.Global.MainForm.TrayVisible(false);
            System.Windows.Forms.Application.Run(NordeTo.Global.MainForm);
            return;
        }


        // Form creation is shared by both interactive modes, so service mode creates no form on
        // its normal path.
        if (NordeTo.Global.Settings.TypeRun == NordeTo.clsSettings.typeRunAsApp || NordeTo.Global.Settings.TypeRun == NordeTo.clsSettings.typeRunAsTrayApp)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            NordeTo.Global.MainForm = new NordeTo.MainForm();
            NordeTo.Global.RunAbout();
        }

        if (NordeTo.Global.Settings.TypeRun == NordeTo.clsSettings.typeRunAsApp)
        {
            NordeTo.Global.StartServer(true);
            NordeTo.Global.MainForm.TrayVisible(false);
            System.Windows.Forms.Application.Run(NordeTo.Global.MainForm);
        }
        else if (NordeTo.Global.Settings.TypeRun == NordeTo.clsSettings.typeRunAsTrayApp)
        {
            NordeTo.Global.StartServer(true);
            var sw = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;
            var sh = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height;
            // With a 1920x1080 screen and a 400x300 form, the location is (1520, 730), placing the
            // form at the right edge and 50 pixels above the bottom.
            NordeTo.Global.MainForm.Location = new System.Drawing.Point(sw - NordeTo.Global.MainForm.Size.Width, sh - NordeTo.Global.MainForm.Size.Height-50);
            NordeTo.Global.MainForm.TrayVisible(true);
            NordeTo.Global.MainForm.ShowInTaskbar = false;
            NordeTo.Global.MainForm.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            NordeTo.Global.WriteLinesVisble = true;
            System.Windows.Forms.Application.Run(NordeTo.Global.MainForm);
        }
        else if (NordeTo.Global.Settings.TypeRun == NordeTo.clsSettings.typeRunAsService)
        {
            // ServiceBase.Run blocks until the service host stops the service.
            System.ServiceProcess.ServiceBase.Run(new System.ServiceProcess.ServiceBase[] { new CashRegisterService() });
        }


        // StopServer runs only for the two modes that called StartServer, after their message loop
        // ends.
        if (NordeTo.Global.Settings.TypeRun == NordeTo.clsSettings.typeRunAsApp || NordeTo.Global.Settings.TypeRun == NordeTo.clsSettings.typeRunAsTrayApp)
            NordeTo.Global.StopServer(true);
    }

    static public void ApplyCommandLineArgs(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            // Each argument is checked against every run-mode name, so when several match, the
            // last one passed to SetTypeRun wins.
            arg = arg.ToUpper();
            if (arg.ToUpper() == NordeTo.clsSettings.typeRunAsService.ToUpper())
                NordeTo.Global.SetTypeRun(NordeTo.clsSettings.typeRunAsService);
            if (arg.ToUpper() == NordeTo.clsSettings.typeRunAsApp.ToUpper())
                NordeTo.Global.SetTypeRun(NordeTo.clsSettings.typeRunAsApp);
            if (arg.ToUpper() == NordeTo.clsSettings.typeRunAsTrayApp.ToUpper())
                NordeTo.Global.SetTypeRun(NordeTo.clsSettings.typeRunAsTrayApp);
            // Only the first character of the uppercased argument is compared with ipPortArg, so
            // any argument starting with that letter is read as a port; an empty argument is not.
            if (arg.ToUpper().StartsWith(NordeTo.clsSettings.ipPortArg.ToUpper()))
            {
                // UInt16.Parse takes the TCP ports 0 to 65535 and throws on anything else. The new
                // port is written to both fields and saved before the server starts.
                var newPort = System.UInt16.Parse(arg.Substring(1));
                NordeTo.Global.Settings.ipPort = newPort;
                NordeTo.Global.Settings.ipPortOld = newPort;
                NordeTo.Global.SaveSettings();
            }
        }
    }
}
