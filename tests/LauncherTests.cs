using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;
// Each test gets its own folder as local application data (XDG_DATA_HOME) and working directory.
public class LauncherTests : IDisposable {
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets a fresh, unique folder.
    /// </summary>
    readonly string home=Path.Combine(Path.GetTempPath(),"launcher-"+Guid.NewGuid().ToString("N"));
    readonly List<int> started=new List<int>();
    string Data => Path.Combine(home,"IxraNor","PrileBexQuickSuporte");
    string Installed => Path.Combine(home,"PrileBexQuickSuporte");
    public LauncherTests() { Directory.CreateDirectory(home); }
    public void Dispose() {
        // GetProcessById throws once a process has exited, so each kill is wrapped and errors are
        // ignored.
        foreach(var id in started) try{ Process.GetProcessById(id).Kill(); }catch{}
        Directory.Delete(home,true);
    }

    Process Launch(params string[] args) {
        // The assembly path is quoted so a space in it is not split into separate arguments.
        var info=new ProcessStartInfo("mono","\""+typeof(PilotLauncher).Assembly.Location+"\" "+string.Join(" ",args)){UseShellExecute=false,RedirectStandardOutput=true,WorkingDirectory=home};
        info.EnvironmentVariables["XDG_DATA_HOME"]=home;
        // The id is recorded at once so Dispose can kill the launcher even if an assertion fails
        // later.
        var launcher=Process.Start(info); started.Add(launcher.Id); return launcher;
    }
    // The client stand-in's line on the launcher's standard output; its process is ended with the test.
    (int pid,string line) Client(Process launcher) {
        // Using ReadLineAsync with Wait gives a 60 s limit; a plain ReadLine could block forever.
        var read=launcher.StandardOutput.ReadLineAsync();
        Assert.True(read.Wait(60000),"the client did not start");
        // From a line like "PrileBex pid=4321 args= minimized=True" this takes 4321 and records it
        // for Dispose.
        int pid=int.Parse(Regex.Match(read.Result,@"pid=(\d+)").Groups[1].Value); started.Add(pid);
        return (pid,read.Result);
    }
    // Ends the client and expects the launcher to note it and exit.
    void EndClient(Process launcher,int pid) {
        Process.GetProcessById(pid).Kill();
        Assert.True(launcher.WaitForExit(30000),"the launcher did not exit");
        Assert.True(File.Exists(Path.Combine(Data,"diagnostico-ultima-saida.txt")));
    }
    // One thread runs every window that a test opens in this process: under Mono, awaits in a window resume on the
    // first thread that made one.
    static readonly Control ui=UiThread();
    static Control UiThread() {
        Control control=null; var ready=new ManualResetEventSlim();
        // The control is created before Application.Run, so it has a handle that Invoke can
        // marshal to; ready is set only after that.
        var thread=new Thread(()=>{ control=new Control(); control.CreateControl(); ready.Set(); Application.Run(); }){IsBackground=true};
        thread.SetApartmentState(ApartmentState.STA); thread.Start(); ready.Wait();
        return control;
    }
    // Opens the launcher's window in this process and returns its status once it turns to an error, and whether
    // the window is still shown; then closes it.
    (string text,bool shown) Refusal() {
        // The window runs in this process, so the environment and working directory are set here
        // to match what a child launcher gets.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME",home); Directory.SetCurrentDirectory(home);
        PilotLauncher form=null; string text=null; bool shown=false;
        ui.Invoke((Action)(()=>{ form=new PilotLauncher(); form.Show(); }));
        // Polls up to 300 times at 100 ms, about 30 s; text stays null if no error appears.
        for(int wait=0; text==null && wait<300; wait++) {
            Thread.Sleep(100);
            ui.Invoke((Action)(()=>{
                var status=form.Controls.OfType<Label>().Single();
                // A Firebrick foreground marks the status as an error.
                if(status.ForeColor==Color.Firebrick){ text=status.Text; shown=form.Visible; }
            }));
        }
        ui.Invoke((Action)form.Close);
        return (text,shown);
    }

    [Fact]
    public void StartUnpacksAndStartsTheClientMinimized() {
        var launcher=Launch();
        var client=Client(launcher);
        Assert.EndsWith(" args= minimized=True",client.line);
        var folder=Directory.GetDirectories(Data).Single();
        // The name is "Motor-" plus 16 hex characters; Substring(6) drops the six-character
        // prefix, so for Motor-0123456789abcdef the stored hash must begin 0123456789abcdef.
        Assert.Matches("^Motor-[0-9a-f]{16}$",Path.GetFileName(folder));
        Assert.StartsWith(Path.GetFileName(folder).Substring(6),File.ReadAllText(Path.Combine(folder,"pacote.sha256")));
        EndClient(launcher,client.pid);
    }

    [Fact]
    public void OpenStartsNotMinimizedAndOtherArgumentsEndAtOnce() {
        // A link argument must make the launcher exit without creating the data folder.
        var other=Launch("mfdesk://file-transfer/123456");
        Assert.True(other.WaitForExit(30000));
        Assert.False(Directory.Exists(Data));
        var launcher=Launch("--open");
        var client=Client(launcher);
        Assert.EndsWith(" minimized=False",client.line);
        EndClient(launcher,client.pid);
    }

    [Fact]
    public void LaterStartReusesTheFolderAndRefusesAChangedOne() {
        var first=Launch();
        EndClient(first,Client(first).pid);
        var folder=Directory.GetDirectories(Data).Single();
        // The marker file shows that the second start reused the folder rather than unpacking it
        // again.
        File.WriteAllText(Path.Combine(folder,"kept.txt"),"");
        var second=Launch();
        EndClient(second,Client(second).pid);
        Assert.Equal(new[]{folder},Directory.GetDirectories(Data));
        Assert.True(File.Exists(Path.Combine(folder,"kept.txt")));
        // Overwriting the stored hash with "0" makes it disagree with the folder, and the window
        // must stay shown with the reinstall message.
        File.WriteAllText(Path.Combine(folder,"pacote.sha256"),"0");
        Assert.Equal(("Reinstale usando o pacote IxraNor.",true),Refusal());
    }

    [Fact]
    public void InstalledCopyIsCheckedAndStarted() {
        ClientFiles.ExtractZip(ClientFiles.Resource("prilebex.zip"),Installed);
        File.WriteAllText(Path.Combine(Installed,"ixranor-servico-v1.txt"),"");
        string exe=Path.Combine(Installed,"PrileBexQuickSuporte.exe"), dll=Path.Combine(Installed,"librustdesk.dll");
        var library=File.ReadAllBytes(dll);
        // The refusals come in order from a missing executable, an executable with other content,
        // and a library with other content once the executable is restored by renaming
        // PrileBex.exe.
        var refusals=new List<string>{Refusal().text};                // no executable
        File.WriteAllText(exe,"outro"); refusals.Add(Refusal().text); // an executable of another hash
        File.Delete(exe); File.Move(Path.Combine(Installed,"PrileBex.exe"),exe);
        File.WriteAllText(dll,"outro"); refusals.Add(Refusal().text); // a library of another hash
        Assert.All(refusals,text=>Assert.StartsWith("A instalação de acesso antes do login está incompleta.",text));

        File.WriteAllBytes(dll,library);
        // The link points at ".", so Installed/PrileBexQuickSuporte is Installed itself and a path
        // naming the folder twice still reaches the executable.
        Process.Start("chmod","+x "+Path.Combine(Installed,"PrileBexQuickSuporte.exe")).WaitForExit();
        Process.Start("ln","-s . "+Path.Combine(Installed,"PrileBexQuickSuporte")).WaitForExit();
        var launcher=Launch();
        var client=Client(launcher);
        // On Linux, /proc/<pid>/cmdline holds the client's command line, showing it was started
        // from the installed copy.
        Assert.Contains("PrileBexQuickSuporte/PrileBexQuickSuporte.exe",File.ReadAllText("/proc/"+client.pid+"/cmdline"));
        EndClient(launcher,client.pid);
        // With the installed copy in use, nothing is unpacked under the data folder.
        Assert.Empty(Directory.GetDirectories(Data));
    }

    [Fact]
    public void SecondStartShowsAlreadyOpen() {
        // The launcher's own WindowsIdentity type is fetched by reflection, so the SID matches the
        // one the launcher builds its mutex name from.
        var identity=typeof(PilotLauncher).Assembly.GetType("System.Security.Principal.WindowsIdentity");
        var sid=(SecurityIdentifier)identity.GetProperty("User").GetValue(identity.GetMethod("GetCurrent").Invoke(null,null));
        using(new Mutex(true,@"Local\IxraNor.PrileBexQuickSuporte."+sid.Value)) {
            // BeginInvoke runs Main on the UI thread without blocking, leaving this thread free to
            // poll for the message box.
            var main=ui.BeginInvoke((Action)(()=>PilotLauncher.Main(new string[0])));
            Form box=null;
            // The box is found among open forms by its type name, polling up to about 30 s.
            for(int wait=0; box==null && wait<300; wait++){ Thread.Sleep(100); box=Application.OpenForms.Cast<Form>().FirstOrDefault(f=>f.GetType().Name=="MessageBoxForm"); }
            Assert.Equal("PrileBex QuickSuporte",box.Text);
            Assert.StartsWith("PrileBex QuickSuporte já está aberto.",(string)box.GetType().GetField("msgbox_text",BindingFlags.NonPublic|BindingFlags.Instance).GetValue(box));
            ui.Invoke((Action)box.Close);
            // The handle is signalled only when Main returns, so a return within 10 s of closing
            // the box means no window was run.
            Assert.True(main.AsyncWaitHandle.WaitOne(10000),"Main went on to open the window");
        }
    }
}
