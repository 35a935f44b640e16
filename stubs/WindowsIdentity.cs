// Stand-in for Mono: its WindowsIdentity.User throws NotImplementedException, so Main could not build its
// mutex name. Compiled into the launcher only off Windows; the SID is made from the Unix user id.
using System.Runtime.InteropServices;
namespace System.Security.Principal {
    public class WindowsIdentity {
        [DllImport("libc")] private static extern uint getuid();
        public static WindowsIdentity GetCurrent() { return new WindowsIdentity(); }
        public SecurityIdentifier User { get { return new SecurityIdentifier("S-1-22-1-"+getuid()); } }
    }
}
