/*
 * Holds the settings for watching sales and menu files and moves them to and from a "salesWatcher"
 * child element of the plugin's settings XML. Each public property has Category, DisplayName and
 * Description attributes, so a property grid shows them all under the single CaptionCategory
 * heading. Load and Save first let the base class handle the shared integration settings, then
 * look up the child element and throw BrarovoException if it is missing. Each property maps to
 * exactly one attribute of that element, named by a constant in SettingsXmlAlias, and Load passes
 * its own fallback value for each read.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Xml;

using Brarovo.Framework.Common;
using Brarovo.Framework.Xml;
using Brarovo.IntegrationPlugin;

namespace Brarovo.Integration.RKeeper
{
    /// <summary>
    /// Настройки для мониторинга продаж
    /// </summary>
    [Serializable]
    public class SalesWatcherPluginSettings : IntegrationSettings
    {
        /// <summary>
        /// Директория в свойствах плагина для слежения за продажами
        /// </summary>
        public const string CaptionCategory = "Настройки для слежения за продажами в формате ENDDAY";

        #region Settings XML alias
        /// <summary>
        /// Holds the XML names shared by Load and Save, so one constant keeps both directions in
        /// step. These strings are what gets stored in settings files, and several differ from
        /// their property names ("timoutToImportInSec", "backupFolder", "buckupMenu"). Changing a
        /// value means settings already saved under the old name are no longer read.
        /// </summary>
        private static class SettingsXmlAlias
        {
            /// <summary>
            /// Name of the required child element. It is passed to SelectSingleNode relative to
            /// settingsNode, so as an XPath it matches only a direct child of that node.
            /// </summary>
            public const string SalesWatcher = "salesWatcher";

            /// <summary>
            /// Attributes that control how sales folders are watched, imported and backed up.
            /// </summary>
            public const string SendError = "sendError";
            public const string OrdersPath = "ordersPath";
            public const string TimeoutToImportInSec = "timoutToImportInSec";
            public const string StartExportDate = "startExportDate";
            public const string BackupPath = "backupFolder";
            public const string SalesMask = "salesMask";
            public const string FolderToDepartment = "folderToDepartmentId";
            public const string FolderToConception = "folderToConceptionId";
            public const string Reserve = "reserve";

            /// <summary>
            /// Attributes that control whether and how the menu is imported alongside sales.
            /// </summary>
            public const string ImportMenu = "importMenu";
            public const string MenuPath = "menuPath";
            public const string BackupMenu = "buckupMenu";
            public const string LoadCookingPlaceFromMenu = "loadCookingPlaceFromMenu";
            public const string DefaultCookingPlaceName = "defaultCookingPlaceName";
            public const string LoadMenuOnlyInSales = "loadMenuOnlyInSales";
            public const string ImportDeletedMenu = "importDeletedMenu";
            public const string ImportDeletedSales = "importDeletedSales";
            public const string SaveToXml = "saveToXml";
            
        }
        #endregion

        /// <summary>
        /// Посылать ошибку
        /// </summary>
        [Category(CaptionCategory)]
        [DisplayName("Посылать ошибку")]
        [Description("Посыдать нотификационную ошубку на сервер")]
        public bool SendError { get; set; }
        /// <summary>
        /// Директория Orders
        /// </summary>
        [Category(CaptionCategory)]
        [DisplayName("Путь к продажам")]
        [Description("Путь к папке Orders")]
        public string OrdersPath { get; set; }

        /// <summary>
        /// Таймаут на обработку файла
        /// </summary>
        [Category(CaptionCategory)]
        [DisplayName("Таймаут")]
        [Description("Таймаут импорта продаж после их появления в папке")]
        public int TimoutToImportInSec { get; set; }

        /// <summary>
        /// С какой даты выгружать
        /// </summary>
        [Category(CaptionCategory)]
        [DisplayName("Начальная дата")]
        [Description("Дата, с которой начинать выгружать продажи")]
        public DateTime StartExportDate { get; set; }

        /// <summary>
        /// Директория для бэкапов
        /// </summary>
        [Category(CaptionCategory)]
        [DisplayName("Путь для бэкапа")]
        [Description("Директория, в которую будут сохранятся неудачные попытки")]
        public string BackupFolder { get; set; }

        /// <summary>
        /// Маска папки Sales
        /// </summary>
        [Category(CaptionCategory)]
        [DisplayName("Маска папок продаж")]
        [Description("Маска папок, в которых находятся продажи")]
        public string SalesMask { get; set; }

        /// <summary>
        /// Мапинг папка-департамент
        /// </summary>
        [Category(CaptionCategory)]
        [DisplayName("Маппинг названий папок")]
        [Description("Маппинг названий папок в код департамета, через ;")]
        public string FolderToDepartment { get; set; }

        /// <summary>
        /// Мапинг папка-концепция
        /// </summary>
        [Category(CaptionCategory)]
        [DisplayName("Маппинг названий категорий")]
        [Description("Маппинг названий папок в код категории, через ;")]
        public string FolderToConception { get; set; }

        /// <summary>
        /// Загружать продажи спецучета
        /// </summary>
        [Category(CaptionCategory)]
        [DisplayName("Загружать спецучет")]
        [Description("Загружать продажи спецучета")]
        public bool Reserve { get; set; }

        /// <summary>
        /// Включена ли выгрузка меню
        /// </summary>
        [Category(CaptionCategory)]
        [DisplayName("Загружать меню")]
        [Description("Загружать меню перед загрузкой продаж")]
        public bool ImportMenu { get; set; }

        /// <summary>
        /// Путь к меню
        /// </summary>
        [Category(CaptionCategory)]
        [DisplayName("Путь к меню")]
        [Description("Путь к меню")]
        public string MenuPath { get; set; }

        /// <summary>
        /// Делать бэкап меню
        /// </summary>
        [Category(CaptionCategory)]
        [DisplayName("Сохранять меню")]
        [Description("Сохранять меню")]
        public bool BackupMenu { get; set; }

        /// <summary>
        /// Загружать ли места приготовления
        /// </summary>
        [Category(CaptionCategory)]
        [DisplayName("Загружать места приготовления")]
        [Description("Загружать места приготовления")]
        public bool LoadCookingPlaceFromMenu { get; set; }

        /// <summary>
        /// Имя места приготовления ро умолчанию
        /// </summary>
        [Category(CaptionCategory)]
        [DisplayName("Место приготовления")]
        [Description("Место приготовления по умолчанию")]
        public string DefaultCookingPlaceName { get; set; }

        /// <summary>
        /// Брать только те блюда, которые упоминаются в продажах
        /// </summary>
        [Category(CaptionCategory)]
        [DisplayName("Загружать только позиции входящие в продажи")]
        [Description("Загружать только позиции входящие в продажи")]
        public bool LoadMenuOnlyInSales { get; set; }

        /// <summary>
        /// Импортировать удаленные блюда
        /// </summary>
        [Category(CaptionCategory)]
        [DisplayName("Загружать удаленные позиции меню")]
        [Description("Загружать удаленные позиции меню")]
        public bool ImportDeletedMenu { get; set; }

        /// <summary>
        /// Загружать ли удаленные продажи
        /// </summary>
        [Category(CaptionCategory)]
        [DisplayName("Загружать удаленные продажи")]
        [Description("Загружать удаленные в смене блюда")]
        public bool ImportDeletedSales { get; set; }
        /// <summary>
        /// Сохранения продаж и меню перед выгрузкой
        /// </summary>
        [Category(CaptionCategory)]
        [DisplayName("Сохранять в xml")]
        [Description("Сохранять продажи и меню перед импортом в xml")]
        public bool SaveToXml { get; set; }

        /// <inheritdoc cref="IntegrationSettings"/>
        public override void Load(XmlNode settingsNode)
        {
            // Shared settings are read from the same node first; only then is the sales watcher
            // child read.
            base.Load(settingsNode);

            // The lookup runs again after base.Load, so the child element must exist in the node
            // that was passed in.
            var salesWatchetNode = settingsNode.SelectSingleNode(SettingsXmlAlias.SalesWatcher);
            if (salesWatchetNode == null)
            {
                // A missing child element stops loading entirely. The message names the element
                // and the runtime type, which can be a subclass.
                throw new BrarovoException($"'{SettingsXmlAlias.SalesWatcher}' must be defined for {this.GetType()}");
            }

            // Sending errors is on unless the attribute says otherwise, unlike most flags below,
            // which fall back to false.
            SendError               = XmlHelper.GetAttrValue<bool>(salesWatchetNode, SettingsXmlAlias.SendError, true);
            OrdersPath              = XmlHelper.GetAttrValue<string>(salesWatchetNode, SettingsXmlAlias.OrdersPath, "");
            // The fallback timeout is 120 seconds, used when the attribute is absent.
            TimoutToImportInSec     = XmlHelper.GetAttrValue<int>(salesWatchetNode, SettingsXmlAlias.TimeoutToImportInSec, 120);
            // The stored text, or the fallback string, goes through DateTime.Parse with the
            // current culture. Save writes the value back with the same culture's ToString, so the
            // two match only while the culture stays the same.
            StartExportDate         = DateTime.Parse(XmlHelper.GetAttrValue<string>(salesWatchetNode, SettingsXmlAlias.StartExportDate, "10.10.2009"));
            // The backup folder falls back to an empty string, the same as the other path and
            // mapping strings.
            BackupFolder            = XmlHelper.GetAttrValue<string>(salesWatchetNode, SettingsXmlAlias.BackupPath, string.Empty);
            SalesMask               = XmlHelper.GetAttrValue<string>(salesWatchetNode, SettingsXmlAlias.SalesMask, "");
            // Both folder mappings are kept as raw text exactly as stored. Nothing here splits or
            // checks them.
            FolderToDepartment      = XmlHelper.GetAttrValue<string>(salesWatchetNode, SettingsXmlAlias.FolderToDepartment, "");
            FolderToConception      = XmlHelper.GetAttrValue<string>(salesWatchetNode, SettingsXmlAlias.FolderToConception, "");
            Reserve                 = XmlHelper.GetAttrValue<bool>(salesWatchetNode, SettingsXmlAlias.Reserve, false);
            // Menu import is off unless enabled, so the menu settings that follow matter only when
            // it is turned on.
            ImportMenu              = XmlHelper.GetAttrValue<bool>(salesWatchetNode, SettingsXmlAlias.ImportMenu, false);
            MenuPath                = XmlHelper.GetAttrValue<string>(salesWatchetNode, SettingsXmlAlias.MenuPath, "");
            BackupMenu              = XmlHelper.GetAttrValue<bool>(salesWatchetNode, SettingsXmlAlias.BackupMenu, false);
            LoadCookingPlaceFromMenu= XmlHelper.GetAttrValue<bool>(salesWatchetNode, SettingsXmlAlias.LoadCookingPlaceFromMenu, false);
            DefaultCookingPlaceName = XmlHelper.GetAttrValue<string>(salesWatchetNode, SettingsXmlAlias.DefaultCookingPlaceName, "");
            LoadMenuOnlyInSales     = XmlHelper.GetAttrValue<bool>(salesWatchetNode,SettingsXmlAlias.LoadMenuOnlyInSales,false);
            ImportDeletedMenu       = XmlHelper.GetAttrValue<bool>(salesWatchetNode,SettingsXmlAlias.ImportDeletedMenu,false);
            // Deleted sales are imported by default, while deleted menu items on the line above
            // are not.
            ImportDeletedSales      = XmlHelper.GetAttrValue<bool>(salesWatchetNode, SettingsXmlAlias.ImportDeletedSales, true);
            SaveToXml               = XmlHelper.GetAttrValue<bool>(salesWatchetNode, SettingsXmlAlias.SaveToXml, false);
            
        }

        /// <inheritdoc cref="IntegrationSettings"/>
        public override void Save(XmlNode settingsNode)
        {
            // The base class saves its shared settings before the sales watcher attributes are
            // written, the same order Load uses.
            base.Save(settingsNode);

            // Save does not create the child element. It only updates attributes on one that
            // already exists under settingsNode.
            var salesWatchetNode = settingsNode.SelectSingleNode(SettingsXmlAlias.SalesWatcher);
            if (salesWatchetNode == null)
            {
                // Without the child element nothing of this class is written, but the base class
                // has already saved its part by this point.
                throw new BrarovoException($"'{SettingsXmlAlias.SalesWatcher}' must be defined for {this.GetType()}");
            }

            // Each bool is written with ToString, which gives "True" or "False", and Load reads it
            // back with GetAttrValue<bool>.
            XmlHelper.SetAttribute(salesWatchetNode, SettingsXmlAlias.SendError,                SendError.ToString());
            // Each string property is written as-is, and the matching attribute name comes from
            // the same constant Load reads.
            XmlHelper.SetAttribute(salesWatchetNode, SettingsXmlAlias.OrdersPath,               OrdersPath);
            // The int is written with ToString in the current culture and read back as an int by
            // Load.
            XmlHelper.SetAttribute(salesWatchetNode, SettingsXmlAlias.TimeoutToImportInSec,     TimoutToImportInSec.ToString());
            // The date is written with the current culture's default format, including the time
            // part, and Load parses it back with DateTime.Parse.
            XmlHelper.SetAttribute(salesWatchetNode, SettingsXmlAlias.StartExportDate,          StartExportDate.ToString());
            XmlHelper.SetAttribute(salesWatchetNode, SettingsXmlAlias.BackupPath,               BackupFolder);
            XmlHelper.SetAttribute(salesWatchetNode, SettingsXmlAlias.SalesMask,                SalesMask);
            // Both mapping strings are written back unchanged, so a later Load gets back the exact
            // text the user entered.
            XmlHelper.SetAttribute(salesWatchetNode, SettingsXmlAlias.FolderToDepartment,       FolderToDepartment);
            XmlHelper.SetAttribute(salesWatchetNode, SettingsXmlAlias.FolderToConception,       FolderToConception);
            XmlHelper.SetAttribute(salesWatchetNode, SettingsXmlAlias.Reserve,                  Reserve.ToString());
            XmlHelper.SetAttribute(salesWatchetNode, SettingsXmlAlias.ImportMenu,               ImportMenu.ToString());
            XmlHelper.SetAttribute(salesWatchetNode, SettingsXmlAlias.MenuPath,                 MenuPath);
            XmlHelper.SetAttribute(salesWatchetNode, SettingsXmlAlias.BackupMenu,               BackupMenu.ToString());
            // The cooking-place flag and the default name on the next line are stored as two
            // separate attributes.
            XmlHelper.SetAttribute(salesWatchetNode, SettingsXmlAlias.LoadCookingPlaceFromMenu, LoadCookingPlaceFromMenu.ToString());
            XmlHelper.SetAttribute(salesWatchetNode, SettingsXmlAlias.DefaultCookingPlaceName,  DefaultCookingPlaceName);
            XmlHelper.SetAttribute(salesWatchetNode, SettingsXmlAlias.LoadMenuOnlyInSales,      LoadMenuOnlyInSales.ToString());
            XmlHelper.SetAttribute(salesWatchetNode, SettingsXmlAlias.ImportDeletedMenu,        ImportDeletedMenu.ToString());
            XmlHelper.SetAttribute(salesWatchetNode, SettingsXmlAlias.ImportDeletedSales,       ImportDeletedSales.ToString());
            // Every property has a matching write, so a new setting needs a constant, a read in
            // Load and a write here.
            XmlHelper.SetAttribute(salesWatchetNode, SettingsXmlAlias.SaveToXml,                SaveToXml.ToString());
        }
    }
}
