// Stand-in of the Brarovo framework (Brarovo.Framework.*), which cannot be had here:
// the exception, logging, zip, XML and serialization helpers the plug-ins call, and Win32Share,
// whose Windows shares (WMI) are here a table of shares kept in the process.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Xml;
using System.Xml.Serialization;
using log4net;

namespace Brarovo.Framework.Common
{
    public class BrarovoException : Exception
    {
        public BrarovoException(string message)
            : base(message)
        {
        }
    }

    public class LogWrapper
    {
        public LogWrapper(Type type)
        {
            Log = LogManager.GetLogger(type);
        }

        public ILog Log { get; private set; }
    }

    public static class ZipHelper
    {
        public static void ZipDir(string zipFile, string folder)
        {
            ZipFile.CreateFromDirectory(folder, zipFile);
        }
    }

    public class Win32Share
    {
        public enum ShareType
        {
            Disk = 0,
        }

        public enum MethodStatus
        {
            Success = 0,
            DuplicateShare = 22,
            NetNameNotFound = 25,
        }

        private static readonly List<Win32Share> Shares = new List<Win32Share>();

        public string Name { get; private set; }

        public string Path { get; private set; }

        public ShareType Type { get; private set; }

        public uint MaximumAllowed { get; private set; }

        public string Description { get; private set; }

        public static List<Win32Share> GetAllShares()
        {
            lock (Shares)
            {
                return new List<Win32Share>(Shares);
            }
        }

        public static MethodStatus Create(string path, string name, ShareType type, uint maximumAllowed, string description)
        {
            lock (Shares)
            {
                if (Shares.Exists(s => s.Name == name))
                    return MethodStatus.DuplicateShare;
                // Only the in-process list changes and the path is never checked, whereas a share
                // created through WMI fails with an error code for a missing directory.
                Shares.Add(new Win32Share { Path = path, Name = name, Type = type, MaximumAllowed = maximumAllowed, Description = description });
                return MethodStatus.Success;
            }
        }

        public MethodStatus Delete()
        {
            lock (Shares)
            {
                return Shares.RemoveAll(s => s.Name == Name) > 0 ? MethodStatus.Success : MethodStatus.NetNameNotFound;
            }
        }
    }
}

namespace Brarovo.Framework.Common.XmlSerialization
{
    public static class Serializer
    {
        public static void SerializeToDocument(object obj, XmlWriter writer, string rootName)
        {
            new XmlSerializer(obj.GetType(), new XmlRootAttribute(rootName)).Serialize(writer, obj);
        }
    }
}

namespace Brarovo.Framework.Xml
{
    public static class XmlHelper
    {
        public static T GetAttrValue<T>(this XmlNode node, string name, T defaultValue)
        {
            var attribute = node.Attributes[name];
            if (attribute == null)
                return defaultValue;
            return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(attribute.Value);
        }

        public static void SetAttribute(this XmlNode node, string name, string value)
        {
            ((XmlElement)node).SetAttribute(name, value);
        }
    }
}

namespace Brarovo.Framework.Data
{
    [Serializable]
    public class Pair
    {
        public Pair(object first, object second)
        {
            First = first;
            Second = second;
        }

        public object First { get; set; }

        public object Second { get; set; }
    }
}
