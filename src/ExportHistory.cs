/*
 * Keeps a per-server history of menu exports in an XML file beside the assembly. SetServer derives
 * the file name from the server host and loads that file, or starts an empty history if it is
 * absent. Save writes the current Instance back to the same file, so SetServer must run first to
 * set the name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Brarovo.Integration.RKeeper
{
    /// <summary>
    /// История выгрузок меню в R-Keeper, своя для каждого сервера
    /// </summary>
    public class ExportHistory
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(ExportHistory));
        private static string fileName;

        public static ExportHistory Instance { get; private set; } = new ExportHistory();

        public DateTime? LastExportedDate { get; set; }

        public int LastRevision { get; set; }

        public List<ExportItem> Items { get; set; } = new List<ExportItem>();

        public static void SetServer(string serverAddress)
        {
            fileName = Path.Combine(Path.GetDirectoryName(typeof(ExportHistory).Assembly.Location),
                string.Format("ExportHistory-{0}.xml", new Uri(serverAddress).Host));
            if (!File.Exists(fileName))
            {
                Instance = new ExportHistory();
                return;
            }
            using (var stream = File.OpenRead(fileName))
            {
                // Replaces the whole object, so references kept to the previous Instance are no
                // longer saved.
                Instance = (ExportHistory)Serializer.Deserialize(stream);
            }
        }

        public static void Save()
        {
            using (var stream = File.Create(fileName))
            {
                Serializer.Serialize(stream, Instance);
            }
        }
    }

    public class ExportItem
    {
        /// <summary>
        /// XmlSerializer needs this parameterless constructor to rebuild items from the file.
        /// </summary>
        public ExportItem()
        {
        }

        public ExportItem(string backupFile, DateTime date)
        {
            BackupFile = backupFile;
            Date = date;
        }

        public string BackupFile { get; set; }

        public DateTime Date { get; set; }
    }
}
