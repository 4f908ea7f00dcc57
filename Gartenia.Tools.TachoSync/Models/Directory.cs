/*
 * Wraps a folder path as a serializable value stored under the single entry Path. The public
 * constructor turns a null path into an empty string, while deserialization keeps the stored
 * string as is.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Gartenia.Tools.TachoSync.Models
{
    [Serializable]
    public sealed class Directory : ISerializable
    {
        public string Path { get; set; }

        public Directory(string path = null)
        {
            Path = path ?? string.Empty;
        }

        private Directory(SerializationInfo info, StreamingContext context)
        {
            Path = info.GetString(nameof(Path));
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            info.AddValue(nameof(Path), Path);
        }
    }
}
