/*
 * Registers the Windows service to run under LocalSystem with automatic start, and starts it as
 * soon as installation finishes. On uninstall, an in-process PowerShell pipeline first removes a
 * working folder under the machine-wide Temp directory. After the service is removed, a second
 * pipeline deletes a registry key under HKLM\SOFTWARE and a firewall rule.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.Management.Automation;
using System.ServiceProcess;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Security.Permissions;
using Microsoft.Win32;
using System.DirectoryServices;
using System.Security.Principal;
using System.Security.AccessControl;
using System.ComponentModel;

namespace BribeDor.Service
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        protected override void OnAfterInstall(System.Collections.IDictionary savedState)
    {
        base.OnAfterInstall(savedState);

        // The controller is looked up by the ServiceName the service installer registered, so the
        // two names must stay equal.
        using (var sc = new ServiceController(this.serviceInstaller1.ServiceName))
        {
            sc.Start();
        }
    }

    private void serviceProcessInstaller1_BeforeUninstall(object sender, InstallEventArgs e)
    {
        // Any failure here is swallowed, so a missing or locked folder cannot abort the uninstall.
        try {
            using (PowerShell powerShellInstance = PowerShell.Create())
            {
                powerShellInstance.AddScript("$dir_http = [Environment]::GetEnvironmentVariable('Temp', 'Machine')");
                powerShellInstance.AddScript("if ((Test-Path -LiteralPath $dir_http\\ObvelorSSO)) { Remove-Item $dir_http\\ObvelorSSO -Recurse }");
                powerShellInstance.Invoke();
            }
        } catch {}
    }

    private void serviceProcessInstaller1_AfterUninstall(object sender, InstallEventArgs e)
    {
        using (PowerShell powerShellInstance = PowerShell.Create())
        {
            // Both scripts run in one pipeline with a single Invoke, and each removal is guarded
            // by an existence check.
            powerShellInstance.AddScript("if(Get-Item HKLM:\\SOFTWARE\\ObvelorSSO) { Remove-Item -Path 'HKLM:\\SOFTWARE\\ObvelorSSO' -Force }");
            powerShellInstance.AddScript("if(Get-NetFirewallRule -DisplayName 'ObvelorSSO') { Remove-NetFirewallRule -DisplayName 'ObvelorSSO' }");
            powerShellInstance.Invoke();
        }
    }
}
}
