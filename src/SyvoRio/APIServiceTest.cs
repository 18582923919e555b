/*
 * Runs the HTTPS API as a Windows service. On start it resolves the install directory and reads
 * the listen address from parameter files. It then launches the refresh executables and a
 * firewall-rule executable, starts a one-minute timer that relaunches the refresh set, and binds
 * the API server. Launched processes are tracked in one dictionary, and every access to it happens
 * under a lock on that dictionary, which serializes the startup run with overlapping timer ticks.
 */
using System;
using System.IO;
using System.ServiceProcess;

using System.Net.Sockets;

using System.Timers;
using System.Diagnostics;
using Microsoft.Win32;

using System.DirectoryServices;
using System.Security.Principal;
using System.IO.Compression;
using System.Management.Automation;


using System.Collections.Generic;
using System.Configuration.Install;
using System.Text.RegularExpressions;
using System.Security.Permissions;
using System.Security.AccessControl;

namespace SyvoRio
{
    public partial class APIServiceTest : ServiceBase
    {
        public string baseAddress = "https://localhost:9000/";
        private int _port = 9000;
        private System.Timers.Timer Timer1;
        public static string installDir;
        public static string port;
        public static string ip;
        private IDisposable _server;
        private readonly Dictionary<string, Process> _running = new Dictionary<string, Process>();


        public APIServiceTest()
        {
            InitializeComponent();
        }
    public void ReadInstallDir()
    {
            installDir = Common.InstallDir();
        }

        private static string ReadParam(string name)
        {
            // The path is built by plain concatenation, so installDir must end with a separator
            // and ReadInstallDir must have run first.
            return Common.ReadText(installDir + "parameter/" + name).Trim();
        }

        public void ReadAddress()
        {
            try {
                ip = ReadParam("ip.txt");
                if (ip != "") baseAddress = "https://" + ip + ":9000/";
            }
            catch (Exception ex) { Common.Log("Error IP Address =" + ex); }

            try {
                port = ReadParam("port.txt");
                if (port != "")
                {
                    _port = int.Parse(port);
                    baseAddress = "https://" + (string.IsNullOrEmpty(ip) ? "localhost" : ip) + ":" + port + "/";
                }
            }
            catch (Exception ex) { Common.Log("Error Port =" + ex); }
        }

        // One refresh script at a time: runs whose previous version is still alive
        // (slow or stuck cmdlet) are skipped so they cannot pile up, and a single
        // run gets at most ten minutes.
        private void RunScript(string exe, string errorLabel)
        {
            try
            {
                Process previous;
                // Entries are keyed by executable name, and a null entry from a start that
                // returned no process counts as nothing running. Callers must hold the lock on
                // _running.
                if (_running.TryGetValue(exe, out previous) && previous != null)
                {
                    if (!previous.HasExited)
                    {
                        // Example: a run started 4 minutes ago is left alone and this round is
                        // skipped for it, while one started 12 minutes ago is killed and replaced.
                        if (DateTime.Now - previous.StartTime < TimeSpan.FromMinutes(10)) return;
                        Common.Log(exe + " still running after 10 minutes; killing it");
                        previous.Kill();
                    }
                    previous.Dispose();
                }
                _running[exe] = Process.Start(new ProcessStartInfo(installDir + "scripts/" + exe));
            }
            catch (Exception e) { Common.Log(errorLabel + e); }
        }

        public void ScriptAllRun()
        {
            lock (_running)
            {
                RunScript("all_users.exe", "Error Get All Users =");
                RunScript("all_groups.exe", "Error Get All Groups =");
                RunScript("group_members.exe", "Error Get Group Members =");
                RunScript("active_users.exe", "Error Active Users =");
                RunScript("logs_groups.exe", "Error Group Logs=");
            }
        }

        protected override void OnStart(string[] args)
        {
            ReadInstallDir();
            ReadAddress();
            ScriptAllRun();

            // The TempDir directory is created before the API server starts, and CreateDirectory
            // leaves an existing one untouched.
            Directory.CreateDirectory(SyvoRio.API.ADUsersController.TempDir());

            lock (_running) { RunScript("server_rule.exe", "Error Failed to add Firewall Rule ="); }

            Timer1 = new System.Timers.Timer();
            Timer1.Interval = 60000; // 60 seconds
            Timer1.Elapsed += new System.Timers.ElapsedEventHandler(this.Timer1_Tick);
            Timer1.Enabled = true;

            // Certificate setup for the port runs before binding. A failure of either is only
            // logged, so the service still reports a successful start without the API.
            try { string pin = HttpsSetup.Ensure(_port); _server = ApiServer.Start(baseAddress); Common.Log("Listening on " + baseAddress + " (pin " + pin + ")"); }
            catch (Exception e) { Common.Log("Error: API not started on " + baseAddress + ": " + e); }
            Common.Log("Service Started successfully");
        }

        protected override void OnStop()
        {
            if (_server != null) _server.Dispose();
            base.OnStop();

            if (Timer1 != null)
                Timer1.Enabled = false;
            Common.Log("Service Stopped successfully");
        }

        private void Timer1_Tick(object sender, ElapsedEventArgs e)
        {
            Common.CleanupLogsIfDue();
            // Timer ticks run on pool threads and may overlap. The lock inside ScriptAllRun
            // serializes them, and the catch keeps a tick's exception from escaping the timer
            // callback.
            try { ScriptAllRun(); } catch (Exception ex) { Common.Log("Error =" + ex); }
        }
    }
}
