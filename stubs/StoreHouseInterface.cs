// Stand-in of StoreHouseInterface, the maker's library that reads and writes R-Keeper and StoreHouse tables
// through BDE, which no package can. Here each table is a plain text file: UTF-8, first line the column names,
// ';' between values, dates dd.MM.yyyy, numbers with '.', flags 0/1. ServerController stands in for the
// R-Keeper cash server: it only checks its working directory and logs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Brarovo.Common;
using Brarovo.Data;
using Brarovo.Framework.Common;
using Brarovo.StoreHouseInterface.Menu;
using log4net;

namespace Brarovo.StoreHouseInterface
{
    internal static class TextTable
    {
        private const string DateFormat = "dd.MM.yyyy";

        public static List<Dictionary<string, string>> Read(string path)
        {
            var lines = File.ReadAllLines(path, Encoding.UTF8).Where(l => l.Length > 0).ToList();
            var columns = lines[0].Split(';');
            return lines.Skip(1)
                .Select(l => l.Split(';'))
                .Select(values => columns.Select((c, i) => new { c, v = i < values.Length ? values[i] : "" }).ToDictionary(x => x.c, x => x.v))
                .ToList();
        }

        public static void Write(string path, string columns, IEnumerable<string> rows)
        {
            File.WriteAllLines(path, new[] { columns }.Concat(rows), new UTF8Encoding(false));
        }

        public static string Row(params object[] values)
        {
            return string.Join(";", values.Select(v => v is bool ? ((bool)v ? "1" : "0") : Convert.ToString(v, CultureInfo.InvariantCulture)));
        }

        public static DateTime Date(string value)
        {
            return DateTime.ParseExact(value, DateFormat, CultureInfo.InvariantCulture);
        }

        public static decimal Number(string value)
        {
            return decimal.Parse(value, CultureInfo.InvariantCulture);
        }

        public static bool Flag(string value)
        {
            return value == "1";
        }
    }

    public class SalesDirInfo
    {
        public SalesDirInfo()
        {
        }

        public SalesDirInfo(SalesDirInfo dirInfo)
        {
            SalesDate = dirInfo.SalesDate;
            DepartmentId = dirInfo.DepartmentId;
            ConceptiontId = dirInfo.ConceptiontId;
        }

        public DateTime? SalesDate { get; set; }

        public string DepartmentId { get; set; }

        public string ConceptiontId { get; set; }
    }

    public class RKSalesHelper
    {
        private string salesMask;
        private Dictionary<string, string> folderToDepartment = new Dictionary<string, string>();
        private Dictionary<string, string> folderToConception = new Dictionary<string, string>();

        public static Dictionary<string, string> InitMappingFromString(string mapping)
        {
            var result = new Dictionary<string, string>();
            foreach (var pair in (mapping ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split('=');
                result[parts[0].Trim()] = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            }
            return result;
        }

        public void Init(string salesMask, string folderToDepartment, string folderToConception)
        {
            this.salesMask = salesMask;
            this.folderToDepartment = InitMappingFromString(folderToDepartment);
            this.folderToConception = InitMappingFromString(folderToConception);
        }

        public SalesDirInfo ParseDirectoryName(string relativeName, string fullPath)
        {
            if (salesMask == null)
                return new SalesDirInfo();
            DateTime salesDate;
            if (!DateTime.TryParseExact(Path.GetFileName(fullPath), salesMask, CultureInfo.InvariantCulture, DateTimeStyles.None, out salesDate))
                return null;
            var folder = relativeName.Split('/', '\\')[0];
            string departmentId, conceptionId;
            folderToDepartment.TryGetValue(folder, out departmentId);
            folderToConception.TryGetValue(folder, out conceptionId);
            return new SalesDirInfo { SalesDate = salesDate, DepartmentId = departmentId, ConceptiontId = conceptionId };
        }

        public List<string> GetConceptions()
        {
            return folderToConception.Values.Distinct().ToList();
        }
    }

    public interface IInvoiceHeader
    {
        string Id { get; }

        string AbbrNumber { get; }
    }

    public class InvoiceHeader : IInvoiceHeader
    {
        public string Id { get; set; }

        public string AbbrNumber { get; set; }

        public DateTime DocumentDate { get; set; }

        public string Directory { get; set; }

        public override string ToString()
        {
            return string.Format("Id=[{0}], AbbrNumber=[{1}], Date=[{2:dd.MM.yyyy}], Directory=[{3}]", Id, AbbrNumber, DocumentDate, Directory);
        }
    }

    public static class InvoiceHelper
    {
        private const string InvoicesFile = "Invoices.db";

        public static Dictionary<string, ExternalDocument> GetRmsHeaders()
        {
            var result = new Dictionary<string, ExternalDocument>();
            foreach (var document in TransferServiceClientFactory.ExportService.GetAllDocumentHeaders(
                new HashSet<ExternalDocumentType> { ExternalDocumentType.INCOMING_INVOICE }, false).CallSync())
            {
                result[document.Number] = document;
            }
            return result;
        }

        public static List<InvoiceHeader> LoadHeaders(string folder)
        {
            return System.IO.Directory.GetFiles(folder, InvoicesFile, SearchOption.AllDirectories)
                .SelectMany(file => ReadInvoices(Path.GetDirectoryName(file)))
                .Select(invoice => invoice.Key)
                .ToList();
        }

        public static List<ExternalIncomingInvoice> LoadInvoices(string directory, Func<IInvoiceHeader, string> numberOf, string id,
            Dictionary<string, string> supplierMapping, Dictionary<string, string> storeMapping)
        {
            var invoice = ReadInvoices(directory).First(i => i.Key.Id == id);
            var first = invoice.Value[0];
            return new List<ExternalIncomingInvoice>
            {
                new ExternalIncomingInvoice
                {
                    Number = numberOf(invoice.Key),
                    Date = invoice.Key.DocumentDate,
                    SupplierCode = Map(supplierMapping, first["Supplier"], "поставщик"),
                    StoreCode = Map(storeMapping, first["Store"], "склад"),
                    Items = invoice.Value.Select(r => new ExternalInvoiceItem
                    {
                        ProductCode = r["Product"],
                        Amount = TextTable.Number(r["Amount"]),
                        Sum = TextTable.Number(r["Sum"]),
                    }).ToList(),
                },
            };
        }

        public static string GetCustomerCode(ExternalIncomingInvoice invoice, string createOutgoingForStores, string outgoingSupplierMapping)
        {
            if (!(createOutgoingForStores ?? string.Empty).Split(',').Select(s => s.Trim()).Contains(invoice.StoreCode))
                return null;
            string customerCode;
            return RKSalesHelper.InitMappingFromString(outgoingSupplierMapping).TryGetValue(invoice.SupplierCode, out customerCode) ? customerCode : null;
        }

        private static List<KeyValuePair<InvoiceHeader, List<Dictionary<string, string>>>> ReadInvoices(string directory)
        {
            return TextTable.Read(Path.Combine(directory, InvoicesFile))
                .GroupBy(r => r["Id"])
                .Select(g => new KeyValuePair<InvoiceHeader, List<Dictionary<string, string>>>(new InvoiceHeader
                {
                    Id = g.Key,
                    AbbrNumber = g.First()["AbbrNumber"],
                    DocumentDate = TextTable.Date(g.First()["Date"]),
                    Directory = directory,
                }, g.ToList()))
                .ToList();
        }

        private static string Map(Dictionary<string, string> mapping, string code, string what)
        {
            string mapped;
            if (!mapping.TryGetValue(code, out mapped))
                throw new BrarovoException(string.Format("Не привязан {0} '{1}'", what, code));
            return mapped;
        }
    }
}

namespace Brarovo.StoreHouseInterface
{
    public static class RKResourcesHelper
    {
        public static List<RKDbType> GetShortMenuList(bool withGroups)
        {
            var list = new List<RKDbType> { RKDbType.Item };
            if (withGroups)
                list.Add(RKDbType.MenuGroup);
            return list;
        }

        public static List<RKDbType> GetExtendedMenuList(bool withGroups)
        {
            var list = GetShortMenuList(withGroups);
            list.AddRange(new[] { RKDbType.CookingStation, RKDbType.KitRoleItem, RKDbType.PaymentType });
            return list;
        }

        public static List<KeyValuePair<string, RKDbType>> GetResourcesList(List<RKDbType> list)
        {
            return list.Select(t => new KeyValuePair<string, RKDbType>(t.ToString(), t)).ToList();
        }
    }

    public class ExportToStoreHouse
    {
        public void ExportMenu(string path, ExternalMenu menu, bool onlyIncluded, bool menuOnly)
        {
            TextTable.Write(Path.Combine(path, RkMenu.FileName(RKDbType.Item)), "Id;Name;GroupId;Price;Type;IncludedInMenu",
                menu.MenuItems.Where(i => !onlyIncluded || i.IncludedInMenu).Select(i => TextTable.Row(i.Id, i.Name, i.GroupId, i.Price, i.Type, i.IncludedInMenu)));
            TextTable.Write(Path.Combine(path, RkMenu.FileName(RKDbType.MenuGroup)), "Id;Name", menu.MenuGroups.Select(g => TextTable.Row(g.Id, g.Name)));
            if (!menuOnly)
                TextTable.Write(Path.Combine(path, RkMenu.FileName(RKDbType.PaymentType)), "Id;Name", menu.PaymentTypes.Select(p => TextTable.Row(p.Id, p.Name)));
        }
    }

    public class ServerController
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ServerController));
        private readonly string workingDirectory;

        public ServerController(string rkWorkingDirectory)
        {
            if (!Directory.Exists(rkWorkingDirectory))
                throw new DirectoryNotFoundException("Не найдена рабочая директория кассового сервера: " + rkWorkingDirectory);
            workingDirectory = rkWorkingDirectory;
            Log.Info("R-Keeper cash server stopped in " + workingDirectory);
        }

        public void Start()
        {
            Log.Info("R-Keeper cash server started in " + workingDirectory);
        }
    }

    public static class RkMenuImportHelper
    {
        public static void ProcessReplaces(RkMenu menu, List<ExternalCafeSession> sessions)
        {
            var names = menu.Table(RKDbType.Item).ToDictionary(r => r["Id"], r => r["Name"]);
            foreach (var dish in sessions.SelectMany(s => s.Dishes))
            {
                string name;
                if (names.TryGetValue(dish.DishCode, out name))
                    dish.DishName = name;
            }
        }
    }
}

namespace Brarovo.StoreHouseInterface.Menu
{
    public enum RKDbType
    {
        Item,
        MenuGroup,
        CookingStation,
        KitRoleItem,
        PaymentType,
    }

    public class RkMenu
    {
        private readonly Dictionary<RKDbType, List<Dictionary<string, string>>> tables = new Dictionary<RKDbType, List<Dictionary<string, string>>>();

        public static RkMenu Load(string folder, List<RKDbType> types, bool required)
        {
            var menu = new RkMenu();
            foreach (var type in types)
            {
                var file = Path.Combine(folder, FileName(type));
                if (required || File.Exists(file))
                    menu.tables[type] = TextTable.Read(file);
            }
            return menu;
        }

        internal static string FileName(RKDbType type)
        {
            return type + ".db";
        }

        internal List<Dictionary<string, string>> Table(RKDbType type)
        {
            List<Dictionary<string, string>> table;
            return tables.TryGetValue(type, out table) ? table : new List<Dictionary<string, string>>();
        }
    }

    public static class MenuAdapter
    {
        public static RKeeperMenu Convert(RkMenu menu)
        {
            var groups = Names(menu.Table(RKDbType.MenuGroup));
            var stations = Names(menu.Table(RKDbType.CookingStation));
            var itemStations = menu.Table(RKDbType.KitRoleItem).GroupBy(r => r["ItemId"]).ToDictionary(g => g.Key, g => g.First()["StationId"]);
            return new RKeeperMenu
            {
                Items = menu.Table(RKDbType.Item).Select(r => new RKeeperMenuItem
                {
                    Code = r["Id"],
                    Name = r["Name"],
                    GroupName = Lookup(groups, r["GroupId"]),
                    Price = TextTable.Number(r["Price"]),
                    CookingPlace = Lookup(stations, Lookup(itemStations, r["Id"])),
                }).ToList(),
            };
        }

        private static Dictionary<string, string> Names(List<Dictionary<string, string>> table)
        {
            return table.ToDictionary(r => r["Id"], r => r["Name"]);
        }

        private static string Lookup(Dictionary<string, string> values, string key)
        {
            string value;
            return key != null && values.TryGetValue(key, out value) ? value : null;
        }
    }
}

namespace Brarovo.StoreHouseInterface.Sales
{
    public class RKSalesLoader
    {
        private readonly string folder;
        private readonly string departmentId;
        private readonly string conceptionId;
        private readonly bool importDeleted;

        public RKSalesLoader(string folder, string departmentId, string conceptionId, bool importDeleted)
        {
            this.folder = folder;
            this.departmentId = departmentId;
            this.conceptionId = conceptionId;
            this.importDeleted = importDeleted;
        }

        public List<ExternalCafeSession> LoadHeader(bool reserve)
        {
            var sessions = ImportFromRKeeper.LoadSales(folder, departmentId, reserve, importDeleted);
            sessions.ForEach(s => s.ConceptionCode = conceptionId);
            return sessions;
        }
    }

    public static class ImportFromRKeeper
    {
        public static List<ExternalCafeSession> LoadSales(string folder, string departmentId, bool reserve, bool importDeleted)
        {
            var file = Path.Combine(folder, "Sales.db");
            if (!File.Exists(file))
                return new List<ExternalCafeSession>();
            return TextTable.Read(file)
                .Where(r => (reserve || !TextTable.Flag(r["Reserve"])) && (importDeleted || !TextTable.Flag(r["Deleted"])))
                .GroupBy(r => r["Session"] + ";" + r["CashRegister"])
                .Select(g => new ExternalCafeSession
                {
                    SessionNumber = int.Parse(g.First()["Session"]),
                    CashRegisterNumber = int.Parse(g.First()["CashRegister"]),
                    OperDay = new OperDay { Date = TextTable.Date(g.First()["Date"]) },
                    DepartmentId = departmentId,
                    Dishes = g.Select(r => new ExternalCafeSessionDish
                    {
                        DishCode = r["Dish"],
                        Amount = TextTable.Number(r["Amount"]),
                        Sum = TextTable.Number(r["Sum"]),
                    }).ToList(),
                })
                .ToList();
        }
    }

    public static class RmsSessionKey
    {
        public static Dictionary<string, ExternalDocument> GetDocumentHeaders(bool isChain)
        {
            var result = new Dictionary<string, ExternalDocument>();
            foreach (ExternalProfitTaking document in TransferServiceClientFactory.ExportService.GetAllDocumentHeaders(
                new HashSet<ExternalDocumentType> { ExternalDocumentType.PROFIT_TAKING_DOCUMENT }, false).CallSync())
            {
                result[Key(document.SessionNumber, document.CashRegisterNumber, isChain ? document.ConceptionCode : null)] = document;
            }
            return result;
        }

        public static string Create(ExternalCafeSession session, SalesDirInfo salesDirInfo, bool isChain)
        {
            return Key(session.SessionNumber, session.CashRegisterNumber, isChain ? salesDirInfo.ConceptiontId : null);
        }

        private static string Key(int sessionNumber, int cashRegisterNumber, string conceptionCode)
        {
            return sessionNumber + "/" + cashRegisterNumber + "/" + conceptionCode;
        }
    }
}
