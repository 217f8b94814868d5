// Stand-in of the RMS server's client (Brarovo.Common, Brarovo.Transfer), which cannot be had here, with
// RmsServer, an in-process stand-in of the RMS server: it keeps in memory what it is sent, answers from that
// and logs one line for each thing it receives. Sign-in and the host's IPC are plain stand-ins that only log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Brarovo.Data;
using Brarovo.Framework.Data;
using log4net;

namespace Brarovo.Common
{
    public enum ProblemSeverity
    {
        WARNING,
        ERROR,
        FATAL,
    }

    public enum ConnectionResult
    {
        CONNECTION_IS_LOST,
    }

    public class BrarovoServiceConnectionException : Exception
    {
        public BrarovoServiceConnectionException(ConnectionResult result)
            : base("Нет связи с сервером RMS: " + result)
        {
            Result = result;
        }

        public ConnectionResult Result { get; private set; }
    }

    public static class ServerHelper
    {
        public static void InitBlindClient(bool restPasswordAuthCheck)
        {
            LogManager.GetLogger(typeof(ServerHelper)).Info("Blind client initialized (stand-in, no sign-in)");
        }
    }

    public static class RemotingHelper
    {
        public static void RegisterSingletonObjectForUsingThroughIpc<T, TInterface>(int id)
        {
            LogManager.GetLogger(typeof(RemotingHelper)).InfoFormat("{0} registered for IPC as {1} #{2} (stand-in)", typeof(T).Name, typeof(TInterface).Name, id);
        }
    }

    public static class NotificationHelper
    {
        public static void SendClientNotification(ProblemSeverity severity, string message, Exception exception)
        {
            SendClientNotification(severity, message, null, exception);
        }

        public static void SendClientNotification(ProblemSeverity severity, string message, string key)
        {
            SendClientNotification(severity, message, key, null);
        }

        public static void SendClientNotification(ProblemSeverity severity, string message, string key, Exception exception)
        {
            var notification = severity + ": " + message + (key == null ? "" : " [" + key + "]") + (exception == null ? "" : ": " + exception.Message);
            RmsServer.Receive(RmsServer.Notifications, notification, "notification " + notification);
        }
    }

    public class ServiceRequest<T>
    {
        private readonly Func<T> call;

        public ServiceRequest(Func<T> call)
        {
            this.call = call;
        }

        public T CallSync()
        {
            if (!RmsServer.Reachable)
                throw new BrarovoServiceConnectionException(ConnectionResult.CONNECTION_IS_LOST);
            lock (RmsServer.Sessions)
            {
                return call();
            }
        }
    }

    public static class TransferServiceClientFactory
    {
        public static ImportService ImportService { get; } = new ImportService();

        public static ExportService ExportService { get; } = new ExportService();
    }

    public class ImportService
    {
        public ServiceRequest<object> ImportIncomingAndOutcomingInvoice(ExternalIncomingInvoice invoice, string customerCode, string revenueAccountCode, string writeoffAccountCode)
        {
            return new ServiceRequest<object>(() =>
            {
                invoice.Type = ExternalDocumentType.INCOMING_INVOICE;
                RmsServer.Receive(RmsServer.Invoices, invoice, "incoming invoice " + invoice.Number + " from " + invoice.SupplierCode + " to store " + invoice.StoreCode);
                if (customerCode != null)
                {
                    RmsServer.Receive(RmsServer.Invoices, new ExternalOutgoingInvoice
                    {
                        Type = ExternalDocumentType.OUTGOING_INVOICE,
                        Number = invoice.Number,
                        Date = invoice.Date,
                        CustomerCode = customerCode,
                        StoreCode = invoice.StoreCode,
                        RevenueAccountCode = revenueAccountCode,
                        WriteoffAccountCode = writeoffAccountCode,
                        Items = invoice.Items,
                    }, "outgoing invoice " + invoice.Number + " to " + customerCode);
                }
                return null;
            });
        }

        public ServiceRequest<object> ImportExternalSalesDataWithMappings(List<ExternalCafeSession> sessions, bool checkOnly, bool replaceExisting)
        {
            return new ServiceRequest<object>(() =>
            {
                if (!checkOnly)
                    RmsServer.StoreSessions(sessions, replaceExisting);
                return null;
            });
        }

        public ServiceRequest<object> ImportRKeeperMenuAndSales(RKeeperMenu menu, List<ExternalCafeSession> sessions, bool replaceSessions)
        {
            return new ServiceRequest<object>(() =>
            {
                RmsServer.Receive(RmsServer.Menus, RmsServer.Copy(menu), "R-Keeper menu of " + menu.Items.Count + " items, conception " + menu.Conception);
                if (sessions != null)
                    RmsServer.StoreSessions(sessions, replaceSessions);
                return null;
            });
        }
    }

    public class ExportService
    {
        public ServiceRequest<List<ExternalDocument>> GetAllDocumentHeaders(HashSet<ExternalDocumentType> types, bool sortByDate)
        {
            return new ServiceRequest<List<ExternalDocument>>(() =>
            {
                var documents = RmsServer.Invoices.Concat(RmsServer.Sessions.Select(s => (ExternalDocument)new ExternalProfitTaking
                {
                    Type = ExternalDocumentType.PROFIT_TAKING_DOCUMENT,
                    Number = s.SessionNumber.ToString(),
                    Date = s.OperDay.ToDateTime(),
                    ConceptionCode = s.ConceptionCode,
                    SessionNumber = s.SessionNumber,
                    CashRegisterNumber = s.CashRegisterNumber,
                })).Where(d => types.Contains(d.Type));
                return (sortByDate ? documents.OrderBy(d => d.Date) : documents).ToList();
            });
        }

        public ServiceRequest<Pair> ExportPriceListByRevision(int revision, ExternalMenu request)
        {
            return new ServiceRequest<Pair>(() => RmsServer.Revision > revision ? RmsServer.ExportPriceList(request) : null);
        }

        public ServiceRequest<Pair> ExportPriceListByDate(DateTime date, ExternalMenu request)
        {
            return new ServiceRequest<Pair>(() => RmsServer.PriceListChanged > date ? RmsServer.ExportPriceList(request) : null);
        }
    }

    public static class RmsServer
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(RmsServer));
        private static ExternalMenu priceList;

        public static bool Reachable { get; set; } = true;

        public static int Revision { get; private set; }

        public static DateTime PriceListChanged { get; private set; }

        public static List<ExternalDocument> Invoices { get; } = new List<ExternalDocument>();

        public static List<ExternalCafeSession> Sessions { get; } = new List<ExternalCafeSession>();

        public static List<RKeeperMenu> Menus { get; } = new List<RKeeperMenu>();

        public static List<string> Notifications { get; } = new List<string>();

        public static void SetPriceList(ExternalMenu menu)
        {
            lock (Sessions)
            {
                priceList = menu;
                PriceListChanged = DateTime.Now;
                Revision++;
                Log.InfoFormat("RMS: price list of {0} items set, revision {1}", menu.MenuItems.Count, Revision);
            }
        }

        internal static Pair ExportPriceList(ExternalMenu request)
        {
            if (priceList == null)
                return null;
            var menu = Copy(priceList);
            menu.DateFrom = request.DateFrom;
            menu.ClientType = request.ClientType;
            menu.IdAsExternalKey = request.IdAsExternalKey;
            menu.ConceptionCode = request.ConceptionCode;
            menu.MenuOnly = request.MenuOnly;
            if (request.MenuOnly)
                menu.PaymentTypes.Clear();
            Log.InfoFormat("RMS: price list revision {0} sent", Revision);
            return new Pair(menu, Revision);
        }

        internal static T Copy<T>(T obj)
        {
            var serializer = new XmlSerializer(typeof(T));
            var writer = new StringWriter();
            serializer.Serialize(writer, obj);
            return (T)serializer.Deserialize(new StringReader(writer.ToString()));
        }

        internal static void StoreSessions(List<ExternalCafeSession> sessions, bool replaceExisting)
        {
            foreach (var session in sessions)
            {
                var index = Sessions.FindIndex(s => s.ConceptionCode == session.ConceptionCode && s.SessionNumber == session.SessionNumber && s.CashRegisterNumber == session.CashRegisterNumber);
                if (index < 0)
                    Sessions.Add(session);
                else if (replaceExisting)
                    Sessions[index] = session;
                Log.InfoFormat("RMS: received cash session {0}, cash register {1}, department {2}, conception {3}, {4} dishes", session.SessionNumber, session.CashRegisterNumber, session.DepartmentId, session.ConceptionCode, session.Dishes.Count);
            }
        }

        internal static void Receive<T>(List<T> store, T item, string description)
        {
            lock (store)
            {
                store.Add(item);
            }
            Log.Info("RMS: received " + description);
        }
    }
}

namespace Brarovo.Transfer
{
    public class MappingType
    {
        public MappingType(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; private set; }

        public string Name { get; private set; }
    }

    public static class MappingConst
    {
        public static readonly MappingType R_KEEPER_TRANSFER_TYPE = new MappingType("RKEEPER", "R-Keeper");

        public static readonly MappingType EXTERNAL_MENU_ITEM_TYPE_MODIFIER = new MappingType("MODIFIER", "Модификатор");
    }
}
