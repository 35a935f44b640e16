// Stand-in for the PrileBex remote-support client, a host program that is not rebuilt here. It shows a
// window titled PrileBex until closed, consumes the one-start minimize flag named by PRILEBEX_MINIMIZE_ONCE,
// and prints one line with its process id, its arguments and whether it started minimized.
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
public static class PrileBex {
    [STAThread]
    public static void Main(string[] args) {
        string flag=Environment.GetEnvironmentVariable("PRILEBEX_MINIMIZE_ONCE");
        bool minimized=!string.IsNullOrEmpty(flag) && File.Exists(flag);
        if(minimized) File.Delete(flag);
        Console.WriteLine("PrileBex pid="+Process.GetCurrentProcess().Id+" args="+string.Join(" ",args)+" minimized="+minimized);
        Application.Run(new Form(){Text="PrileBex",WindowState=minimized?FormWindowState.Minimized:FormWindowState.Normal});
    }
}
