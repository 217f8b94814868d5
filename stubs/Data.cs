// Stand-in of the RMS data contracts (Brarovo.Data), which cannot be had here:
// the documents, cash sessions and menus that the plug-ins send to and get from the RMS server.
using System;
using System.Collections.Generic;

namespace Brarovo.Data
{
    public enum ExternalDocumentType
    {
        PROFIT_TAKING_DOCUMENT,
        INCOMING_INVOICE,
        OUTGOING_INVOICE,
    }

    public class ExternalDocument
    {
        public string Number { get; set; }

        public DateTime? Date { get; set; }

        public ExternalDocumentType Type { get; set; }
    }

    public class ExternalProfitTaking : ExternalDocument
    {
        public string ConceptionCode { get; set; }

        public int SessionNumber { get; set; }

        public int CashRegisterNumber { get; set; }
    }

    public class ExternalInvoiceItem
    {
        public string ProductCode { get; set; }

        public decimal Amount { get; set; }

        public decimal Sum { get; set; }
    }

    public class ExternalIncomingInvoice : ExternalDocument
    {
        public string SupplierCode { get; set; }

        public string StoreCode { get; set; }

        public List<ExternalInvoiceItem> Items { get; set; } = new List<ExternalInvoiceItem>();
    }

    public class ExternalOutgoingInvoice : ExternalDocument
    {
        public string CustomerCode { get; set; }

        public string StoreCode { get; set; }

        public string RevenueAccountCode { get; set; }

        public string WriteoffAccountCode { get; set; }

        public List<ExternalInvoiceItem> Items { get; set; } = new List<ExternalInvoiceItem>();
    }

    public class OperDay
    {
        public DateTime Date { get; set; }

        public DateTime ToDateTime()
        {
            return Date;
        }
    }

    public class ExternalCafeSessionDish
    {
        public string DishCode { get; set; }

        public string DishName { get; set; }

        public decimal Amount { get; set; }

        public decimal Sum { get; set; }
    }

    public class ExternalCafeSession
    {
        public int SessionNumber { get; set; }

        public int CashRegisterNumber { get; set; }

        public OperDay OperDay { get; set; }

        public string ConceptionCode { get; set; }

        public string DepartmentId { get; set; }

        public List<ExternalCafeSessionDish> Dishes { get; set; } = new List<ExternalCafeSessionDish>();
    }

    public class ExternalMenuItem
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public int GroupId { get; set; }

        public decimal Price { get; set; }

        public string Type { get; set; }

        public bool IncludedInMenu { get; set; }
    }

    public class ExternalMenuGroup
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }

    public class ExternalPaymentType
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }

    public class ExternalMenu
    {
        public DateTime? DateFrom { get; set; }

        public string ClientType { get; set; }

        public bool IdAsExternalKey { get; set; }

        public string ConceptionCode { get; set; }

        public string DepartmentId { get; set; }

        public bool MenuOnly { get; set; }

        public List<ExternalMenuItem> MenuItems { get; set; } = new List<ExternalMenuItem>();

        public List<ExternalMenuGroup> MenuGroups { get; set; } = new List<ExternalMenuGroup>();

        public List<ExternalPaymentType> PaymentTypes { get; set; } = new List<ExternalPaymentType>();

        public void SetExportForRK(bool menuOnly)
        {
            MenuOnly = menuOnly;
        }
    }

    public class RKeeperMenuItem
    {
        public string Code { get; set; }

        public string Name { get; set; }

        public string GroupName { get; set; }

        public decimal Price { get; set; }

        public string CookingPlace { get; set; }
    }

    public class RKeeperMenu
    {
        public bool LoadCookingPlaceFromMenu { get; set; }

        public string DefaultCookingPlaceTypeName { get; set; }

        public bool LoadDeleted { get; set; }

        public string Conception { get; set; }

        public List<RKeeperMenuItem> Items { get; set; } = new List<RKeeperMenuItem>();
    }

    public static class DateTimeExtensions
    {
        public static DateTime GetValueOrFakeDefault(this DateTime? date)
        {
            return date ?? new DateTime(1900, 1, 1);
        }
    }
}
