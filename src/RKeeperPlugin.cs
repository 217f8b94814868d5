/*
 * Pulls the R-Keeper menu price list from the transfer service and writes it into the cash
 * server's export folder, either on the periodic tick or on demand from the UI. Both paths go
 * through ExportMenu(Pair), which normalizes the menu under a lock and hands it to DoExport.
 * DoExport backs up the current files, removes disk shares over the export folder, runs
 * ExportToStoreHouse, optionally restarts the cash server, then restores the shares and zips the
 * backup. ExportHistory keeps LastExportedDate, which chooses revision or dated requests, and
 * LastRevision. LoadSettings must run first because it binds ExportHistory to the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Brarovo.Common;
using Brarovo.Data;
using Brarovo.Framework.Common;
using Brarovo.IntegrationPlugin;
using Brarovo.Transfer;
using System.IO;
using Brarovo.Framework.Data;
using System.Windows.Forms;
using Brarovo.StoreHouseInterface;

namespace Brarovo.Integration.RKeeper
{
	public class RKeeperPlugin : BaseIntegrationPlugin
	{
		private static readonly LogWrapper logWrapper = new LogWrapper(typeof(RKeeperPlugin));
		private readonly string DISPLAY_NAME = "Выгрузка данных в \"UCS R-Keeper\"";
		private const string DefaultDeapartmentId = "01";
		private RKeeperIntegrationSettings rKeeperSettings = new RKeeperIntegrationSettings();

        public override BasePluginSettings Settings
        {
            get
            {
				return rKeeperSettings;
            }

            // The cast throws InvalidCastException if the host assigns any settings type other
            // than RKeeperIntegrationSettings.
            set
            {
				rKeeperSettings = (RKeeperIntegrationSettings)value;
            }
        }

        public override String DisplayName
        {
            get
            {
                return DISPLAY_NAME;
            }
        }

		/// <summary>
		/// Serializes ExportMenu(Pair), so a UI export and a periodic export never run DoExport at
		/// the same time within this instance.
		/// </summary>
		private object lockObject = new object();
		private SettingsControl settingsControl;
        /// <summary>
        /// Holds the revision that came with the last downloaded menu. ExportMenu(Pair) sets it
        /// just before DoExport, and DoExport copies it into ExportHistory.LastRevision after a
        /// completed export.
        /// </summary>
        private int currentRevision;
        /// <summary>
        /// Holds the host part of the configured server address, which is appended to every
        /// notification key.
        /// </summary>
        private String serverId;

		protected override void RunPeriodicalProcess()
		{
			try
			{
				// A dated export is due once the planned time on the day after the last exported
				// date is reached. Example: LastExportedDate is midnight of day D and
				// DailyExportTimeInMin is 600, so until 10:00 on D+1 only revision updates are
				// fetched, and after that LoadMenuByDate runs. LastExportedDate.Value throws if
				// the date is unset, which is why OnStart sets it first.
				DateTime timeToExport = ExportHistory.Instance.LastExportedDate.Value.AddMinutes(rKeeperSettings.DailyExportTimeInMin).AddDays(1);
				if (DateTime.Now < timeToExport)
				{
					LoadMenuByRevision();
				}
				else
				{
					LoadMenuByDate(ExportHistory.Instance.LastExportedDate.Value);
				}
			}
			catch (Exception ex)
			{
				// Failures are logged and reported but not rethrown. A failed dated export
				// therefore leaves LastExportedDate unchanged and is retried on the next tick.
				logWrapper.Log.Info("RunPeriodicalProcess error:" + ex.Message, ex);
				NotificationHelper.SendClientNotification(ProblemSeverity.ERROR, "Ошибка при экспорте меню для R-Keeper", "ExportMenu" + serverId, ex);
			}
		}

		public override void LoadSettings(string settingsXml)
		{
            Settings.Load(settingsXml);
            ExportHistory.SetServer(((IntegrationSettings)Settings).ServerAddress);
            // new Uri throws for an address that is not an absolute URI, so in that case serverId
            // is never set.
            serverId = new Uri(((IntegrationSettings)Settings).ServerAddress).Host;
        }

        protected override void OnStart()
		{
			base.OnStart();
			// On first start there is no export date yet. Using today's date makes the first dated
			// export fall at the planned time tomorrow, with only revision updates before then.
			if (!ExportHistory.Instance.LastExportedDate.HasValue)
			{
				ExportHistory.Instance.LastExportedDate = DateTime.Now.Date;
				ExportHistory.Save();
			}
		}

		protected override void OnBeforStart()
		{
            ServerHelper.InitBlindClient(false);
            base.OnBeforStart();
		}

		protected override void OnStop()
		{
			ExportHistory.Save();
			base.OnStop();
		}

		public override Type GetControlPanelType()
		{
			// The control instance is created once and kept, and only its type is handed to the
			// host.
			if (settingsControl == null)
			{
				settingsControl = new SettingsControl();
			}
			return settingsControl.GetType();
		}

		protected override void RegisterSingletonObjectForUsingThroughIpc(int pluginId)
		{
			RemotingHelper.RegisterSingletonObjectForUsingThroughIpc<RKeeperPlugin, IPlugin>(pluginId);
		}

		private String BackupCurrentMenu()
        {
			// Each backup goes into a new folder under BackupFolder, named with the current time
			// to the second.
			string backupDir = Path.Combine(rKeeperSettings.BackupFolder, "menu_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));
            logWrapper.Log.InfoFormat("BackupCurrentMenu from {0} to {1}", rKeeperSettings.ExportPath, backupDir);
            
            if (!Directory.Exists(rKeeperSettings.BackupFolder))
            {
                Directory.CreateDirectory(rKeeperSettings.BackupFolder);
            }
            if (!Directory.Exists(rKeeperSettings.ExportPath))
			{
				Directory.CreateDirectory(rKeeperSettings.ExportPath);
			}
			// Only files that belong to the exported resource set are backed up: the short list
			// when ExportMenuOnly is set, otherwise the extended list. Every file whose name is a
			// resource key, with any extension, is copied.
			var resourceList = RKResourcesHelper.GetResourcesList(rKeeperSettings.ExportMenuOnly ? RKResourcesHelper.GetShortMenuList(true) : RKResourcesHelper.GetExtendedMenuList(true));
            Directory.CreateDirectory(backupDir);
			foreach (var fileKeyValue in resourceList)
            {
                foreach (string filePath in Directory.GetFiles(rKeeperSettings.ExportPath, fileKeyValue.Key + ".*"))
                {
                    var copyedFile = new FileInfo(filePath).Name;
                    File.Copy(filePath, Path.Combine(backupDir, copyedFile));
                }                
			}
			return backupDir;
        }

		private void RestoreBackup(String backupDir)
        {
			logWrapper.Log.Info("RestoreBackup from: " + backupDir);
			// Files are copied back over the export folder one at a time. A file that fails to
			// copy is logged, and the remaining files are still restored.
			foreach (string sourcePath in Directory.GetFiles(backupDir))
			{
				String fileName = new FileInfo(sourcePath).Name;
			    try
			    {
                    File.Copy(sourcePath, Path.Combine(rKeeperSettings.ExportPath, fileName), true);
			    }
			    catch (Exception ex)
			    {
			        logWrapper.Log.Info("Failed RestoreBackup in copy file:" + sourcePath, ex);
			    }
			}
			try
			{
				// The restored backup is kept as a zip next to the folder, in the same form that
				// FinishBackup produces.
				ZipHelper.ZipDir(backupDir + ".zip", backupDir);
				Directory.Delete(backupDir, true);
			}
			catch (Exception ex)
			{
				logWrapper.Log.Info("Failed RestoreBackup", ex);
			}
		}
        
		private string FinishBackup(string backupDir)
		{
			string finishBackupDir = backupDir + ".zip";
			try
			{
			    ZipHelper.ZipDir(finishBackupDir, backupDir);
			    Directory.Delete(backupDir, true);
			}
			catch (Exception ex)
		    {
                logWrapper.Log.Info("Failed FinishBackup: " + backupDir, ex);
		    }
		    // The zip path is returned even if zipping or deleting failed, so the history entry
		    // still names the intended archive.
		    return finishBackupDir;
		}

        private void DoExport(ExternalMenu menu)
        {
            if (menu == null)
            {
                logWrapper.Log.Info("Extermal menu is null: skeek exporting");
                return;
            }
            logWrapper.Log.Info("DoExport menu");

            // The backup is taken before any share is removed or any file is written, so
            // RestoreBackup can return the folder to its state before this export.
            var backupDir = BackupCurrentMenu();
            List<Win32Share> disabledShares = DisconectShares();

            try
            {
	            new ExportToStoreHouse().ExportMenu(rKeeperSettings.ExportPath, menu, false, rKeeperSettings.ExportMenuOnly);
            }
            catch (Exception)
            {
                // If the write fails, the previous files and shares are put back and the exception
                // is rethrown. No history is recorded, and the caller sees the error.
                RestoreBackup(backupDir);
	            RestoreShare(disabledShares);
	            throw;
            }

            // The controller is built only when RestartRKAtExport is set. If it cannot be created,
            // the error is reported, the restart step is skipped and the written export stays in
            // place.
            ServerController rkPrinter = null;
	        if (rKeeperSettings.RestartRKAtExport)
            {
                try
                {
	                rkPrinter = new ServerController(rKeeperSettings.RkWorkingDirectory);
                }
                catch (Exception ex)
                {
	                logWrapper.Log.Error("Failed create RkPrinter.ServerController", ex);
					NotificationHelper.SendClientNotification(ProblemSeverity.ERROR, 
						string.Format("Ошибка при остановке кассового сервера {0}", rKeeperSettings.RkWorkingDirectory), "StopRK" + serverId, ex);
                }
            }
	        if(rkPrinter != null)
            {
	            try
	            {
		            // Start is surrounded by two-second pauses. If the start fails, the export
		            // folder is rolled back to the backup only when RestoreAtFailedRKStart is set,
		            // and the export is still recorded below.
		            Thread.Sleep(2000);
		            rkPrinter.Start();
		            Thread.Sleep(2000);
	            }
	            catch (Exception ex)
	            {
		            logWrapper.Log.Error("Failed RkPrinter.ServerController.Start", ex);
					if (rKeeperSettings.RestoreAtFailedRKStart)
		            {
		                RestoreBackup(backupDir);
		            }
					NotificationHelper.SendClientNotification(ProblemSeverity.ERROR, 
						string.Format("Ошибка при запуске кассового сервера {0}", rKeeperSettings.RkWorkingDirectory), "StartRK" + serverId, ex);
	            }
            }
            // Shares are restored whether or not a restart happened. The backup is then archived
            // and the export is logged in history with the revision reached.
            RestoreShare(disabledShares);
            var finishBackupDir = FinishBackup(backupDir);

			// ExportHistory is not saved here. LoadMenuByDate and LoadMenuByRevision save it,
			// while a UI export is persisted only by a later save, such as in OnStop.
			ExportHistory.Instance.Items.Add(new ExportItem(finishBackupDir, DateTime.Now));
			ExportHistory.Instance.LastRevision = currentRevision;
            logWrapper.Log.Info("Menu exported");
        }

        public string ExportMenu()
        {
            try
            {
                logWrapper.Log.Info("ExportMenu from UI");
                var transferMenu = CreateRequestMenu(false, rKeeperSettings.ExportMenuOnly);
				// A UI export asks for the price list from DateTime.MinValue, skips the
				// planned-time shift and leaves LastExportedDate untouched.
				var request = TransferServiceClientFactory.ExportService.ExportPriceListByDate(DateTime.MinValue, transferMenu);
                var res = request.CallSync();
                if (res != null) ExportMenu(res);
            }
            catch (Exception ex)
            {
                // Returns the exception text for the UI to show. It returns null when the export
                // succeeds or the service returns nothing.
                return ex.ToString();
            }
            return null;
        }

        private ExternalMenu CreateRequestMenu(bool useExportTime, bool menuOnly)
        {
            var requestMenu = new ExternalMenu
            {
                DateFrom = DateTime.Now.Date,
                ClientType = MappingConst.R_KEEPER_TRANSFER_TYPE.Name,
                IdAsExternalKey = true,
			    ConceptionCode = rKeeperSettings.ConceptionCode
		    };
            requestMenu.SetExportForRK(menuOnly);

            // Before the planned time of day, the request starts from yesterday. Example: with 600
            // minutes, at 09:30 (570) DateFrom becomes the previous date, while at 10:00 (600) it
            // stays today.
            if (useExportTime && DateTime.Now.TimeOfDay.TotalMinutes < rKeeperSettings.DailyExportTimeInMin)
            {
                requestMenu.DateFrom = requestMenu.DateFrom.GetValueOrFakeDefault().AddDays(-1);
            }

            return requestMenu;
        }

        private void LoadMenuByDate(DateTime lastExportedDate)
        {
            var requestMenu = CreateRequestMenu(true, rKeeperSettings.ExportMenuOnly);
			logWrapper.Log.Info(string.Format("LoadMenuByDate, from {0}, to {1}", lastExportedDate, requestMenu.DateFrom.GetValueOrFakeDefault()));
			var request = TransferServiceClientFactory.ExportService.ExportPriceListByDate(lastExportedDate, requestMenu);
			var res = request.CallSync();
			if(res!=null) ExportMenu(res);

			// The new LastExportedDate is DateFrom, even when the service returned nothing. After
			// a run at 10:05 on D+1 with a 600-minute plan, the next dated export is therefore due
			// at 10:00 on D+2.
			ExportHistory.Instance.LastExportedDate = requestMenu.DateFrom.GetValueOrFakeDefault();
			ExportHistory.Save();
		}

		private void LoadMenuByRevision()
		{
		    var requestMenu = CreateRequestMenu(true, rKeeperSettings.ExportMenuOnly);
			logWrapper.Log.Info(string.Format("LoadMenuByRevision, revision {0}, to {1}", ExportHistory.Instance.LastRevision, requestMenu.DateFrom.GetValueOrFakeDefault()));
			var request = TransferServiceClientFactory.ExportService.ExportPriceListByRevision(ExportHistory.Instance.LastRevision, requestMenu);
			var res = request.CallSync();
		    // History is saved only when a menu came back, and LastRevision changes only inside
		    // DoExport.
		    if (res != null)
		    {
		        ExportMenu(res);
		        ExportHistory.Save();
		    }
		}
        
        private void ExportMenu(Pair res)
        {
            lock (lockObject)
            {    
                // First carries the menu and Second the revision it corresponds to.
                var menu = res.First as ExternalMenu;
                if (menu == null)
                {
                    logWrapper.Log.Error("Downloaded menu is null");
                    return;
                }
                // Items and groups are sorted by Id before export. Every item is marked as
                // included in the menu unless its type is the modifier type.
                menu.MenuItems.Sort((p1,p2) => p1.Id.CompareTo(p2.Id));
                menu.MenuItems.ForEach(p=>p.IncludedInMenu = !p.Type.Equals(MappingConst.EXTERNAL_MENU_ITEM_TYPE_MODIFIER.Id));
                menu.MenuGroups.Sort((p1, p2) => p1.Id.CompareTo(p2.Id));
				
				// A menu without a department gets department "01" so the export can go ahead; the
				// problem is only logged.
				if (String.IsNullOrEmpty(menu.DepartmentId))
                {
                    logWrapper.Log.Error("Department id not setted!!!");
                    menu.DepartmentId = DefaultDeapartmentId;
                }

			    // Convert.ToInt32 throws if Second cannot be converted, which happens before any
			    // file is touched.
			    currentRevision = Convert.ToInt32(res.Second);
                logWrapper.Log.Info("Menu loaded sucessfully, to revision" + currentRevision);
                try
                {
                    // LockHelper's lock is held for the whole of DoExport and released in finally,
                    // even when DoExport rethrows.
                    LockHelper.GetLock();
                    DoExport(menu);
                }
                finally
                {
                    LockHelper.FreeLock();
                }
            }
        }

		private List<Win32Share> DisconectShares()
		{
			List<Win32Share> result = new List<Win32Share>();
			var error = new StringBuilder();
			// Shares are removed only when RestartShare is set. Otherwise an empty list is
			// returned, and RestoreShare does nothing.
			if (rKeeperSettings.RestartShare)
			{
				logWrapper.Log.Info("DisconectShares");
				List<Win32Share> shares = Win32Share.GetAllShares();
				foreach (Win32Share share in shares)
				{
					if (share.Type == Win32Share.ShareType.Disk)
					{
						logWrapper.Log.DebugFormat("Find share: {0} at {1}", share.Name, share.Path);
						// A disk share is removed when the export path starts with the share's
						// path, compared case-insensitively. For example, a share at C:\RK6 covers
						// the default export path c:\RK6\DB.
						if(rKeeperSettings.ExportPath.ToLower().StartsWith(share.Path.ToLower()))
						{
							logWrapper.Log.Info("Disconect share at " + share.Path);
							Win32Share.MethodStatus status = share.Delete();
							logWrapper.Log.Info("Result: " + status);
							if (status == Win32Share.MethodStatus.Success)
							{
								// Only shares that were removed successfully are returned, so
								// RestoreShare recreates exactly those. Failures are gathered into
								// one warning notification.
								result.Add(share);
							}
							else
							{
								error.AppendLine(String.Format("Filed to Disconect share at {0}, error: {1}", share.Path, status));
							}
						}
					}
				}
			}
			string errorStr = error.ToString();
			if(!String.IsNullOrEmpty(errorStr))
			{
				NotificationHelper.SendClientNotification(ProblemSeverity.WARNING, errorStr, "DisconectShares" + serverId);
			}
			return result;
		}

		private void RestoreShare(IEnumerable<Win32Share> shares)
		{
			logWrapper.Log.Debug("RestoreShare");
			var error = new StringBuilder();
			foreach (Win32Share share in shares)
			{
				logWrapper.Log.Info("Restore share at " + share.Path);
				// Each share is recreated with the path, name, type, MaximumAllowed and
				// description captured when it was removed. All failures are sent together as one
				// error notification.
				Win32Share.MethodStatus status = Win32Share.Create(share.Path, share.Name, share.Type, share.MaximumAllowed, share.Description);
				logWrapper.Log.Info("Result: " + status);
				if (status != Win32Share.MethodStatus.Success)
				{
					error.AppendLine(String.Format("Filed to restore share at {0}, error: {1}", share.Path, status));
				}
			}
			string errorStr = error.ToString();
			if (!String.IsNullOrEmpty(errorStr))
			{
				NotificationHelper.SendClientNotification(ProblemSeverity.ERROR, errorStr, "RestoreShare" + serverId);
			}
		}
	}
}
