/*
 * Imports invoice headers found under the configured folder tree through the import service,
 * skipping any that are already known. Folders reach the import in two ways: the periodic run
 * queues the whole import path, and a directory-creation watcher queues new subfolders. Queued
 * folders are merged into a set of non-overlapping roots, and a one-shot timer restarts on each
 * arrival and fires ten seconds after the last one. Under a named system mutex, the timer callback
 * reads the headers of every queued folder, drops those dated before the start date, those already
 * listed by InvoiceHelper.GetRmsHeaders and those on the ignore list, then imports the rest. A
 * shared failure budget decides when a failing number joins the ignore list, which is saved as XML
 * next to a per-instance protocol log so it survives restarts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using log4net.Repository;
using Brarovo.Common;
using Brarovo.Data;
using Brarovo.Framework.Common;
using Brarovo.Framework.Xml;
using Brarovo.Integration.RKeeper.Properties;
using Brarovo.IntegrationPlugin;
using Brarovo.StoreHouseInterface;

namespace Brarovo.Integration.RKeeper
{
    class ImportInvoicePlugin : BaseIntegrationPlugin
    {
        private ILog protocolLog;
        private const string DISPLAY_NAME = "Загрузка накладных из StoreHouse";

        private ImportInvoicePluginSettings pluginSettings = new ImportInvoicePluginSettings();
        private FileSystemWatcher folderWatcher;
        private Timer timerWatcher;
        private Dictionary<string, string> supplierMapping;
        private Dictionary<string, string> storeMapping;
        private string protocolDirectory;
        /// <summary>
        /// Nothing in this class puts entries in this dictionary; here it serves only as the lock
        /// that serialises watcher events.
        /// </summary>
        private readonly Dictionary<string, ExternalDocument> invoicesInRms = new Dictionary<string, ExternalDocument>();
        /// <summary>
        /// Pending folder roots, cleared after each timer run; locking this set also guards the
        /// creation and disposal of timerWatcher.
        /// </summary>
        private readonly HashSet<string> importFolders = new HashSet<string>();
        private const string ProtocolDirectoryName = "InvoicesProtocol";
        /// <summary>
        /// The {0} is replaced by the plugin ID, which keeps the ignore files of several instances
        /// apart inside protocolDirectory.
        /// </summary>
        private const string UnprocessedFileName = @"unprocessed-{0}.xml";
        /// <summary>
        /// Document numbers, built by GetDocumentNumber, that are never imported again: loaded at
        /// start, extended when a failure exhausts the budget, and saved after each batch.
        /// </summary>
        private readonly List<string> toIgnore = new List<string>();

        /// <summary>
        /// Quiet period in milliseconds: the timer fires only after this long with no new folder
        /// queued.
        /// </summary>
        private const int ImportWaitingTimeout = 10000;
        /// <summary>
        /// Failure budget shared by all headers, not kept per invoice; it counts down on failing
        /// batches and is reset from settings.
        /// </summary>
        private int errorCount;

        /// <summary>
        /// Reads and writes the toIgnore list as an XML array of strings.
        /// </summary>
        private readonly System.Xml.Serialization.XmlSerializer unprocessedInfoSerializer = new System.Xml.Serialization.XmlSerializer(typeof(List<string>));

        public override string DisplayName
        {
            get { return DISPLAY_NAME; }
        }

        public override BasePluginSettings Settings
        {
            get
            {
                return pluginSettings;
            }
            set
            {
                pluginSettings = (ImportInvoicePluginSettings)value;
            }
        }

        public override void LoadSettings(string settingsXml)
        {
            pluginSettings.Load(settingsXml);
        }

        /// <summary>
        /// Refuses to start when ImportPath is not an existing directory; the error is logged and
        /// rethrown so the start is aborted.
        /// </summary>
        protected override void OnBeforStart()
        {
            try
            {
                if (!Directory.Exists(pluginSettings.ImportPath))
                    throw new BrarovoException("Не настоена директория с накладными");

                ServerHelper.InitBlindClient(false);
                base.OnBeforStart();
                logWrapper.Log.Debug("OnBeforStart finished");
            }
            catch (Exception e)
            {
                logWrapper.Log.Error("OnBeforStart exception", e);
                throw;
            }
        }

        protected override void OnStart()
        {
            base.OnStart();

            Log.Info("StartImportData: " + pluginSettings.StartImportData);
            errorCount = pluginSettings.ErrorCount;

            protocolDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ProtocolDirectoryName);
            Directory.CreateDirectory(protocolDirectory);

            // Must run after protocolDirectory is set, because the ignore-file path is built from
            // it.
            LoadUprocessed();
            Log.Warn("Find unprocessd: " + string.Join(",", toIgnore.ToArray()));

            // Set up before any import can run, since DoImportInvoce writes to protocolLog.
            InitProtocolLog(protocolDirectory, ID);

            // The mappings are parsed only here, so a later change to the settings takes effect at
            // the next start.
            supplierMapping = RKSalesHelper.InitMappingFromString(pluginSettings.SupplierMapping);
            storeMapping = RKSalesHelper.InitMappingFromString(pluginSettings.StoreMapping);

            if (pluginSettings.UseFolderWatching)
            {
                Log.Info("Start watch to " + pluginSettings.ImportPath);
                // Only directory-name changes are watched, including nested ones, so a newly
                // created subfolder triggers a queue while new files alone do not.
                folderWatcher = new FileSystemWatcher(pluginSettings.ImportPath)
                {
                    NotifyFilter = NotifyFilters.DirectoryName,
                    IncludeSubdirectories = true,
                };

                folderWatcher.Created += FolderWatcherChanged;

                folderWatcher.EnableRaisingEvents = true;
            }
        }

        /// <summary>
        /// Queues the whole import root; AddFolderToImport then drops any queued subfolders that
        /// the root contains.
        /// </summary>
        protected override void RunPeriodicalProcess()
        {
            try
            {
                AddFolderToImport(pluginSettings.ImportPath);
            }
            catch (Exception e)
            {
                Log.Error("Exception", e);
                throw;
            }
        }

        /// <summary>
        /// Stops raising watcher events and disposes the timer, so a tick that is still pending
        /// never fires.
        /// </summary>
        protected override void OnStop()
        {
            if (folderWatcher != null)
            {
                folderWatcher.EnableRaisingEvents = false;
                folderWatcher = null;
            }

            if (timerWatcher != null)
            {
                timerWatcher.Dispose();
                timerWatcher = null;
            }

            base.OnStop();
        }

        protected override void RegisterSingletonObjectForUsingThroughIpc(int pluginId)
        {
            RemotingHelper.RegisterSingletonObjectForUsingThroughIpc<ImportInvoicePlugin, IPlugin>(pluginId);
        }

        /// <summary>
        /// Runs on a watcher thread; exceptions are logged and swallowed there. A path that is no
        /// longer a directory when handled is skipped.
        /// </summary>
        private void FolderWatcherChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                lock (invoicesInRms)
                {
                    Log.InfoFormat("folderWatcher_Changed: {0}, {1}", e.ChangeType, e.FullPath);

                    if (!Directory.Exists(e.FullPath))
                    {
                        Log.Debug("skeep: " + e.FullPath);
                        return;
                    }

                    AddFolderToImport(e.FullPath);
                }
            }
            catch (Exception ex)
            {
                Log.Error("folderWatcher_Changed exception in: " + e.FullPath, ex);
            }
        }

        /// <summary>
        /// Containment is tested with IndexOf, which finds the text anywhere in the path. If queued
        /// is C:\in and C:\in\a arrives, the call returns early and the timer is not restarted. If
        /// C:\in\a and C:\in\b are queued and C:\in arrives, both are replaced by C:\in.
        /// </summary>
        private void AddFolderToImport(string path)
        {
            lock (importFolders)
            {
                var remove = new HashSet<string>();
                foreach (var folder in importFolders)
                {
                    if (path.IndexOf(folder) >= 0)
                    {
                        Log.DebugFormat("Path {0} is part of {1}", path, folder);
                        return;
                    }
                    if (folder.IndexOf(path) >= 0)
                    {
                        remove.Add(folder);
                    }
                }

                importFolders.Add(path);
                foreach (var dalete in remove)
                {
                    importFolders.Remove(dalete);
                }

                Log.Info("Folders: " + importFolders.Count());


                // Each accepted folder replaces the pending timer, so a burst of new folders is
                // imported in one batch after the quiet period.
                if (timerWatcher != null)
                {
                    timerWatcher.Dispose();
                    timerWatcher = null;
                }

                // A period of 0 makes this a single callback with no repeats.
                timerWatcher = new Timer(TimerTick, null, ImportWaitingTimeout, 0);
            }
        }

        /// <summary>
        /// Joins the abbreviation, a literal "0" and the id: "AB" with id 15 gives "AB015". The
        /// result is the key checked against existing headers and the ignore list, and it is also
        /// passed to LoadInvoices.
        /// </summary>
        private static string GetDocumentNumber(IInvoiceHeader header)
        {
            return header.AbbrNumber + "0" + header.Id;
        }

        /// <summary>
        /// Holds the importFolders lock for the whole import, so folders queued meanwhile wait and
        /// then restart the timer.
        /// </summary>
        private void TimerTick(object state)
        {
            lock (importFolders)
            {
                if (importFolders.Count == 0)
                {
                    return;
                }

                // GetLock is outside the try block. If it throws after its wait, the finally block
                // does not run and the queued folders are kept.
                LockHelper.GetLock();
                try
                {
                    var rmsDocs = InvoiceHelper.GetRmsHeaders();

                    var toProcess = new List<InvoiceHeader>();
                    foreach (var folder in importFolders)
                    {
                        // Filters by date against StartImportData, then by number, dropping those
                        // already present in rmsDocs or listed in toIgnore.
                        toProcess.AddRange(InvoiceHelper.LoadHeaders(folder)
                            .Where(i => i.DocumentDate >= pluginSettings.StartImportData)
                            .ToList()
                            .Select(h => new { h, number = GetDocumentNumber(h) })
                            .Where(e => !rmsDocs.ContainsKey(e.number) && !toIgnore.Contains(e.number))
                            .Select(e => e.h));
                    }

                    DoImportInvoces(toProcess);
                }
                catch (Exception e)
                {
                    Log.Error("Exception", e);
                }
                finally
                {
                    // Folders are cleared even after a failure, so a failed header is retried only
                    // when its folder is queued again.
                    importFolders.Clear();
                    LockHelper.FreeLock();
                }
            }
        }

        /// <summary>
        /// A batch counts as failed if any header reports failure. With ErrorCount 3, failing
        /// batches take errorCount from 3 to 2 to 1. In the third, each failing header sees 1 and
        /// is ignored; the count then drops to 0 and is reset to 3. A clean batch also resets it.
        /// With ErrorCount 0 the count never reaches 1, so nothing is ignored.
        /// </summary>
        private void DoImportInvoces(ICollection<InvoiceHeader> importTask)
        {
            Log.Info("StoreHouse invoices count: " + importTask.Count);

            var fail = false;
            foreach (var task in importTask)
            {
                var res = DoImportInvoce(task);

                if (res)
                    fail = true;
            }

            if (fail && errorCount > 0)
            {
                errorCount--;
                Log.Info("next errorCount=" + errorCount);
            }


            if (!fail || errorCount == 0)
                errorCount = pluginSettings.ErrorCount;

            SaveUnprocessed();
        }

        /// <summary>
        /// Returns true only for failures other than a lost connection, so an outage neither uses
        /// the budget nor puts numbers on the ignore list.
        /// </summary>
        private bool DoImportInvoce(InvoiceHeader task)
        {
            try
            {
                Log.Info("Load invoice: " + task);
                var invoices = InvoiceHelper.LoadInvoices(task.Directory, GetDocumentNumber, task.Id, supplierMapping, storeMapping);
                Log.Info("Import invoice: " + string.Join(",", invoices.Select(i => i.Number).ToArray()));

                invoices.ForEach(i =>
                {
                    // Adds the DateIncoming setting (09:00:00 by default) to the invoice date
                    // before it is sent.
                    i.Date = i.Date.GetValueOrFakeDefault().Add(pluginSettings.DateIncoming);
                    // CallSync runs each call to completion in turn; an exception stops the
                    // remaining invoices of this header.
                    TransferServiceClientFactory.ImportService.ImportIncomingAndOutcomingInvoice(
                        i,
                        InvoiceHelper.GetCustomerCode(i, pluginSettings.CreateOutgoingForStores, pluginSettings.OutgoingSupplierMapping),
                        pluginSettings.RevenueAccountCode,
                        pluginSettings.WriteoffAccountCode).CallSync();
                });


                Log.Info("imported");
                protocolLog.Info("Imported: " + task);
            }
            catch (BrarovoServiceConnectionException)
            {
                Log.Error("No connetion");
                return false;
            }
            catch (Exception eCommon)
            {
                protocolLog.Error("Import failed, errorCount=" + errorCount);
                protocolLog.Error(task);
                protocolLog.Error("Reason: " + eCommon);

                Log.Error("Import failed, errorCount=" + errorCount, eCommon);

                // The check reads errorCount before DoImportInvoces decrements it for this batch.
                if (errorCount == 1)
                {
                    var number = GetDocumentNumber(task);
                    Log.Info("add to ignore" + number);
                    toIgnore.Add(number);
                }

                NotificationHelper.SendClientNotification(ProblemSeverity.ERROR,
                    string.Format(Resources.ImportInvoiceFailed, task), eCommon);
                return true;
            }
            return false;
        }

        /// <summary>
        /// A missing file leaves toIgnore unchanged, and read errors are only logged. Except keeps
        /// entries that are already present from being duplicated.
        /// </summary>
        private void LoadUprocessed()
        {
            var fileName = Path.Combine(protocolDirectory, string.Format(UnprocessedFileName, ID));
            try
            {
                if (File.Exists(fileName))
                {
                    using (var fs = new FileStream(fileName, FileMode.Open))
                    {
                        using (var streamReader = new StreamReader(fs))
                        {
                            var unprocessedList = (List<string>)unprocessedInfoSerializer.Deserialize(streamReader);
                            toIgnore.AddRange(unprocessedList.Except(toIgnore));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed Load", e);
            }
        }

        /// <summary>
        /// FileMode.Create truncates the file, and the whole list is rewritten after every batch.
        /// </summary>
        private void SaveUnprocessed()
        {
            try
            {
                using (var fs = new FileStream(Path.Combine(protocolDirectory, string.Format(UnprocessedFileName, ID)), FileMode.Create))
                {
                    unprocessedInfoSerializer.Serialize(fs, toIgnore);
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed Save", e);
            }
        }

        /// <summary>
        /// Uses a log4net repository of its own for each id, so protocol lines stay out of the main
        /// log. An existing repository is reset before it is configured, so a restart does not add
        /// a second appender; MinimalLock opens the file only while writing.
        /// </summary>
        private void InitProtocolLog(string path, int id)
        {
            var fileAppender = new FileAppender
            {
                File = Path.Combine(path, $@"protocol-{id}.log"),
                Name = "ProtocolLog",
                LockingModel = new FileAppender.MinimalLock()
            };

            fileAppender.Layout = new PatternLayout("[%d] %5p [%t] (%M@%F:%L) - %m%n");
            fileAppender.ActivateOptions();

            var repositoryName = $"ProtocolLogRepository-{id}";
            var logRepository = LogManager.GetAllRepositories().FirstOrDefault(r => r.Name == repositoryName) ?? LogManager.CreateRepository(repositoryName);
            logRepository.ResetConfiguration();
            BasicConfigurator.Configure(logRepository, fileAppender);

            protocolLog = LogManager.GetLogger(logRepository.Name, "ProtocolLogLog");
        }
    }
}
