// Stand-in for the product's setup, its registry part only: writes each NAME=VALUE argument as a
// string value under HKLM\SOFTWARE\ObvelorSSO (INsdir, the install folder, and khash, the SHA-256
// of parameter/key.txt). The start command (stubs/start.sh) lays out the install folder itself.
using Microsoft.Win32;

static class Setup
{
    static int Main(string[] args)
    {
        using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var key = baseKey.CreateSubKey(@"SOFTWARE\ObvelorSSO"))
            foreach (string arg in args)
            {
                int eq = arg.IndexOf('=');
                if (eq <= 0) { System.Console.Error.WriteLine("usage: setup.exe NAME=VALUE..."); return 1; }
                key.SetValue(arg.Substring(0, eq), arg.Substring(eq + 1));
            }
        return 0;
    }
}
