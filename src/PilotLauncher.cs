/*
 * A Windows Forms launcher that checks a remote-support client stored as embedded resources, gets
 * a folder ready for it, starts it and waits in the notification area until it exits. StartNative
 * runs when the form is first shown and on each button click. The busy flag stops two runs from
 * overlapping and blocks closing while one is in progress. On a background thread it uses either a
 * service install under Program Files, compared against hash strings stored as resources, or a
 * per-user copy extracted from the embedded zip into a folder named after the zip's hash. Main
 * accepts only no arguments or a single "--open", and a per-user mutex stops a second launcher
 * from running the form.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
public sealed class PilotLauncher : Form {
    /// <summary>
    /// Product is the text for the window title, tray tooltip and message boxes. Identity names the
    /// folders under Program Files and local application data.
    /// </summary>
    private const string Product="PrileBex QuickSuporte";
    private const string Identity="PrileBexQuickSuporte";
    /// <summary>
    /// tray exists only while the client runs and is disposed and cleared after it exits.
    /// </summary>
    private readonly Label status; private readonly Button open; private bool busy; private NotifyIcon tray;
    public PilotLauncher() {
        Text=Product;
        ClientSize=new Size(600,345);
        StartPosition=FormStartPosition.CenterScreen;
        FormBorderStyle=FormBorderStyle.FixedDialog;
        MaximizeBox=false;
        BackColor=Color.FromArgb(236,243,250);
        Font=new Font("Segoe UI",11);
        // The stream is disposed right after the Icon is built from it.
        using (var icon=new MemoryStream(ClientFiles.Resource("ixranor.ico"))) Icon=new Icon(icon);

        var header=new Panel(){Dock=DockStyle.Top,Height=108,BackColor=Color.FromArgb(16,43,72)};
        var logo=new PictureBox(){Left=20,Top=22,Width=226,Height=62,BackColor=Color.White,SizeMode=PictureBoxSizeMode.Zoom};
        // The Bitmap copy frees the image from the stream, which is disposed when the using block
        // ends.
        using (var png=new MemoryStream(ClientFiles.Resource("ixranor.png"))) logo.Image=new Bitmap(Image.FromStream(png));
        header.Controls.Add(logo);
        header.Controls.Add(new Label(){Left=266,Top=25,Width=320,Height=65,Text="PrileBex QuickSuporte\nMicro-F do Brasil",ForeColor=Color.White,Font=new Font("Segoe UI",13,FontStyle.Bold)});
        Controls.Add(header);
        status=new Label(); status.SetBounds(24,132,552,106);
        status.Text="Somente para receber suporte. Não inicia conexões.\n\nConfirme o acesso na tela ou defina uma senha fixa no próprio QuickSuporte. O instalador permite habilitar acesso antes do login do Windows.";
        Controls.Add(status);
        open=new Button(); open.SetBounds(24,255,552,52);
        open.Text="Abrir PrileBex QuickSuporte"; open.BackColor=Color.FromArgb(12,103,207);
        open.ForeColor=Color.White; open.FlatStyle=FlatStyle.Flat; open.Font=new Font("Segoe UI",12,FontStyle.Bold);
        Controls.Add(open);
        AcceptButton=open;
        // The Shown handler starts the client as soon as the window appears. The button lets the
        // user retry after an error, because finally enables it again.
        open.Click+=async(s,e)=>await StartNative();
        Shown+=async(s,e)=>await StartNative();
        // Closing is blocked while a start or wait is in progress. StartNative clears busy first so
        // that its own Close succeeds.
        FormClosing+=(s,e)=>{ if(busy) e.Cancel=true; };
    }
    async System.Threading.Tasks.Task StartNative(){
        // A click during a run returns at once, so only one extraction and process start happens
        // at a time.
        if(busy) return;
        busy=true; open.Enabled=false;
        try{
            status.ForeColor=Color.FromArgb(16,43,72);
            status.Text="Preparando PrileBex QuickSuporte...";
            // Hashing, extraction and file checks run on a thread-pool thread so the UI stays
            // responsive. Any exception is rethrown at the await and reaches the catch, which
            // shows its message.
            string folder=await System.Threading.Tasks.Task.Run(()=>{
                string programFolder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),Identity);
                string programExe=Path.Combine(programFolder,"PrileBexQuickSuporte.exe");
                // The marker means a service install is present. Both the exe and the dll must
                // then match their embedded hashes. If the dll is missing, ReadAllBytes throws,
                // and that also ends up as an error message.
                if(File.Exists(Path.Combine(programFolder,"ixranor-servico-v1.txt"))){
                    var dll=Encoding.ASCII.GetString(ClientFiles.Resource("service-dll.sha256")).Trim();
                    var exe=Encoding.ASCII.GetString(ClientFiles.Resource("service-exe.sha256")).Trim();
                    if(!File.Exists(programExe)||ClientFiles.Hash(File.ReadAllBytes(Path.Combine(programFolder,"librustdesk.dll")))!=dll||
                       ClientFiles.Hash(File.ReadAllBytes(programExe))!=exe) throw new IOException("A instalação de acesso antes do login está incompleta. Reaplique o pacote IxraNor.");
                    return programFolder;
                }
                // Without the marker, the embedded zip must match its stored hash before anything
                // is extracted.
                var zip=ClientFiles.Resource("prilebex.zip");
                var hash=Encoding.ASCII.GetString(ClientFiles.Resource("prilebex.sha256")).Trim();
                if(ClientFiles.Hash(zip)!=hash) throw new IOException("O arquivo está incompleto. Baixe novamente pelo site IxraNor.");
                string root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"IxraNor",Identity);
                ClientFiles.PrivateDirectory(root);
                // A 64-character hash gives the folder name "Motor-" plus its first 16 characters.
                // An unchanged package reuses the folder, and a new package gets a new one.
                string folder=Path.Combine(root,"Motor-"+hash.Substring(0,16));
                string marker=Path.Combine(folder,"pacote.sha256");
                // Extraction goes into a uniquely named work folder, which is moved to the final
                // name only after the two required files are found and the marker is written. A
                // partial extraction therefore never appears under the final name.
                if(!Directory.Exists(folder)){ string work=Path.Combine(root,"Novo-"+Guid.NewGuid().ToString("N")); ClientFiles.ExtractZip(zip,work);
                    if(!File.Exists(Path.Combine(work,"PrileBex.exe"))||!File.Exists(Path.Combine(work,"librustdesk.dll"))) throw new IOException("Arquivos do PrileBex incompletos.");
                    File.WriteAllText(Path.Combine(work,"pacote.sha256"),hash); Directory.Move(work,folder); }
                // This check also runs when the folder already existed, so a folder with a missing
                // or different marker stops the start instead of running.
                if(!File.Exists(marker)||File.ReadAllText(marker)!=hash) throw new IOException("Reinstale usando o pacote IxraNor.");
                ClientFiles.PrivateDirectory(folder);
                return folder;
            });
            // The service marker is checked again in the chosen folder. Private folders never
            // contain it, so they always start PrileBex.exe.
            string executable=File.Exists(Path.Combine(folder,"ixranor-servico-v1.txt"))?"PrileBexQuickSuporte.exe":"PrileBex.exe";
            string exePath=Path.Combine(folder,executable);
            // UseShellExecute must be false for the EnvironmentVariables set below to reach the
            // child process.
            var startInfo=new ProcessStartInfo(exePath,nativeArguments){WorkingDirectory=folder,UseShellExecute=false};
            startInfo.EnvironmentVariables["RUST_BACKTRACE"]="0";
            string minimizeFlag=null;
            // The flag is used only for a plain start without "--open" and with no extra
            // arguments. Its unique path is passed through an environment variable, and the file
            // is deleted after exit if it is still there.
            if(minimized && nativeArguments.Length==0){
                string flagFolder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"IxraNor",Identity);
                Directory.CreateDirectory(flagFolder);
                minimizeFlag=Path.Combine(flagFolder,"iniciar-minimizado-"+Guid.NewGuid().ToString("N")+".txt");
                File.WriteAllText(minimizeFlag,"1");                 // só uma execução consome este flag
                startInfo.EnvironmentVariables["PRILEBEX_MINIMIZE_ONCE"]=minimizeFlag;
            }
            using(var process=Process.Start(startInfo)){
                Hide();
                tray=new NotifyIcon(); tray.Icon=Icon; tray.Text=Product; tray.Visible=true;
                // Refresh is needed because Process caches MainWindowHandle. The value 9 is
                // SW_RESTORE. Errors are ignored, for example once the process has exited.
                var menu=new ContextMenuStrip(); Action restore=()=>{ try{ process.Refresh(); IntPtr h=process.MainWindowHandle; if(h!=IntPtr.Zero){ ShowWindow(h,9); SetForegroundWindow(h); } }catch{} };
                menu.Items.Add("Abrir PrileBex QuickSuporte",null,(x,y)=>restore());
                tray.ContextMenuStrip=menu; tray.DoubleClick+=(x,y)=>restore();
                // The wait runs off the UI thread, so the tray menu keeps working while the client
                // is open.
                await System.Threading.Tasks.Task.Run(()=>process.WaitForExit());
                if(tray!=null){ tray.Visible=false; tray.Dispose(); tray=null; }
                if(minimizeFlag!=null && File.Exists(minimizeFlag)) File.Delete(minimizeFlag);
                // Each normal exit overwrites this file with the same fixed text.
                string diagFolder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"IxraNor",Identity);
                Directory.CreateDirectory(diagFolder);
                File.WriteAllText(Path.Combine(diagFolder,"diagnostico-ultima-saida.txt"),"Aplicativo encerrado. Serviço próprio preservado.");
            }
            busy=false; Close();
        }catch(Exception ex){ Show(); status.ForeColor=Color.Firebrick; status.Text=ex.Message; }
        finally{ busy=false; open.Enabled=true; }
    }
    /// <summary>
    /// nativeArguments becomes the client's command line. When it is not empty, it skips the
    /// minimize flag and the duplicate-instance message. Main sets minimized to false for "--open".
    /// </summary>
    private static string nativeArguments = "";
    private static bool minimized = true;
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr window,int command);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);
    [STAThread]
    public static void Main(string[] args) {
        // "--open" is turned into an empty argument list. Any other arguments make Main return
        // without showing anything.
        if(args.Length==1 && args[0]=="--open"){ minimized=false; args=new string[0]; }
        if(args.Length!=0) return;
        bool created;
        // The name includes the current user's SID in the Local namespace, so each user in a
        // session gets one launcher. The mutex is held until Application.Run returns. When created
        // is false, another launcher already owns it.
        using(new System.Threading.Mutex(true,@"Local\IxraNor.PrileBexQuickSuporte."+WindowsIdentity.GetCurrent().User.Value,out created))
        { if(!created && nativeArguments.Length==0) { MessageBox.Show("PrileBex QuickSuporte já está aberto. Use a janela existente ou feche-a antes de abrir esta versão.",Product,MessageBoxButtons.OK,MessageBoxIcon.Information); return; } Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new PilotLauncher()); }
    }
}
public static class PrileBexProtocol {
    /// <summary>
    /// Empty input gives an empty string, and more than one argument throws. The anchors \A and \z
    /// reject any leading or trailing text, including a final newline.
    /// </summary>
    public static string Arguments(string[] args) {
        if(args.Length==0) return "";
        if(args.Length!=1) throw new ArgumentException("Abra a conexão pelo botão da Central IxraNor.");
        // A session link must carry exactly 64 lowercase hex characters, which are copied into a
        // quoted link with a different scheme.
        var session=Regex.Match(args[0],@"\Amfdesk://session/([a-f0-9]{64})\z",RegexOptions.CultureInvariant);
        if(session.Success) return "\"mfdeskcompleto://ixranor-session/"+session.Groups[1].Value+"\"";
        // This accepts connection/new or file-transfer with a 6 to 12 digit id and an optional
        // "?relay=true". For example, file-transfer/123456789?relay=true keeps its path and query
        // under the new scheme, quoted.
        var link=Regex.Match(args[0],@"\Amfdesk://(connection/new|file-transfer)/([0-9]{6,12})(\?relay=true)?\z",RegexOptions.CultureInvariant);
        if(!link.Success) throw new ArgumentException("Link PrileBex não reconhecido. Abra a conexão pela Central IxraNor.");
        return "\"mfdeskcompleto://"+link.Groups[1].Value+"/"+link.Groups[2].Value+link.Groups[3].Value+"\"";
    }
}
