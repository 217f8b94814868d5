/*
 * Runs one ImportInvoicePlugin, shared by every test of the class through an xUnit class fixture,
 * against a temporary import folder that already holds a day1 Invoices.db table. The tests check
 * what reaches RmsServer.Invoices and Notifications, and what the plug-in writes to its protocol
 * log and unprocessed XML. The fixture clears that plug-in's two files and loads settings before
 * it calls Start, and Dispose stops it after the last test. The plug-in and its files outlive each
 * test, so every test first waits for the start-up pass and then adds its own dayN folder with
 * fresh ids, which keeps its checks independent of test order.
 */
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
    // One started plug-in serves the tests.
    public class InvoicePluginFixture : IDisposable
    {
        /// <summary>
        /// The ID is part of the protocol and unprocessed file names, so the other plug-ins here
        /// use other IDs to keep their files apart.
        /// </summary>
        public const int Id = 41;
        public const string Columns = "Id;AbbrNumber;Date;Supplier;Store;Product;Amount;Sum";
        public readonly string ImportPath = TestHelper.NewFolder();
        public readonly string ProtocolDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InvoicesProtocol");
        internal readonly ImportInvoicePlugin Plugin = new ImportInvoicePlugin { ID = Id };

        public InvoicePluginFixture()
        {
            // Rows sharing an Id form one invoice, so id 12 arrives as IN012 with two items. The
            // waits expect AbbrNumber joined to the Id padded to three digits: 11 gives IN011.
            TestHelper.WriteTable(Path.Combine(ImportPath, "day1"), "Invoices.db", Columns,
                "11;IN;01.12.2026;S1;KITCHEN;P1;1.5;150.00",
                "12;IN;01.12.2026;S1;BAR;P2;2;40.00",
                "12;IN;01.12.2026;S1;BAR;P3;1;10.00");
            // Leftovers from an earlier run are removed so the protocol checks see only this run.
            File.Delete(Path.Combine(ProtocolDirectory, "unprocessed-" + Id + ".xml"));
            File.Delete(Path.Combine(ProtocolDirectory, "protocol-" + Id + ".log"));
            // KITCHEN maps to store 90 and BAR to 91. Only 91 is in createOutgoingForStores, so
            // IN012 should also give an outgoing invoice for customer C4 (supplier 4 via
            // outgoingSupplierMapping) and IN011 none. S1 is the only mapped supplier, which the
            // failure test relies on.
            Plugin.LoadSettings(TestHelper.Settings("importInvoice", "importPath=\"" + ImportPath + "\" storeMapping=\"KITCHEN=90;BAR=91\" " +
                "supplierMapping=\"S1=4\" createOutgoingForStores=\"91\" outgoingSupplierMapping=\"4=C4\" errorCount=\"1\" useFolderWatching=\"True\""));
            Plugin.Start();
        }

        public string Protocol
        {
            get { return File.ReadAllText(Path.Combine(ProtocolDirectory, "protocol-" + Id + ".log")); }
        }

        public string Unprocessed
        {
            get { return File.ReadAllText(Path.Combine(ProtocolDirectory, "unprocessed-" + Id + ".xml")); }
        }

        public static bool Arrived(string number, ExternalDocumentType type = ExternalDocumentType.INCOMING_INVOICE)
        {
            // Tests poll this while the plug-in imports, so the scan holds the list's lock; that
            // only excludes writers locking the same object.
            lock (RmsServer.Invoices)
            {
                return RmsServer.Invoices.Any(i => i.Number == number && i.Type == type);
            }
        }

        public void WaitForFirstPass()
        {
            // Each test calls this first, so the start-up pass is done before it counts invoices
            // or restarts the plug-in.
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
            // Single throws on none or on a duplicate, so this proves exactly one outgoing copy.
            var outgoing = (ExternalOutgoingInvoice)RmsServer.Invoices.Single(i => i.Type == ExternalDocumentType.OUTGOING_INVOICE && i.Number == "IN012");
            Assert.Equal("C4", outgoing.CustomerCode);
            Assert.False(InvoicePluginFixture.Arrived("IN011", ExternalDocumentType.OUTGOING_INVOICE));
            var incoming = (ExternalIncomingInvoice)RmsServer.Invoices.Single(i => i.Number == "IN012" && i.Type == ExternalDocumentType.INCOMING_INVOICE);
            Assert.Equal(new[] { "4", "91", "2" }, new[] { incoming.SupplierCode, incoming.StoreCode, incoming.Items.Count.ToString() });
            Assert.Contains("Imported: Id=[11]", fixture.Protocol);
            Assert.Contains("Imported: Id=[12]", fixture.Protocol);

            // The day2 folder is made after Start, so it can only arrive through folder watching.
            TestHelper.WriteTable(Path.Combine(fixture.ImportPath, "day2"), "Invoices.db", InvoicePluginFixture.Columns, "13;IN;02.12.2026;S1;KITCHEN;P1;1;100.00");
            TestHelper.WaitUntil(() => InvoicePluginFixture.Arrived("IN013"), "the invoice of a folder made after the start");

            // A forced periodic pass plus a fixed wait must leave the count unchanged, so nothing
            // is imported twice.
            var count = RmsServer.Invoices.Count;
            TestHelper.RunPeriodicalProcess(fixture.Plugin);
            Thread.Sleep(12000);
            Assert.Equal(count, RmsServer.Invoices.Count);
        }

        [Fact]
        public void AFailingInvoiceIsNotifiedAndGivenUpWhileTheGoodOneArrives()
        {
            fixture.WaitForFirstPass();
            // UNKNOWN is not in supplierMapping, so id 21 fails while id 22 of the same table
            // arrives.
            TestHelper.WriteTable(Path.Combine(fixture.ImportPath, "day3"), "Invoices.db", InvoicePluginFixture.Columns,
                "21;IN;03.12.2026;UNKNOWN;KITCHEN;P1;1;100.00",
                "22;IN;03.12.2026;S1;KITCHEN;P1;1;100.00");
            TestHelper.WaitUntil(() => InvoicePluginFixture.Arrived("IN022"), "the good invoice of the pass");
            // Counts ERROR notifications naming both the id and the unmapped supplier, so each
            // failed invoice is counted on its own.
            Func<string, int> failures = id => RmsServer.Notifications.Count(n => n.StartsWith("ERROR") && n.Contains("Id=[" + id + "]") && n.Contains("UNKNOWN"));
            TestHelper.WaitUntil(() => failures("21") == 1, "the notification of the failed invoice");
            Assert.False(InvoicePluginFixture.Arrived("IN021"));
            Assert.Contains("Import failed", fixture.Protocol);
            Assert.Contains("Id=[21]", fixture.Protocol);
            Assert.Contains("<string>IN021</string>", fixture.Unprocessed);

            // The next pass gives up on another failing invoice as the first was; a restart keeps both given up, each once.
            TestHelper.WriteTable(Path.Combine(fixture.ImportPath, "day7"), "Invoices.db", InvoicePluginFixture.Columns, "23;IN;07.12.2026;UNKNOWN;KITCHEN;P1;1;100.00");
            TestHelper.WaitUntil(() => failures("23") == 1, "the notification of the next failed invoice");
            // After the restart neither given-up invoice may be notified again.
            fixture.Plugin.Stop();
            fixture.Plugin.Start();
            Thread.Sleep(12000);
            Assert.Equal(new[] { 1, 1 }, new[] { failures("21"), failures("23") });
            var unprocessed = fixture.Unprocessed;
            // IndexOf equal to LastIndexOf means at most one occurrence; with the earlier Contains
            // check, exactly one.
            Assert.Equal(unprocessed.IndexOf("<string>IN021</string>"), unprocessed.LastIndexOf("<string>IN021</string>"));
        }

        [Fact]
        public void APluginStartsAgainAndBesideAnotherEachWithItsOwnProtocol()
        {
            fixture.WaitForFirstPass();
            // Checks that Start works after Stop; the fixture keeps using the restarted instance
            // afterwards.
            fixture.Plugin.Stop();
            fixture.Plugin.Start();
            TestHelper.WriteTable(Path.Combine(fixture.ImportPath, "day4"), "Invoices.db", InvoicePluginFixture.Columns, "31;IN;04.12.2026;S1;KITCHEN;P1;1;100.00");
            TestHelper.WaitUntil(() => InvoicePluginFixture.Arrived("IN031"), "the invoice after the restart");

            var otherPath = TestHelper.NewFolder();
            TestHelper.WriteTable(Path.Combine(otherPath, "day5"), "Invoices.db", InvoicePluginFixture.Columns, "32;IN;05.12.2026;S1;KITCHEN;P1;1;100.00");
            // The second plug-in's own protocol is cleared first so the checks below see only this
            // run.
            var otherProtocol = Path.Combine(fixture.ProtocolDirectory, "protocol-43.log");
            File.Delete(otherProtocol);
            var other = new ImportInvoicePlugin { ID = 43 };
            other.LoadSettings(TestHelper.Settings("importInvoice", "importPath=\"" + otherPath + "\" storeMapping=\"KITCHEN=90\" supplierMapping=\"S1=4\""));
            // The finally stops the second plug-in even when a wait times out.
            try
            {
                other.Start();
                TestHelper.WaitUntil(() => InvoicePluginFixture.Arrived("IN032"), "the invoice of the second plug-in");
                TestHelper.WriteTable(Path.Combine(fixture.ImportPath, "day6"), "Invoices.db", InvoicePluginFixture.Columns, "33;IN;06.12.2026;S1;KITCHEN;P1;1;100.00");
                TestHelper.WaitUntil(() => InvoicePluginFixture.Arrived("IN033"), "the invoice of the first plug-in beside the second");
            }
            finally
            {
                other.Stop();
            }
            Assert.Contains("Imported: Id=[32]", File.ReadAllText(otherProtocol));
            Assert.DoesNotContain("Id=[33]", File.ReadAllText(otherProtocol));
            Assert.Contains("Imported: Id=[33]", fixture.Protocol);
            Assert.DoesNotContain("Id=[32]", fixture.Protocol);
            // Id 31 must be logged once despite the restart; the protocol text is the failure
            // message.
            var imported = fixture.Protocol.IndexOf("Imported: Id=[31]");
            Assert.True(imported >= 0 && imported == fixture.Protocol.LastIndexOf("Imported: Id=[31]"), fixture.Protocol);
        }

        [Fact]
        public void AMissingImportPathStopsTheStart()
        {
            // Never started, so nothing needs stopping.
            var plugin = new ImportInvoicePlugin { ID = 42 };
            plugin.LoadSettings(TestHelper.Settings("importInvoice", "importPath=\"" + Path.Combine(fixture.ImportPath, "missing") + "\""));
            // Start throws instead of starting when the import folder does not exist.
            var error = Assert.Throws<BrarovoException>(() => plugin.Start());
            Assert.Equal("Не настоена директория с накладными", error.Message);
        }
    }
}
