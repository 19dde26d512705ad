using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Allarel
{
    /// <summary>
    /// Everything the client keeps lives in one file, the JSON of Data protected with DPAPI for the
    /// current user, so the session token never stands in it as text.
    /// </summary>
    internal sealed class Store
    {
        public readonly string FileName;
        public readonly Dictionary<string, object> Data;
        public Dictionary<string, object> Account { get { return Json.Map(Data, "account"); } }
        public List<Dictionary<string, object>> Profiles { get { return Json.List(Data, "profiles"); } }
        public Store(string folder)
        {
            FileName = Path.Combine(folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Allarel"), "account.bin");
            Data = File.Exists(FileName)
                ? Json.Read(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FileName), null, DataProtectionScope.CurrentUser)))
                : new Dictionary<string, object>();
        }
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FileName));
            File.WriteAllBytes(FileName, ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Codec.Serialize(Data)), null, DataProtectionScope.CurrentUser));
        }
        /// <summary>
        /// One profile is kept for each account and node; the keys it was made from stop being
        /// pending.
        /// </summary>
        public void SaveProfile(Dictionary<string, object> profile)
        {
            var profiles = Profiles;
            profiles.RemoveAll(p => Json.Int(p, "account_id") == Json.Int(profile, "account_id") && Json.Int(p, "node_id") == Json.Int(profile, "node_id"));
            profiles.Add(profile);
            Data["profiles"] = profiles;
            Data.Remove("pending");
            Save();
        }
    }
}
