/*
 * Holds the R-Keeper export options shown in a property grid, and moves them to and from the
 * "rkeeper" child element of the plugin settings XML. Load and Save first let the base
 * IntegrationSettings handle its own part. They then require that child node to exist and throw
 * BrarovoException if it is missing; Save never creates it. Load fills each property from an
 * attribute, with the second argument of GetAttrValue as the fallback value. Save writes every
 * property back as a string, so booleans are stored as "True" or "False".
 */
using System.Xml;
using System.ComponentModel;
using Brarovo.IntegrationPlugin;
using Brarovo.Framework.Xml;
using Brarovo.Framework.Common;

namespace Brarovo.Integration.RKeeper
{
	[System.Serializable]
	class RKeeperIntegrationSettings : IntegrationSettings
	{
		#region [ Captions ]

		/// <summary>
		/// These category names group the options below in the property grid. DailyExportTimeInMin
		/// is the only option filed under the time category, and no property here uses the revision
		/// category.
		/// </summary>
		public const string CAPTION_CATEGORY_BASE = "Общие настройки выгрузки в R-Keeper";
		public const string CAPTION_CATEGORY_TIME = "Настройки выгрузки в R-Keeper по времени";
		public const string CAPTION_CATEGORY_REVISION = "Настройки выгрузки в R-Keeper по обновлению";

		#endregion [ Captions ]

		/// <summary>
		/// These are the element and attribute names in the settings XML. Load and Save must use
		/// the same constant for each property, or saved values will not be read back.
		/// </summary>
		private const string RKEEPER_SETTINGS = "rkeeper";
		private const string EXPORT_MENU_ONLY = "exportMenuOnly";
		private const string EXPORT_PATH = "exportPath";
        private const string BACKUP_PATH = "backupFolder";
		private const string EXPORT_DAILY_EXPORT_TIME = "dailyExportTimeInMin";
        private const string RK_WORKING_DIRECTORY = "rkWorkingDirectory";
		private const string RESTORE_AT_FAILED_RK_START = "restoreAtFailedRKStart";
		private const string RESTART_RK_AT_EXPORT = "restartRKAtExport";
		private const string RESTART_SHARE = "restartShare";
		private const string CONCEPTION_CODE = "conceptionCode";

		#region [ Options ]

		[DisplayName("Путь выгрузки данных"), Description("Директория, в которую будут выгружаться меню для R-Keeper"), Category(CAPTION_CATEGORY_BASE)]
		public string ExportPath { get; set; }
		
		[DisplayName("Выгружать только меню"), Description("Выгружать только меню (не выгружать типы оплат)"), Category(CAPTION_CATEGORY_BASE)]
		public bool ExportMenuOnly { get; set; }

		[DisplayName("Путь для бэкапа"), Description("Директория, в которую будут сохранятся предыдущие меню"), Category(CAPTION_CATEGORY_BASE)]
        public string BackupFolder { get; set; }

		[DisplayName("Рабочая директория кассового сервера"), Description("Рабочая директория кассового сервера"), Category(CAPTION_CATEGORY_BASE)]
        public string RkWorkingDirectory { get; set; }

		[DisplayName("Перегружать кассовый сервер после выгрузки меню"), Description("Перегружать кассовый сервер после выгрузки меню"), Category(CAPTION_CATEGORY_BASE)]
		public bool RestartRKAtExport { get; set; }

		[DisplayName("Востанавливать выгрузку, при неудачном старте RK"), Description("Востанавливать выгрузку, при неудачном старте кассового сервера"), Category(CAPTION_CATEGORY_BASE)]
		public bool RestoreAtFailedRKStart { get; set; }

		/// <summary>
		/// This is minutes after midnight, so the default 600 means 10:00. RKeeperPlugin compares
		/// it with the current time of day to decide which day a menu request starts from and when
		/// a dated export is due.
		/// </summary>
		[DisplayName("Плановое время выгрузки меню"), Description("Плановое время, в течении дня, когда будут выгружаться новое меню, при его изменении (в минутах)"), Category(CAPTION_CATEGORY_TIME)]
        public int DailyExportTimeInMin { get; set; }

		[DisplayName("Выключать Sharing"), Description("Выключать Sharing при выгрузке меню"), Category(CAPTION_CATEGORY_BASE)]
		public bool RestartShare { get; set; }

		[DisplayName("Концепция"), Description("Код концепции"), Category(CAPTION_CATEGORY_BASE)]
		public string ConceptionCode { get; set; }
		#endregion

		public override void Load(XmlNode settingsNode)
		{
			base.Load(settingsNode);

			var exportNode = settingsNode.SelectSingleNode(RKEEPER_SETTINGS);
			if (exportNode == null)
			{
				// A missing "rkeeper" element is treated as a configuration error rather than
				// silently falling back to defaults.
				throw new BrarovoException(string.Format("'{0}' must be defined for {1}", RKEEPER_SETTINGS, GetType()));
			}
			// Each attribute has its own default, so a partly filled element still loads.
			// RestartShare is the only boolean that defaults to true.
			ExportPath = exportNode.GetAttrValue(EXPORT_PATH, "c:\\RK6\\DB");
			ExportMenuOnly = exportNode.GetAttrValue(EXPORT_MENU_ONLY, false);
            BackupFolder = exportNode.GetAttrValue(BACKUP_PATH, ".\\BackupFolder");
			DailyExportTimeInMin = exportNode.GetAttrValue(EXPORT_DAILY_EXPORT_TIME, 600);
            RkWorkingDirectory = exportNode.GetAttrValue(RK_WORKING_DIRECTORY, "");
		    RestartRKAtExport = exportNode.GetAttrValue(RESTART_RK_AT_EXPORT, false);
			RestoreAtFailedRKStart = exportNode.GetAttrValue(RESTORE_AT_FAILED_RK_START, false);
			RestartShare = exportNode.GetAttrValue(RESTART_SHARE, true);
		    ConceptionCode = exportNode.GetAttrValue(CONCEPTION_CODE, "");
		}

		public override void Save(XmlNode settingsNode)
		{
			base.Save(settingsNode);

			// Save updates attributes on the existing element, so settings XML without this
			// element cannot be saved.
			var exportNode = settingsNode.SelectSingleNode(RKEEPER_SETTINGS);
			if (exportNode == null)
			{
				throw new BrarovoException(string.Format("'{0}' must be defined for {1}", RKEEPER_SETTINGS, GetType()));
			}
			exportNode.SetAttribute(EXPORT_PATH, ExportPath);
			exportNode.SetAttribute(EXPORT_MENU_ONLY, ExportMenuOnly.ToString());
			exportNode.SetAttribute(BACKUP_PATH, BackupFolder);
			exportNode.SetAttribute(EXPORT_DAILY_EXPORT_TIME, DailyExportTimeInMin.ToString());
            exportNode.SetAttribute(RK_WORKING_DIRECTORY, RkWorkingDirectory);
		    exportNode.SetAttribute(RESTART_RK_AT_EXPORT, RestartRKAtExport.ToString());
			exportNode.SetAttribute(RESTORE_AT_FAILED_RK_START, RestoreAtFailedRKStart.ToString());
			exportNode.SetAttribute(RESTART_SHARE, RestartShare.ToString());
		    exportNode.SetAttribute(CONCEPTION_CODE, ConceptionCode);
		}
	}
}
