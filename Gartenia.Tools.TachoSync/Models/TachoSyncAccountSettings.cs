/*
 * Account settings for one TachoSync account: the base credentials and companies plus a download
 * folder, a list of upload folders and an integer offset per company key. The parameterless
 * constructor starts with empty credentials, an empty download path and a single empty upload
 * path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Gartenia.Tools.TachoSync.Models
{
    [Serializable]
    public sealed class TachoSyncAccountSettings : AccountSettings, ISerializable
    {
        public Directory DownloadPath { get; }
        public List<Directory> UploadPaths { get; }
        public Dictionary<string, int> CompanyOffsets { get; set; }

        public TachoSyncAccountSettings() : this(new Credentials(), new Directory(), new List<Directory> { new Directory() })
        { }

        public TachoSyncAccountSettings(Credentials credentials, Directory downloadPath, List<Directory> uploadPaths) : base(credentials)
        {
            DownloadPath = downloadPath;
            UploadPaths = uploadPaths;
            CompanyOffsets = new Dictionary<string, int>();
        }

        private TachoSyncAccountSettings(SerializationInfo info, StreamingContext context) : base (info, context)
        {
            DownloadPath = (Directory)info.GetValue(nameof(DownloadPath), typeof(Directory));
            UploadPaths = (List<Directory>)info.GetValue(nameof(UploadPaths), typeof(List<Directory>));
            // Offsets are stored as a list of string-int tuples and rebuilt into a dictionary
            // here; a duplicate key in the stored list would make ToDictionary throw.
            CompanyOffsets = ((List<Tuple<string, int>>)info.GetValue(nameof(CompanyOffsets), typeof(List<Tuple<string, int>>)))
                                .ToDictionary(o => o.Item1, o => o.Item2);
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public new void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            base.GetObjectData(info, ctxt);
            info.AddValue(nameof(DownloadPath), DownloadPath);
            // Upload paths whose Path is null or empty are dropped on save. For example, the
            // default single empty entry is saved as an empty list, and the account loads back
            // with no upload paths.
            info.AddValue(nameof(UploadPaths), UploadPaths.Where(o => !string.IsNullOrEmpty(o.Path)).ToList());
            // Stored as a tuple list; the counterpart conversion is in the deserialization
            // constructor.
            info.AddValue(nameof(CompanyOffsets), CompanyOffsets.Select(p => Tuple.Create(p.Key, p.Value)).ToList());
        }
    }
}
