/*
 * Independent static helpers that read an embedded resource into a byte array, hash bytes as
 * lowercase SHA-256 hex, create a directory only the current user can reach, and extract a zip
 * held in memory into a folder. The tests use Resource and ExtractZip together to lay out a client
 * package on disk.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
public static class ClientFiles {
    public static byte[] Resource(string name) {
        using (var stream=typeof(ClientFiles).Assembly.GetManifestResourceStream(name))
        using (var copy=new MemoryStream()) { stream.CopyTo(copy); return copy.ToArray(); }
    }
    public static string Hash(byte[] data) {
        // BitConverter writes the 32 hash bytes as "AB-01-…", so removing the dashes and lowering
        // gives 64 lowercase hex characters.
        using (var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-","").ToLowerInvariant();
    }
    // Only the current user, with full control inherited by everything inside; the parent's rules are not inherited.
    public static void PrivateDirectory(string path) {
        var security=new DirectorySecurity();
        security.SetAccessRuleProtection(true,false);
        security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User,FileSystemRights.FullControl,
            InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
        Directory.CreateDirectory(path,security);
    }
    public static void ExtractZip(byte[] zip, string folder) {
        // The archive is read from memory; ExtractToDirectory throws if a file it would write
        // already exists.
        using (var archive=new ZipArchive(new MemoryStream(zip))) archive.ExtractToDirectory(folder);
    }
}
