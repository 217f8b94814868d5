using System;
using System.IO;
using System.Linq;
using System.Threading;
using Brarovo.Common;
using Brarovo.Data;
using Brarovo.Framework.Common;
using Xunit;

namespace Brarovo.Integration.RKeeper.Tests
{
    // log4net's protocol repository can be made once a process: one started plug-in serves the tests.
    public class InvoicePluginFixture : IDisposable
    {
        public const int Id = 41;
        public const string Columns = "Id;AbbrNumber;Date;Supplier;Store;Product;Amount;Sum";
        public readonly string ImportPath = TestHelper.NewFolder();
        public readonly string ProtocolDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InvoicesProtocol");
        internal readonly ImportInvoicePlugin Plugin = new ImportInvoicePlugin { ID = Id };

        public InvoicePluginFixture()
        {
            TestHelper.WriteTable(Path.Combine(ImportPath, "day1"), "Invoices.db", Columns,
                "11;IN;01.12.2026;S1;KITCHEN;P1;1.5;150.00",
                "12;IN;01.12.2026;S1;BAR;P2;2;40.00",
                "12;IN;01.12.2026;S1;BAR;P3;1;10.00");
            File.Delete(Path.Combine(ProtocolDirectory, "unprocessed-" + Id + ".xml"));
            File.Delete(Path.Combine(ProtocolDirectory, "protocol-" + Id + ".log"));
            Plugin.LoadSettings(TestHelper.Settings("importInvoice", "importPath=\"" + ImportPath + "\" storeMapping=\"KITCHEN=90;BAR=91\" " +
                "supplierMapping=\"S1=4\" createOutgoingForStores=\"91\" outgoingSupplierMapping=\"4=C4\" errorCount=\"1\" useFolderWatching=\"True\""));
            Plugin.Start();
        }

        public string Protocol
        {
            get { return File.ReadAllText(Path.Combine(ProtocolDirectory, "protocol-" + Id + ".log")); }
        }

        public static bool Arrived(string number, ExternalDocumentType type = ExternalDocumentType.INCOMING_INVOICE)
        {
            lock (RmsServer.Invoices)
            {
                return RmsServer.Invoices.Any(i => i.Number == number && i.Type == type);
            }
        }

        public void WaitForFirstPass()
        {
            TestHelper.WaitUntil(() => Arrived("IN011") && Arrived("IN012"), "the invoices present at the start");
        }

        public void Dispose()
        {
            Plugin.Stop();
        }
    }

    public class InvoiceImportTests : IClassFixture<InvoicePluginFixture>
    {
        private readonly InvoicePluginFixture fixture;

        public InvoiceImportTests(InvoicePluginFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void InvoicesArriveWithTheOutgoingOneAndOnlyOnce()
        {
            fixture.WaitForFirstPass();
            var outgoing = (ExternalOutgoingInvoice)RmsServer.Invoices.Single(i => i.Type == ExternalDocumentType.OUTGOING_INVOICE && i.Number == "IN012");
            Assert.Equal("C4", outgoing.CustomerCode);
            Assert.False(InvoicePluginFixture.Arrived("IN011", ExternalDocumentType.OUTGOING_INVOICE));
            var incoming = (ExternalIncomingInvoice)RmsServer.Invoices.Single(i => i.Number == "IN012" && i.Type == ExternalDocumentType.INCOMING_INVOICE);
            Assert.Equal(new[] { "4", "91", "2" }, new[] { incoming.SupplierCode, incoming.StoreCode, incoming.Items.Count.ToString() });
            Assert.Contains("Imported: Id=[11]", fixture.Protocol);
            Assert.Contains("Imported: Id=[12]", fixture.Protocol);

            TestHelper.WriteTable(Path.Combine(fixture.ImportPath, "day2"), "Invoices.db", InvoicePluginFixture.Columns, "13;IN;02.12.2026;S1;KITCHEN;P1;1;100.00");
            TestHelper.WaitUntil(() => InvoicePluginFixture.Arrived("IN013"), "the invoice of a folder made after the start");

            var count = RmsServer.Invoices.Count;
            TestHelper.RunPeriodicalProcess(fixture.Plugin);
            Thread.Sleep(12000);
            Assert.Equal(count, RmsServer.Invoices.Count);
        }

        [Fact]
        public void AFailingInvoiceIsNotifiedAndGivenUpWhileTheGoodOneArrives()
        {
            fixture.WaitForFirstPass();
            TestHelper.WriteTable(Path.Combine(fixture.ImportPath, "day3"), "Invoices.db", InvoicePluginFixture.Columns,
                "21;IN;03.12.2026;UNKNOWN;KITCHEN;P1;1;100.00",
                "22;IN;03.12.2026;S1;KITCHEN;P1;1;100.00");
            TestHelper.WaitUntil(() => InvoicePluginFixture.Arrived("IN022"), "the good invoice of the pass");
            Func<int> failures = () => RmsServer.Notifications.Count(n => n.StartsWith("ERROR") && n.Contains("Id=[21]") && n.Contains("UNKNOWN"));
            TestHelper.WaitUntil(() => failures() == 1, "the notification of the failed invoice");
            Assert.False(InvoicePluginFixture.Arrived("IN021"));
            Assert.Contains("Import failed", fixture.Protocol);
            Assert.Contains("Id=[21]", fixture.Protocol);
            Assert.Contains("<string>IN021</string>", File.ReadAllText(Path.Combine(fixture.ProtocolDirectory, "unprocessed-" + InvoicePluginFixture.Id + ".xml")));

            TestHelper.RunPeriodicalProcess(fixture.Plugin);
            Thread.Sleep(12000);
            Assert.Equal(1, failures());
        }

        [Fact]
        public void AMissingImportPathStopsTheStart()
        {
            var plugin = new ImportInvoicePlugin { ID = 42 };
            plugin.LoadSettings(TestHelper.Settings("importInvoice", "importPath=\"" + Path.Combine(fixture.ImportPath, "missing") + "\""));
            var error = Assert.Throws<BrarovoException>(() => plugin.Start());
            Assert.Equal("Не настоена директория с накладными", error.Message);
        }
    }
}
