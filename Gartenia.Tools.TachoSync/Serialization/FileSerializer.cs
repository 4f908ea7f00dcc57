/*
 * Writes object graphs to files and reads them back with BinaryFormatter. Reading goes through a
 * binder that resolves only two kinds of type: those in the settings models namespace of the
 * models assembly, and a fixed list of core library types, including generics and arrays built
 * from them. Any other type raises SerializationException. A load that fails with an invalid cast
 * in a serialization constructor deletes the file and returns default.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Gartenia.Tools.TachoSync.Serialization
{
    internal static class FileSerializer
    {
        internal static void Serialize(string filename, object objectToSerialize)
        {
            if (objectToSerialize == null)
            {
                throw new ArgumentNullException("objectToSerialize cannot be null");
            }

            using (var fs = File.Open(filename, FileMode.Create))
            {
                new BinaryFormatter().Serialize(fs, objectToSerialize);
            }
        }

        internal static T Deserialize<T>(string filename)
        {
            try
            {
                using (var fs = File.Open(filename, FileMode.Open))
                {
                    return (T)new BinaryFormatter { Binder = new SettingsBinder() }.Deserialize(fs);
                }
            }
            catch (TargetInvocationException e) when (e.InnerException is InvalidCastException)
            {
                File.Delete(filename);
                return default(T);
            }
        }

        private sealed class SettingsBinder : SerializationBinder
        {
            private static readonly string ModelsNamespace = typeof(Models.Settings).Namespace + ".";
            private static readonly Assembly ModelsAssembly = typeof(Models.Settings).Assembly;
            private static readonly Assembly CoreAssembly = typeof(object).Assembly;

            private static readonly string[] AllowedTypes =
            {
                "System.Collections.Generic.List`1",
                "System.Collections.Generic.Dictionary`2",
                "System.Collections.Generic.KeyValuePair`2",
                "System.Collections.Generic.GenericEqualityComparer`1",
                "System.Collections.Generic.ObjectEqualityComparer`1",
                "System.Tuple`2",
                "System.TimeSpan",
                "System.DateTime",
                "System.String",
                "System.Int32",
                "System.Boolean",
                "System.Byte"
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                // A name that does not resolve gives null and is rejected the same way as a
                // disallowed type.
                var type = Type.GetType(typeName + ", " + assemblyName, false);

                if (type != null && IsAllowed(type))
                    return type;

                throw new SerializationException("Type not allowed: " + typeName);
            }

            private static bool IsAllowed(Type type)
            {
                if (type.IsArray)
                    return IsAllowed(type.GetElementType());

                // A closed generic passes only if its definition and every argument pass. For
                // example, List<Directory> passes through List`1 and the models type, while
                // List<Uri> fails on Uri.
                if (type.IsGenericType && !type.IsGenericTypeDefinition)
                    return IsAllowed(type.GetGenericTypeDefinition()) && Array.TrueForAll(type.GetGenericArguments(), IsAllowed);

                var name = type.FullName ?? string.Empty;

                if (type.Assembly == ModelsAssembly && name.StartsWith(ModelsNamespace, StringComparison.Ordinal))
                    return true;

                // Core types must both come from the assembly of object and appear in the list by
                // full name; generic definitions are listed with their backtick arity.
                return type.Assembly == CoreAssembly && Array.IndexOf(AllowedTypes, name) >= 0;
            }
        }
    }
}
