using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Allarel
{
    /// <summary>
    /// Folders and files that only the current user can open, for configs that hold private keys
    /// and API secrets.
    /// </summary>
    internal static class PrivateFiles
    {
        static T OwnerOnly<T>(T security, InheritanceFlags inheritance) where T : FileSystemSecurity
        {
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User, FileSystemRights.FullControl, inheritance, PropagationFlags.None, AccessControlType.Allow));
            return security;
        }
        public static void SecureDirectory(string folder)
        {
            var security = OwnerOnly(new DirectorySecurity(), InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit);
            Directory.CreateDirectory(folder, security);
            // A folder that was already there gets the same access.
            Directory.SetAccessControl(folder, security);
        }
        public static void Write(string path, byte[] bytes)
        {
            // The access is set only when the file is created, so an older file is removed first.
            if (File.Exists(path)) File.Delete(path);
            using (var stream = File.Create(path, 4096, FileOptions.None, OwnerOnly(new FileSecurity(), InheritanceFlags.None)))
                stream.Write(bytes, 0, bytes.Length);
        }
    }
}
