/*
 * Exercises RKeeperPlugin's menu export into a temporary DB folder. Each test calls Prepare to
 * save an export history and put a price list on the test server, then starts the plug-in with
 * extra settings. It waits for the history file or a notification and checks the written tables,
 * the backup zip, the log and the network shares. xUnit builds a new instance per test, so each
 * test has its own folder and its own snapshot of the notification count. Dispose stops the
 * plug-in and deletes the history file.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Brarovo.Common;
using Brarovo.Data;
using Brarovo.Framework.Common;
using Xunit;

namespace Brarovo.Integration.RKeeper.Tests
{
    public class MenuExportTests : IDisposable
    {
        private const string Server = "http://localhost:8080/";
        private readonly string root = TestHelper.NewFolder();
        private readonly string historyFile = Path.Combine(Path.GetDirectoryName(typeof(ExportHistory).Assembly.Location), "ExportHistory-localhost.xml");
        /// <summary>
        /// Taken when the instance is built, so NewNotifications returns only what this test
        /// raised.
        /// </summary>
        private readonly int notifications = RmsServer.Notifications.Count;
        private RKeeperPlugin plugin;

        private string ExportPath
        {
            get { return Path.Combine(root, "DB"); }
        }

        private string Backup
        {
            get { return Path.Combine(root, "backup"); }
        }

        // The history of the last export and a price list on the server: newer than that export, or not.
        private void Prepare(DateTime lastExportedDate, bool newerPriceList)
        {
            TestHelper.WriteTable(ExportPath, "Item.db", "Id;Name;GroupId;Price;Type;IncludedInMenu", "1;Old;1;1.00;DISH;1");
            var priceList = new ExternalMenu { DepartmentId = "01" };
            // Items go in out of id order and include a modifier, both of which the first test's
            // expected table checks.
            priceList.MenuItems.AddRange(new[] { Item(201, "DISH"), Item(301, "MODIFIER"), Item(101, "DISH") });
            priceList.MenuGroups.Add(new ExternalMenuGroup { Id = 1, Name = "Меню" });
            priceList.PaymentTypes.Add(new ExternalPaymentType { Id = 1, Name = "Наличные" });
            ExportHistory.SetServer(Server);
            ExportHistory.Instance.LastExportedDate = lastExportedDate;
            // With newerPriceList the saved revision equals the server's revision read before
            // SetPriceList; otherwise it is one higher. The one old row in Item.db lets a failed
            // write be checked for restoration.
            ExportHistory.Instance.LastRevision = RmsServer.Revision + (newerPriceList ? 0 : 1);
            ExportHistory.Save();
            RmsServer.SetPriceList(priceList);
        }

        private static ExternalMenuItem Item(int id, string type)
        {
            return new ExternalMenuItem { Id = id, Name = "Блюдо " + id, GroupId = 1, Price = 10m, Type = type };
        }

        private void Start(string attributes)
        {
            plugin = new RKeeperPlugin { ID = 61 };
            plugin.LoadSettings(TestHelper.Settings("rkeeper", "exportPath=\"" + ExportPath + "\" backupFolder=\"" + Backup + "\" " + attributes));
            plugin.Start();
        }

        private string[] Items()
        {
            return File.ReadAllLines(Path.Combine(ExportPath, "Item.db"));
        }

        private bool HistoryHas(string text)
        {
            // False while the file is missing, so waits keep polling rather than throw.
            return File.Exists(historyFile) && File.ReadAllText(historyFile).Contains(text);
        }

        private string[] NewNotifications()
        {
            return RmsServer.Notifications.Skip(notifications).ToArray();
        }

        public void Dispose()
        {
            if (plugin != null)
            {
                plugin.Stop();
            }
            File.Delete(historyFile);
        }

        [Fact]
        public void TheScheduledExportWritesANewerPriceListOnce()
        {
            Prepare(DateTime.Now.Date, true);
            Win32Share.Create(root, "RK-" + Path.GetFileName(root), Win32Share.ShareType.Disk, 10, "R-Keeper");
            Start("restartRKAtExport=\"True\" rkWorkingDirectory=\"" + root + "\"");
            TestHelper.WaitUntil(() => HistoryHas("<LastRevision>" + RmsServer.Revision + "</LastRevision>") && HistoryHas("<ExportItem>"), "the export in the history");

            // The old row is gone, rows are ordered by id, the price 10m is written as 10, and the
            // MODIFIER row gets IncludedInMenu 0.
            Assert.Equal(new[] { "Id;Name;GroupId;Price;Type;IncludedInMenu", "101;Блюдо 101;1;10;DISH;1", "201;Блюдо 201;1;10;DISH;1", "301;Блюдо 301;1;10;MODIFIER;0" }, Items());
            Assert.True(File.Exists(Path.Combine(ExportPath, "PaymentType.db")));
            // Single demands exactly one zip in the backup folder and exactly one entry in it.
            using (var zip = ZipFile.OpenRead(Directory.GetFiles(Backup, "*.zip").Single()))
            {
                Assert.Equal("Item.db", zip.Entries.Single().Name);
            }
            // The share is disconnected for the export and exists again afterwards.
            Assert.True(TestHelper.Logged("Disconect share at " + root));
            Assert.Contains(Win32Share.GetAllShares(), s => s.Path == root);
            Assert.True(TestHelper.Logged("R-Keeper cash server stopped in " + root));
            Assert.True(TestHelper.Logged("R-Keeper cash server started in " + root));

            // With the table deleted, a forced periodic pass that leaves it absent shows the same
            // price list is not exported twice.
            File.Delete(Path.Combine(ExportPath, "Item.db"));
            TestHelper.RunPeriodicalProcess(plugin);
            Assert.False(File.Exists(Path.Combine(ExportPath, "Item.db")));
        }

        [Fact]
        public void AfterTheExportTimeOfTheNextDayTheExportGoesByDate()
        {
            Prepare(DateTime.Now.Date.AddDays(-2), false);
            Start("dailyExportTimeInMin=\"0\"");
            // The history's date must become today at midnight, in XML date-time form.
            TestHelper.WaitUntil(() => HistoryHas("<LastExportedDate>" + DateTime.Now.ToString("yyyy-MM-dd") + "T00:00:00"), "the new date in the history");
            Assert.Contains("101;Блюдо 101;1;10;DISH;1", Items());
        }

        [Fact]
        public void TheExportOnDemandExportsTheWholePriceListOrReturnsTheError()
        {
            Prepare(DateTime.Now.Date, false);
            Start("exportMenuOnly=\"True\"");

            // ExportMenu returns null on success and an error text otherwise. exportMenuOnly gives
            // four lines (the header and three items) and no payment types.
            Assert.Null(plugin.ExportMenu());
            Assert.Equal(4, Items().Length);
            Assert.False(File.Exists(Path.Combine(ExportPath, "PaymentType.db")));

            // RmsServer is static and shared, so reachability is restored in finally.
            RmsServer.Reachable = false;
            try
            {
                Assert.Contains(typeof(BrarovoServiceConnectionException).Name, plugin.ExportMenu());
            }
            finally
            {
                RmsServer.Reachable = true;
            }
        }

        [Fact]
        public void AFailedWriteRestoresTheTablesAndTheSharesAndIsNotified()
        {
            Prepare(DateTime.Now.Date, true);
            // A directory named PaymentType.db makes writing that table fail; Item.db is then
            // expected to keep its old row.
            Directory.CreateDirectory(Path.Combine(ExportPath, "PaymentType.db"));
            Win32Share.Create(ExportPath, "RK-" + Path.GetFileName(root), Win32Share.ShareType.Disk, 10, "R-Keeper");
            Start("");
            TestHelper.WaitUntil(() => NewNotifications().Any(n => n.Contains("Ошибка при экспорте меню для R-Keeper")), "the notification of the failed export");

            Assert.Equal("1;Old;1;1.00;DISH;1", Items()[1]);
            Assert.True(TestHelper.Logged("Disconect share at " + ExportPath));
            Assert.Contains(Win32Share.GetAllShares(), s => s.Path == ExportPath);
        }

        [Fact]
        public void AMissingCashServerIsNotifiedAndTheExportStands()
        {
            Prepare(DateTime.Now.Date, true);
            // This working directory does not exist, so stopping the cash server fails; a
            // notification is expected and the export still goes on.
            Start("restartRKAtExport=\"True\" rkWorkingDirectory=\"" + Path.Combine(root, "missing") + "\"");
            TestHelper.WaitUntil(() => HistoryHas("<ExportItem>"), "the export in the history");

            Assert.Contains(NewNotifications(), n => n.Contains("Ошибка при остановке кассового сервера"));
            Assert.Contains("101;Блюдо 101;1;10;DISH;1", Items());
        }
    }
}
