/*
 * Top-level application settings: update interval, proxy, a list of TachoSync accounts, one
 * SmartStick account and a container format. They are persisted as one binary file at a fixed path
 * under the common documents folder. Load first proves the folder can be written and read using a
 * scratch file, then deserializes under a static lock. Save writes the whole object under the same
 * lock. The SmartStick account and the container format are read with fallbacks, so a file without
 * them still loads.
 */
using Gartenia.Tools.TachoSync.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Gartenia.Tools.TachoSync.Models
{
    [Serializable]
    public class Settings : ISerializable
    {
        public static readonly string DataPath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "GARTENIA", "GARTENIA TransferTool", "configuration.dat");

        public TimeSpan UpdateInterval { get; set; } = TimeSpan.FromMinutes(10);
        public ProxySettings ProxySettings { get; set; } = new ProxySettings();
        /// <summary>
        /// A new settings object starts with one empty TachoSync account, which has an empty
        /// download path and one empty upload path.
        /// </summary>
        public List<TachoSyncAccountSettings> AccountSettings { get; set; } = new List<TachoSyncAccountSettings> { new TachoSyncAccountSettings() };
        public SmartStickAccountSettings SmartStickAccountSettings { get; set; } = new SmartStickAccountSettings();
        public string ContainerFormat { get; set; } = "DDD";
        /// <summary>
        /// Static so that Load and every instance's Save share one lock; it orders access only
        /// within this process.
        /// </summary>
        private static object fileLock = new object();

        public Settings()
        {
        }

        private Settings(SerializationInfo info, StreamingContext context)
        {
            UpdateInterval = (TimeSpan)info.GetValue(nameof(UpdateInterval), typeof(TimeSpan));
            ProxySettings = (ProxySettings)info.GetValue(nameof(ProxySettings), typeof(ProxySettings));
            AccountSettings = (List<TachoSyncAccountSettings>)info.GetValue(nameof(AccountSettings), typeof(List<TachoSyncAccountSettings>));
            try
            {
                SmartStickAccountSettings = (SmartStickAccountSettings)info.GetValue(nameof(SmartStickAccountSettings), typeof(SmartStickAccountSettings));
            }
            catch
            {
                SmartStickAccountSettings = new SmartStickAccountSettings();
            }

            try
            {
                ContainerFormat = info.GetString(nameof(ContainerFormat));
            }
            catch
            {
                ContainerFormat = "DDD";
            }
        }

        public static Settings Load()
        {
            CreatePathIfMissing();

            // A three-byte scratch file beside the settings file is created, read back and
            // deleted. Failing to create it raises PrivilegeNotHeldException naming the Write
            // right, and failing to read it raises one naming the Read right.
            var testFilePath = Path.Combine(Path.GetDirectoryName(DataPath), "test.dat");

            try
            {
                using (var fs = File.Create(testFilePath))
                    fs.Write(new byte[] { 0x00, 0x01, 0x02 }, 0x00, 0x03);
            }
            catch
            {
                throw new System.Security.AccessControl.PrivilegeNotHeldException(System.Security.AccessControl.FileSystemRights.Write.ToString());
            }

            try
            {
                File.ReadAllBytes(testFilePath);
            }
            catch
            {
                throw new System.Security.AccessControl.PrivilegeNotHeldException(System.Security.AccessControl.FileSystemRights.Read.ToString());
            }

            File.Delete(testFilePath);

            lock (fileLock)
            {
                // Returns null when no file exists. It also returns null when Deserialize has
                // deleted a file that failed with an invalid cast, so callers cannot tell the two
                // apart.
                return File.Exists(DataPath) ? FileSerializer.Deserialize<Settings>(DataPath) : null;
            }
        }

        private static void CreatePathIfMissing()
        {
            if (!System.IO.Directory.Exists(Path.GetDirectoryName(DataPath)))
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(DataPath));
        }

        public void Save()
        {
            CreatePathIfMissing();

            lock (fileLock)
            {
                // The file is replaced wholesale each time; there is no merge with its previous
                // content.
                FileSerializer.Serialize(DataPath, this);
            }
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            info.AddValue(nameof(UpdateInterval), UpdateInterval);
            info.AddValue(nameof(ProxySettings), ProxySettings);
            info.AddValue(nameof(AccountSettings), AccountSettings);
            info.AddValue(nameof(SmartStickAccountSettings), SmartStickAccountSettings);
            info.AddValue(nameof(ContainerFormat), ContainerFormat);
        }
    }
}
