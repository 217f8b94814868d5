/*
 * Imports R-Keeper sales and menus into the server. A FileSystemWatcher on the orders folder
 * queues each new session subdirectory in importTasks, keyed by its full path. A one-shot timer
 * then drains the queue through DoImortSales, which reads the files under the LockHelper lock and
 * sends sessions, and sometimes the menu, to the import service. RunPeriodicalProcess rescans the
 * whole orders tree to re-queue sessions the server lacks. A separate watcher on menu .db files
 * triggers a menu-only import, but only while no sales tasks are queued. LoadSettings and
 * OnBeforStart must run before OnStart, which fixes baseDir and starts the watchers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Data;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.XmlSerialization;
using Brarovo.IntegrationPlugin;
using Brarovo.StoreHouseInterface;
using Brarovo.StoreHouseInterface.Menu;
using System.Threading;
using System.IO;
using System.Xml;
using Brarovo.Common;
using System.Text;
using Brarovo.StoreHouseInterface.Sales;

namespace Brarovo.Integration.RKeeper
{
    internal class SalesWatcherPlugin : BaseIntegrationPlugin
    {
        #region Nested types

        /// <summary>
        /// Result of DoImortSales. Success and Error both let SalesTimerTick drop the task, while
        /// NoConection stops the current pass.
        /// </summary>
        internal enum OperationInfo
        {
            Success = 0,
            NoConection,
            Error,
        }

        #endregion

        #region Const

        /// <summary>
        /// Subfolder of the per-host folder used as baseDir when no BackupFolder is configured.
        /// </summary>
        private const string SalesDir = "Sales";
        /// <summary>
        /// Subfolder of baseDir holding the dated menu backups made by CopyMenu.
        /// </summary>
        private const string MenuDir = "Menu";

        #endregion

        #region Fields

        readonly RKSalesHelper rkSalesHelper = new RKSalesHelper();

        private string baseDir;
        private SalesWatcherPluginSettings pluginSettings = new SalesWatcherPluginSettings();
        private SalesWatcherControl settingsControl;
        private FileSystemWatcher salesFolderWatcher;
        private FileSystemWatcher menuFolderWatcher;

        /// <summary>
        /// Pending sales imports keyed by FullFolderName, so a second event for the same folder
        /// replaces the earlier task. Every access happens inside lock(importTasks), and
        /// MenuTimerTick uses the same lock to check for pending sales.
        /// </summary>
        private readonly Dictionary<string, ImportTaskInfo> importTasks = new Dictionary<string, ImportTaskInfo>();
        /// <summary>
        /// One-shot timer (period 0) that is recreated on every AddTaskToImport. Each new event
        /// therefore pushes the next SalesTimerTick back.
        /// </summary>
        private Timer salesTimer;
        private Timer menuTimer;
        /// <summary>
        /// True when FolderToDepartment is configured; passed to RmsSessionKey when fetching and
        /// building session keys.
        /// </summary>
        private bool isChain;

        /// <summary>
        /// Starts one hour in the past so the first RunPeriodicalProcess call passes its 10-minute
        /// throttle.
        /// </summary>
        private DateTime lastProcessed = DateTime.Now.AddHours(-1);

        #endregion

        #region Public methods and operators
        public override BasePluginSettings Settings
        {
            get
            {
                return pluginSettings;
            }
            set
            {
                this.pluginSettings = (SalesWatcherPluginSettings)value;
            }
        }

        public override string DisplayName
        {
            get
            {
                return Properties.Resources.SalesWatcherDisplayName;
            }
        }

        #endregion

        #region methods

        /// <summary>
        /// Runs at most once every 10 minutes. It compares every directory under OrdersPath with
        /// the session documents already on the server and queues the missing ones without forcing.
        /// Any exception is logged and swallowed.
        /// </summary>
        protected override void RunPeriodicalProcess()
        {
            try
            {
                if ((DateTime.Now - lastProcessed).TotalMinutes < 10)
                {
                    Log.Info("Skip");
                    return;
                }
                Log.Info("RunPeriodicalProcess");
                lastProcessed = DateTime.Now;
                // Fetched once per scan; keys built by RmsSessionKey.Create are checked against it
                // below.
                var currentDocuments =
                    RmsSessionKey.GetDocumentHeaders(isChain);
                LockHelper.GetLock();
                Log.Debug("currentDocuments: " + currentDocuments.Count);
                var ordersPath = pluginSettings.OrdersPath;
                var notImportedSales = new List<ImportTaskInfo>();
                // Recursive listing, so nested folders are also candidates; folders whose name
                // does not parse are skipped.
                var sessionDirs = Directory.GetDirectories(ordersPath, "*", SearchOption.AllDirectories);
                foreach (var sessionDir in sessionDirs)
                {
                    // Strips the root and one separator to get the relative name, as the watcher
                    // reports it. For example, OrdersPath C:\Orders and folder C:\Orders\A\B give
                    // "A\B".
                    var saleInfo = rkSalesHelper.ParseDirectoryName(sessionDir.Substring(ordersPath.Length + 1, sessionDir.Length - ordersPath.Length - 1), sessionDir);
                    if(saleInfo == null)
                        continue;
                    if (IsSkeep(saleInfo.SalesDate))
                        continue;
                    // Only the header is loaded, and the first session alone identifies the folder
                    // on the server.
                    var sessions =
                        new RKSalesLoader(sessionDir, saleInfo.DepartmentId, saleInfo.ConceptiontId, true).LoadHeader(
                            pluginSettings.Reserve);
                    if (sessions.Count == 0)
                        continue;
                    var key = RmsSessionKey.Create(sessions[0], saleInfo, isChain);
                    if (currentDocuments.ContainsKey(key))
                        continue;
                    Log.Debug("Add: " + sessionDir);
                    // Forse is false, so DoImortSales repeats its own duplicate check against the
                    // server documents.
                    notImportedSales.Add(new ImportTaskInfo(saleInfo, sessionDir, false));
                }
                Log.Info("Find not imported sales: " + notImportedSales.Count);
                if (notImportedSales.Count > 0)
                {
                    // Tasks are spaced 10 seconds apart in ImportTime, and the timer fires 10
                    // seconds after this call.
                    AddTaskToImport(notImportedSales, 10);
                }
            }
            catch (Exception e)
            {
                Log.Error("RunPeriodicalProcess exception", e);
            }
            finally
            {
                LockHelper.FreeLock();
            }
        }

        public override void LoadSettings(string settingsXml)
        {
            pluginSettings.Load(settingsXml);
        }

        /// <summary>
        /// Validates configuration before the base start runs. A missing orders directory, or a
        /// missing menu directory when ImportMenu is set, throws BrarovoException. The exception is
        /// logged and rethrown, so start aborts.
        /// </summary>
        protected override void OnBeforStart()
        {
            try
            {
                Log.Info("OnBeforStart");
                if (!Directory.Exists(pluginSettings.OrdersPath))
                {
                    Log.Error("Failed find oldres directory: " + pluginSettings.OrdersPath);
                    throw new BrarovoException("Не настоена директория с продажами");
                }
                if (pluginSettings.ImportMenu && !Directory.Exists(pluginSettings.MenuPath))
                {
                    Log.Error("Failed find menu directory: " + pluginSettings.MenuPath);
                    throw new BrarovoException("Не настоена директория с меню");
                }
                // The helper is initialised only when a mask is set; otherwise it parses folder
                // names with whatever state it already has.
                if (!string.IsNullOrEmpty(pluginSettings.SalesMask))
                {
                    rkSalesHelper.Init(pluginSettings.SalesMask, pluginSettings.FolderToDepartment,
                        pluginSettings.FolderToConception);
                }

                isChain = !string.IsNullOrEmpty(pluginSettings.FolderToDepartment);
                Log.Error("isChain: " + isChain);
                // Reached only after all checks pass, so base.OnBeforStart never runs on a bad
                // configuration.
                ServerHelper.InitBlindClient(restPasswordAuthCheck: false);
                base.OnBeforStart();
            }
            catch (Exception e)
            {
                Log.Error("OnBeforStart exception", e);
                throw;
            }
        }

        protected override void OnStart()
        {
            base.OnStart();
            try
            {
                if (string.IsNullOrEmpty(pluginSettings.BackupFolder))
                {
                    var uri = new Uri(pluginSettings.ServerAddress);
                    baseDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, uri.Host);
                    if (!Directory.Exists(baseDir))
                    {
                        Directory.CreateDirectory(baseDir);
                    }
                    baseDir = Path.Combine(baseDir, SalesDir);
                }
                else
                {
                    baseDir = pluginSettings.BackupFolder;
                }
                if (!Directory.Exists(baseDir))
                {
                    Directory.CreateDirectory(baseDir);
                }
                StartWatching();
            }
            catch (Exception e)
            {
                NotificationHelper.SendClientNotification(ProblemSeverity.FATAL, "Ошибка запуска SalesWatcher", e);
                throw;
            }
        }

        /// <summary>
        /// The sales watcher reports only directory-name changes in all subfolders, and only
        /// Created is handled. The menu watcher runs only when ImportMenu is set and
        /// LoadMenuOnlyInSales is not, and watches top-level *.db files. Errors are only logged, so
        /// the plugin keeps running without watchers.
        /// </summary>
        private void StartWatching()
        {
            try
            {
                Log.Info("Start watch sales folder in " + pluginSettings.OrdersPath);
                // init FileSystemWatcher object
                salesFolderWatcher = new FileSystemWatcher(pluginSettings.OrdersPath)
                {
                    NotifyFilter = NotifyFilters.DirectoryName,
                    IncludeSubdirectories = true
                };

                // add event handlers
                salesFolderWatcher.Created += SalesFolderWatcherCreated;
                salesFolderWatcher.EnableRaisingEvents = true;

                if (pluginSettings.ImportMenu && !pluginSettings.LoadMenuOnlyInSales)
                {
                    Log.Info("Start watch menu folder in " + pluginSettings.MenuPath);
                    menuFolderWatcher = new FileSystemWatcher(pluginSettings.MenuPath, "*.db")
                    {
                        NotifyFilter =
                            NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.LastAccess,
                        IncludeSubdirectories = false
                    };

                    // add event handlers
                    menuFolderWatcher.Changed += MenuFolderWatcherChanged;
                    menuFolderWatcher.EnableRaisingEvents = true;
                }
            }
            catch (Exception e)
            {
                Log.Error("StartWatching exception", e);
            }
        }

        /// <summary>
        /// Disables watcher events before disposing the timers, so no new task or timer can be
        /// started by a late event. References are cleared so a later start builds fresh objects.
        /// </summary>
        protected override void OnStop()
        {
            if (salesFolderWatcher != null)
            {
                salesFolderWatcher.EnableRaisingEvents = false;
                salesFolderWatcher = null;
            }
            if (menuFolderWatcher != null)
            {
                menuFolderWatcher.EnableRaisingEvents = false;
                menuFolderWatcher = null;
            }
            if (salesTimer != null)
            {
                salesTimer.Dispose();
                salesTimer = null;
            }
            if (menuTimer != null)
            {
                menuTimer.Dispose();
                menuTimer = null;
            }
            base.OnStop();
        }

        /// <summary>
        /// Creates the control once and reuses it; only its type is returned.
        /// </summary>
        public override Type GetControlPanelType()
        {
            if (settingsControl == null)
            {
                settingsControl = new SalesWatcherControl();
            }
            return settingsControl.GetType();
        }

        protected override void RegisterSingletonObjectForUsingThroughIpc(int pluginId)
        {
            RemotingHelper.RegisterSingletonObjectForUsingThroughIpc<SalesWatcherPlugin, IPlugin>(pluginId);
        }

        /// <summary>
        /// Handles a new session folder. e.Name is relative to the watched folder, matching the
        /// name RunPeriodicalProcess builds. The task is forced, so it is imported even if the
        /// server already has the session. Dates before StartExportDate are dropped, the same rule
        /// IsSkeep applies.
        /// </summary>
        private void SalesFolderWatcherCreated(object sender, FileSystemEventArgs e)
        {
            Log.Info("SalesFolderWatcherCreated: " + e.Name);
            try
            {
                var saleInfo = rkSalesHelper.ParseDirectoryName(e.Name, e.FullPath);
                if(saleInfo == null)
                {
                    Log.Info("Failed parse directory name");
                    return;
                }
                var importInfo = new ImportTaskInfo(saleInfo, e.FullPath, true);
                Log.Info("saleInfo=" + importInfo);
                if (importInfo.SalesDate.HasValue && importInfo.SalesDate.Value  < pluginSettings.StartExportDate)
                {
                    Log.Info("Sales "+ importInfo.SalesDate.Value + " are skeeped, stertExportDate=" + pluginSettings.StartExportDate);
                    return;
                }
                AddTaskToImport(new List<ImportTaskInfo>() {importInfo}, pluginSettings.TimoutToImportInSec);
            }
            catch (Exception ex)
            {
                NotificationHelper.SendClientNotification(ProblemSeverity.ERROR,
                    "Внутренняя ошибка SalesWatcher", ex);
            }
        }

        /// <summary>
        /// Stamps and queues tasks, then restarts the sales timer, all under the lock, so
        /// concurrent events cannot leave two timers running. When TimoutToImportInSec &gt; 0, each
        /// task's ImportTime is spaced by timeoutInSec. For three tasks at 12:00:00 with 10 s, they
        /// get 12:00:00, 12:00:10 and 12:00:20; the logged time is the already-advanced value.
        /// </summary>
        private void AddTaskToImport(IEnumerable<ImportTaskInfo> saleInfos, int timeoutInSec)
        {

            lock (importTasks)
            {
                var importTime = DateTime.Now;
                foreach (var saleInfo in saleInfos)
                {
                    saleInfo.ImportTime = importTime;
                    if (pluginSettings.TimoutToImportInSec > 0)
                    {
                        importTime = importTime.AddSeconds(timeoutInSec);
                    }
                    // An existing entry for the same folder is overwritten, so the newest task,
                    // including its Forse flag, wins.
                    if (!importTasks.ContainsKey(saleInfo.FullFolderName))
                    {
                        Log.InfoFormat("Set task to import: {0}, {1}", importTime, saleInfo);
                        importTasks.Add(saleInfo.FullFolderName, saleInfo);
                    }
                    else
                    {
                        var oldSaleInfo = importTasks[saleInfo.FullFolderName];
                        Log.InfoFormat("Set task to import: {0}, from {1}, {2}", importTime, oldSaleInfo, saleInfo);
                        importTasks[saleInfo.FullFolderName] = saleInfo;
                    }
                }
                if (salesTimer != null)
                {
                    salesTimer.Dispose();
                    salesTimer = null;
                }
                // Fires once after timeoutInSec seconds; SalesTimerTick re-arms it if tasks
                // remain.
                salesTimer = new Timer(SalesTimerTick, null, timeoutInSec * 1000, 0);
            }
        }

        /// <summary>
        /// Drains the queue while holding the lock for the whole pass, so watcher events wait until
        /// it ends. Server headers are fetched once and shared by all tasks. Success and Error
        /// tasks are removed. On NoConection that task is removed and the loop stops, leaving the
        /// tasks after it. If tasks remain, the timer is re-armed with TimoutToImportInSec.
        /// </summary>
        private void SalesTimerTick(object state)
        {
            lock (importTasks)
            {
                try
                {
                    Log.InfoFormat("Start import {0}", importTasks.Count);
                    var currentDocuments =
                        TransferServiceClientFactory.ExportService.GetAllDocumentHeaders(
                            new HashSet<ExternalDocumentType>(){ExternalDocumentType.PROFIT_TAKING_DOCUMENT}, true).CallSync().Cast<ExternalProfitTaking>();
                    var keySalesToRemove = new List<string>();
                    
                    // Dictionary order decides which tasks run before a NoConection stop.
                    foreach (var importTask in importTasks)
                    {
                        if (DoImortSales(importTask.Value, currentDocuments) == OperationInfo.NoConection)
                        {
                            // The break is required: changing the dictionary during enumeration
                            // makes the next iteration throw.
                            importTasks.Remove(importTask.Key);
                            break;
                        }
                        keySalesToRemove.Add(importTask.Key);
                    }
                    if (keySalesToRemove.Count > 0)
                    {
                        foreach (var saleIdToRemove in keySalesToRemove)
                        {
                            importTasks.Remove(saleIdToRemove);
                        }
                    }
                    if (importTasks.Count > 0)
                    {
                        if (salesTimer != null)
                        {
                            salesTimer.Dispose();
                            salesTimer = null;
                        }
                        salesTimer = new Timer(SalesTimerTick, null, pluginSettings.TimoutToImportInSec * 1000, 0);
                    }
                    Log.InfoFormat("Import finished: {0}, hold: {1}", keySalesToRemove.Count, importTasks.Count);
                }
                catch (Exception e)
                {
                    Log.Error("Catch exception", e);
                    // A lost connection is only logged; other errors notify the client when
                    // SendError is set. If the header fetch throws, no task is removed and the
                    // timer is not re-armed here.
                    if (!(e is BrarovoServiceConnectionException) ||
                        ((BrarovoServiceConnectionException) e).Result != ConnectionResult.CONNECTION_IS_LOST)
                    {
                        if (pluginSettings.SendError)
                        {
                            NotificationHelper.SendClientNotification(ProblemSeverity.ERROR,
                                "Произошла ошибка при импорте продаж из R-Keeper", e);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A null date is never skipped; a date equal to StartExportDate is kept, and only earlier
        /// dates are skipped.
        /// </summary>
        private bool IsSkeep(DateTime? salesDate)
        {
            return salesDate.HasValue && salesDate.Value < pluginSettings.StartExportDate;
        }

        /// <summary>
        /// Imports one session folder. Sales files and the menu are read under LockHelper, and the
        /// lock is released before any service call. Unless forced, a session already on the server
        /// is skipped when its conception, session number and cash register number match the first
        /// loaded session. With a menu, the menu is sent first; with LoadMenuOnlyInSales the
        /// sessions go along with it and the method returns. Otherwise menu-based replaces run
        /// before the sales import.
        /// </summary>
        private OperationInfo DoImortSales(ImportTaskInfo importTaskInfo, IEnumerable<Data.ExternalProfitTaking> currentDocuments)
        {
            Log.Info("DoImortSales: " + importTaskInfo);
            try
            {
                if (IsSkeep(importTaskInfo.SalesDate))
                {
                    Log.Info("Sales " + importTaskInfo.SalesDate + " are skeeped, stertExportDate=" + pluginSettings.StartExportDate);
                    return OperationInfo.Success;
                }
                RkMenu menu = null;
                List<ExternalCafeSession> sessions;
                try
                {
                    LockHelper.GetLock();
                    sessions = ImportFromRKeeper.LoadSales(importTaskInfo.FullFolderName, importTaskInfo.DepartmentId,
                        pluginSettings.Reserve, pluginSettings.ImportDeletedSales);

                    // An empty folder counts as Success, so the task is removed and not retried.
                    if (sessions.Count == 0)
                        return OperationInfo.Success;

                    if (!importTaskInfo.Forse && 
                        currentDocuments.FirstOrDefault(
                            i =>
                                i.ConceptionCode == importTaskInfo.ConceptiontId &&
                                i.SessionNumber == sessions[0].SessionNumber &&
                                i.CashRegisterNumber == sessions[0].CashRegisterNumber) != null)
                    {
                        Log.InfoFormat("Skeep sale, date: {0}, session: {1}, conceprion: {2}, regNumber: {3}", sessions[0].OperDay.ToDateTime(), sessions[0].SessionNumber, importTaskInfo.ConceptiontId, sessions[0].CashRegisterNumber);
                        return OperationInfo.Success;
                    }
                    // Every session is tagged with the folder's conception, which the server
                    // import then sees.
                    sessions.ForEach(s => s.ConceptionCode = importTaskInfo.ConceptiontId);

                    // Backup and menu load both need MenuPath; if it is missing, sales still
                    // import without the menu.
                    if (Directory.Exists(pluginSettings.MenuPath))
                    {
                        if (pluginSettings.BackupMenu)
                        {
                            CopyMenu();
                        }

                        if (pluginSettings.ImportMenu)
                        {
                            Log.Info("ImportMenu");
                            menu = LoadMenu();
                        }
                    }
                    else if (pluginSettings.ImportMenu)
                    {
                        Log.Error("Failed find path: " + pluginSettings.MenuPath);
                    }
                }
                finally
                {
                    LockHelper.FreeLock();
                }

                //dinamic replaces only if exists menu
                if (menu != null)
                {
                    var restMenu = MenuAdapter.Convert(menu);
                    restMenu.LoadCookingPlaceFromMenu = pluginSettings.LoadCookingPlaceFromMenu;
                    restMenu.DefaultCookingPlaceTypeName = pluginSettings.DefaultCookingPlaceName;
                    restMenu.LoadDeleted = pluginSettings.ImportDeletedMenu;
                    restMenu.Conception = importTaskInfo.ConceptiontId;
                    SaveToXml(restMenu);
                    SaveToXml(sessions);
                    TransferServiceClientFactory.ImportService.ImportRKeeperMenuAndSales(restMenu,
                        pluginSettings.LoadMenuOnlyInSales ? sessions : null, true).CallSync();
                    if (pluginSettings.LoadMenuOnlyInSales)
                    {
                        return OperationInfo.Success;
                    }
                    // Changes the sessions based on the loaded menu before they are sent in the
                    // sales import below.
                    StoreHouseInterface.RkMenuImportHelper.ProcessReplaces(menu, sessions);
                }
                TransferServiceClientFactory.ImportService.ImportExternalSalesDataWithMappings(sessions, false, true).CallSync();
                Log.Info("Sales imported");
                return OperationInfo.Success;
            }
            catch (Exception e)
            {
                // A lost connection is returned without logging or notification, which lets
                // SalesTimerTick stop its pass.
                if (e is BrarovoServiceConnectionException &&
                    ((BrarovoServiceConnectionException)e).Result == ConnectionResult.CONNECTION_IS_LOST)
                {
                    return OperationInfo.NoConection;
                }
                Log.Error("Exception", e);
                if (pluginSettings.SendError)
                {
                    NotificationHelper.SendClientNotification(ProblemSeverity.ERROR,
                        "Произошла ошибка при импорте продаж из R-Keeper: " + importTaskInfo, e);
                }
            }
            return OperationInfo.Error;
        }

        /// <summary>
        /// Writes one file per session, named by the operating day's culture-dependent short date.
        /// Sessions from the same day share a name, so the last one written remains.
        /// </summary>
        private void SaveToXml(IEnumerable<ExternalCafeSession> sessions)
        {
            if (!pluginSettings.SaveToXml)
                return;

            foreach (var session in sessions)
            {
                var fileName = string.Format("Sale-{0}.xml", session.OperDay.ToDateTime().ToShortDateString());
                SaveToXml(Path.Combine(baseDir, fileName), session);
            }
        }

        private void SaveToXml(Data.RKeeperMenu menu)
        {
            if (!pluginSettings.SaveToXml)
                return;
            // Names the file with the current local time, replacing ':' so the time can appear in
            // a Windows file name.
            SaveToXml(Path.Combine(baseDir, string.Format("Menu-{0}.xml", DateTime.Now.ToString().Replace(":", "."))), menu);
        }

        /// <summary>
        /// Deletes any existing file first; File.Delete does not throw when the file is absent.
        /// CheckCharacters is off, so characters invalid in XML are written as-is. The root element
        /// takes the object's runtime type name.
        /// </summary>
        private static void SaveToXml(string path, object obj)
        {
            Log.InfoFormat("SaveToXml: {0}", path);
            File.Delete(path);
            var settings = new XmlWriterSettings
                           {
                               Indent = true,
                               CheckCharacters = false,
                               OmitXmlDeclaration = true,
                           };
            using (var sw = File.CreateText(path))
            using (var writer = XmlWriter.Create(sw, settings))
                Serializer.SerializeToDocument(obj, writer, obj.GetType().Name);
        }

        /// <summary>
        /// Both callers hold the LockHelper lock while this reads the menu databases. KitRoleItem
        /// is loaded only when cooking places come from the menu.
        /// </summary>
        private RkMenu LoadMenu()
        {
            var menuFolder = pluginSettings.MenuPath;
            List<RKDbType> rkDbTypes;
            if (!pluginSettings.LoadCookingPlaceFromMenu)
            {
                rkDbTypes = new List<RKDbType>
                {
                    RKDbType.Item, 
                    RKDbType.CookingStation,
                    RKDbType.MenuGroup,
                };
            }
            else
            {
                rkDbTypes = new List<RKDbType>
                {
                    RKDbType.Item,
                    RKDbType.KitRoleItem,
                    RKDbType.CookingStation,
                    RKDbType.MenuGroup,
                };                        
            }
            
            return RkMenu.Load(menuFolder, rkDbTypes, true);
        }

        /// <summary>
        /// Backs up the menu at most once per day: an existing folder named for today means the
        /// copy is already done. Every file named after a resource key is copied, whatever its
        /// extension, into the newly created and therefore empty folder.
        /// </summary>
        private void CopyMenu()
        {
            var backupFolder = Path.Combine(Path.Combine(baseDir, MenuDir), DateTime.Now.ToString("yyyy-MM-dd"));
            if (Directory.Exists(backupFolder))
                return;

            Directory.CreateDirectory(backupFolder);

            foreach (var resource in RKResourcesHelper.GetResourcesList(RKResourcesHelper.GetExtendedMenuList(true)))
            {
                foreach (var file in Directory.GetFiles(pluginSettings.MenuPath, resource.Key + ".*"))
                {
                    var fileInfo = new FileInfo(file);
                    var fileName = fileInfo.Name;
                    File.Copy(file, Path.Combine(backupFolder, fileName));
                }
            }
        }

        /// <summary>
        /// Debounces menu file changes. Each event restarts a one-shot timer with half of
        /// TimoutToImportInSec, so 60 s gives 30 s after the last change.
        /// </summary>
        private void MenuFolderWatcherChanged(object sender, FileSystemEventArgs e)
        {
            Log.Info("MenuFolderWatcherCreated: " + e.Name);
            try
            {
                if (menuTimer != null)
                {
                    menuTimer.Dispose();
                    menuTimer = null;
                }
                menuTimer = new Timer(MenuTimerTick, null, pluginSettings.TimoutToImportInSec * 500, 0);
            }
            catch (Exception ex)
            {
                NotificationHelper.SendClientNotification(ProblemSeverity.ERROR,
                    "Внутренняя ошибка SalesWatcher", ex);
            }
        }

        /// <summary>
        /// Skips the import while sales tasks are queued, because those imports send the menu
        /// themselves. The lock covers only that check, so loading and importing run unlocked. The
        /// converted menu is imported once per distinct conception, with Conception set each time.
        /// </summary>
        private void MenuTimerTick(object state)
        {
            Log.Debug("MenuTimerTick");

            lock (importTasks)
            {
                // Если есть задачи по выгрузке продаж, то грузить меню не стоит, так как оно заново выгрузится вместе с продажами
                if (importTasks.Any())
                {
                    Log.Debug("Skeep import menu: have sales tasks");
                    return;
                }
            }
            var rkMenu = LoadRKeeperMenu();
            if (rkMenu == null)
                return;
            try
            {
                Log.Info("Start import menu");
                rkMenu.LoadCookingPlaceFromMenu = pluginSettings.LoadCookingPlaceFromMenu;
                rkMenu.DefaultCookingPlaceTypeName = pluginSettings.DefaultCookingPlaceName;
                rkMenu.LoadDeleted = false;
                // The HashSet removes duplicate conceptions. If none are known, a single import
                // runs with an empty conception.
                var conceptions = new HashSet<string>(rkSalesHelper.GetConceptions());
                if (conceptions.Count == 0)
                {
                    conceptions.Add(string.Empty);
                }
                foreach (var conception in conceptions)
                {
                    Log.Info("Start import menu for conception: " + conception);
                    rkMenu.Conception = conception;
                    TransferServiceClientFactory.ImportService.ImportRKeeperMenuAndSales(rkMenu, null, false).CallSync();
                    Log.Info("Menu imported");
                }

            }
            catch (Exception e)
            {
                Log.Error("Faild import menu", e);
            }
        }

        /// <summary>
        /// Returns null after logging any load or convert failure. The finally frees the lock on
        /// both paths.
        /// </summary>
        private Data.RKeeperMenu LoadRKeeperMenu()
        {
            try
            {
                LockHelper.GetLock();
                return MenuAdapter.Convert(LoadMenu());
            }
            catch (Exception e)
            {
                Log.Error("Faild load menu", e);
            }
            finally
            {
                LockHelper.FreeLock();
            }
            return null;
        }
        #endregion
    }
}
