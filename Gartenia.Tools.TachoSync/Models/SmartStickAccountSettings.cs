/*
 * Account settings for the SmartStick account: the base credentials and companies plus an error
 * folder. Serialization writes the base entries first and then ErrorPath, and the private
 * constructor reads them back through the base constructor. The parameterless constructor supplies
 * empty credentials and an empty path.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Gartenia.Tools.TachoSync.Models
{
    [Serializable]
    public sealed class SmartStickAccountSettings : AccountSettings, ISerializable
    {
        public Directory ErrorPath { get; }

        public SmartStickAccountSettings() : this(new Credentials(), new Directory())
        { }

        public SmartStickAccountSettings(Credentials credentials, Directory errorPath) : base(credentials)
        {
            ErrorPath = errorPath;
        }
        private SmartStickAccountSettings(SerializationInfo info, StreamingContext context) : base (info, context)
        {
            ErrorPath = (Directory)info.GetValue(nameof(ErrorPath), typeof(Directory));
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public new void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            base.GetObjectData(info, ctxt);
            info.AddValue(nameof(ErrorPath), ErrorPath);
        }
    }
}
