/*
 * Holds the invoice-import settings and shows them in a property grid through category and display
 * attributes. They are read from and written to attributes of an "importInvoice" child element.
 * Load supplies defaults for missing attributes. It throws when the element is absent or the start
 * date is not in dd.MM.yyyy form. Save writes every property back into that element and does not
 * create it if it is absent.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Xml;
using Brarovo.Framework.Common;
using Brarovo.Framework.Xml;
using Brarovo.IntegrationPlugin;

namespace Brarovo.Integration.RKeeper
{
    [Serializable()]
    class ImportInvoicePluginSettings: IntegrationSettings
    {
        public const string CaptionCategory = "Настройки загрузка накладных из StoreHouse";

        private const string DateMask = "dd.MM.yyyy";
        private const string ImportInvoiceSettings = "importInvoice";
        private const string ImportPathProperty = "importPath";
        private const string StoreMappingProperty = "storeMapping";
        private const string SupplierMappingProperty = "supplierMapping";
        private const string UseFolderWatchingProperty = "useFolderWatching";
        private const string StartImportDataProperty = "startImportData";
        private const string ErrorCountProperty = "errorCount";
        private const string DateIncomingProperty = "dateIncoming";
        private const string CreateOutgoingForStoresProperty = "createOutgoingForStores";
        private const string OutgoingSupplierMappingProperty = "outgoingSupplierMapping";
        private const string RevenueAccountCodeProperty = "revenueAccountCode";
        private const string WriteoffAccountCodeProperty = "writeoffAccountCode";

        [Category(CaptionCategory), DisplayName("Директория с накладными"),
        Description("Директория с накладными")]
        public string ImportPath { get; set; }

        [Category(CaptionCategory), DisplayName("Привязка складов"),
        Description("Привязка складов (код склада в dbf - код склада в braratro). Например: КУХ=90;КУХ2=91")]
        public string StoreMapping { get; set; }

        [Category(CaptionCategory), DisplayName("Привязка поставщиков"),
        Description("Привязка поставщиков. например: БМ0001=4")]
        public string SupplierMapping { get; set; }

        [Category(CaptionCategory), DisplayName("Следить за обновлениями"),
        Description("Следить за обновлением директории с накладными")]
        public bool UseFolderWatching { get; set; }

        [Category(CaptionCategory), DisplayName("Загружать с даты"),
        Description("Загружать накладные, начиная с даты. Формат: dd.MM.yyyy")]
        public DateTime StartImportData { get; set; }

        /// <summary>
        /// 0 means failing numbers are never added to the ignore list; 1 ignores them after their
        /// first failing batch.
        /// </summary>
        [Category(CaptionCategory), DisplayName("К-во неудачных попыток"),
        Description("К-во неудачных попыток, 0 - неограничено")]
        public int ErrorCount { get; set; }

        /// <summary>
        /// Added to each imported invoice's date to set its posting time.
        /// </summary>
        [Category(CaptionCategory), DisplayName("Время проведения"),
        Description("Время проведения документа.")]
        public TimeSpan DateIncoming { get; set; }

        [Category(CaptionCategory), DisplayName("Создавать расход"),
        Description("Создавать расход для складов. Список кодов складов через запятую.")]
        public string CreateOutgoingForStores { get; set; }

        [Category(CaptionCategory), DisplayName("Мэппинг поставщиков"),
        Description("Мэппинг поставщиков, например: МБ01=МБХ001;МБ02=МБХ002.")]
        public string OutgoingSupplierMapping { get; set; }

        [Category(CaptionCategory), DisplayName("Счет выручки"),
        Description("Счет выручки, код.")]
        public string RevenueAccountCode { get; set; }

        [Category(CaptionCategory), DisplayName("Расходный счет"),
        Description("Расходный счет, код.")]
        public string WriteoffAccountCode { get; set; }

        /// <summary>
        /// The base settings load first. Any attribute that is absent takes the default given in
        /// the call beside it.
        /// </summary>
        public override void Load(XmlNode settingsNode)
        {
            base.Load(settingsNode);
            var node = settingsNode.SelectSingleNode(ImportInvoiceSettings);

            if (node == null)
                throw new BrarovoException(string.Format("'{0}' must be defined for {1}", ImportInvoiceSettings, GetType()));

            ImportPath = XmlHelper.GetAttrValue(node, ImportPathProperty, string.Empty);
            StoreMapping = XmlHelper.GetAttrValue(node, StoreMappingProperty, string.Empty);
            SupplierMapping = XmlHelper.GetAttrValue(node, SupplierMappingProperty, string.Empty);
            UseFolderWatching = XmlHelper.GetAttrValue(node, UseFolderWatchingProperty, false);

            // Day and month are both 01, so this default reads the same whatever culture orders
            // them; it is then formatted with DateMask to serve as the fallback text.
            StartImportData = DateTime.Parse("01.01.2010");

            DateTime result;
            var sStartImported = XmlHelper.GetAttrValue(node, StartImportDataProperty, StartImportData.ToString(DateMask));

            // The exact mask needs two-digit day and month, so "5.1.2020" fails and aborts the
            // whole load with an exception.
            if (!DateTime.TryParseExact(sStartImported, DateMask, null, DateTimeStyles.None, out result))
            {
                throw new BrarovoException("failed parse date: " + sStartImported);
            }
            StartImportData = result;

            // The default of 1 puts a number on the ignore list after its first failing batch.
            ErrorCount = XmlHelper.GetAttrValue(node, ErrorCountProperty, 1);

            // Malformed text makes TimeSpan.Parse throw its own exception here, not a
            // BrarovoException.
            DateIncoming = TimeSpan.Parse(XmlHelper.GetAttrValue(node, DateIncomingProperty, "09:00:00"));

            CreateOutgoingForStores = XmlHelper.GetAttrValue(node, CreateOutgoingForStoresProperty, string.Empty);
            OutgoingSupplierMapping = XmlHelper.GetAttrValue(node, OutgoingSupplierMappingProperty, string.Empty);
            RevenueAccountCode = XmlHelper.GetAttrValue(node, RevenueAccountCodeProperty, string.Empty);
            WriteoffAccountCode = XmlHelper.GetAttrValue(node, WriteoffAccountCodeProperty, string.Empty);
        }

        /// <summary>
        /// Writes each value as text; DateIncoming.ToString yields a form such as "09:00:00" that
        /// Load parses back.
        /// </summary>
        public override void Save(XmlNode settingsNode)
        {
            base.Save(settingsNode);
            var node = settingsNode.SelectSingleNode(ImportInvoiceSettings);

            if (node == null)
                throw new BrarovoException(string.Format("'{0}' must be defined for {1}", ImportInvoiceSettings, GetType()));

            XmlHelper.SetAttribute(node, ImportPathProperty, ImportPath);
            XmlHelper.SetAttribute(node, StoreMappingProperty, StoreMapping);
            XmlHelper.SetAttribute(node, SupplierMappingProperty, SupplierMapping);
            XmlHelper.SetAttribute(node, UseFolderWatchingProperty, UseFolderWatching.ToString());
            XmlHelper.SetAttribute(node, StartImportDataProperty, StartImportData.ToString(DateMask));
            XmlHelper.SetAttribute(node, ErrorCountProperty, ErrorCount.ToString());
            XmlHelper.SetAttribute(node, DateIncomingProperty, DateIncoming.ToString());
            XmlHelper.SetAttribute(node, CreateOutgoingForStoresProperty, CreateOutgoingForStores);
            XmlHelper.SetAttribute(node, OutgoingSupplierMappingProperty, OutgoingSupplierMapping);
            XmlHelper.SetAttribute(node, RevenueAccountCodeProperty, RevenueAccountCode);
            XmlHelper.SetAttribute(node, WriteoffAccountCodeProperty, WriteoffAccountCode);
        }
    }
}
