/*
 * Exercises SalesWatcherPlugin against a temporary orders folder with two restaurant subfolders. A
 * Sales.db table written into a dated subfolder should lead to a cafe session in
 * RmsServer.Sessions with that restaurant's department and conception, and, when enabled, menu
 * tables are imported and backed up. Each test builds its own instance, folder and random
 * conception prefix, so sessions other tests left in the shared server never match Session's
 * filter. Start records every plug-in it starts, and Stop, called in each test's finally, stops
 * them all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Brarovo.Common;
using Brarovo.Data;
using Brarovo.Framework.Common;
using Xunit;

namespace Brarovo.Integration.RKeeper.Tests
{
    public class SalesWatcherTests
    {
        private const string SalesColumns = "Session;CashRegister;Date;Dish;Amount;Sum;Reserve;Deleted";
        private readonly string orders = TestHelper.NewFolder();
        /// <summary>
        /// Eight hex characters of a new GUID; Start appends 1 or 2 per restaurant folder.
        /// </summary>
        private readonly string conception = Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly List<SalesWatcherPlugin> started = new List<SalesWatcherPlugin>();

        // A chain: two restaurant folders under OrdersPath, each with its department and conception.
        private SalesWatcherPlugin Start(string attributes)
        {
            Directory.CreateDirectory(Path.Combine(orders, "Rest1"));
            Directory.CreateDirectory(Path.Combine(orders, "Rest2"));
            var plugin = new SalesWatcherPlugin { ID = 51 };
            // Rest1 maps to department 01 and conception prefix+1, Rest2 to 02 and prefix+2.
            // salesMask is the pattern that subfolder names must fit to be read as sales days.
            plugin.LoadSettings(TestHelper.Settings("salesWatcher", "ordersPath=\"" + orders + "\" salesMask=\"yyyyMMdd\" " +
                "folderToDepartmentId=\"Rest1=01;Rest2=02\" folderToConceptionId=\"Rest1=" + conception + "1;Rest2=" + conception + "2\" " + attributes));
            plugin.Start();
            started.Add(plugin);
            return plugin;
        }

        private static string MenuFolder()
        {
            var menu = TestHelper.NewFolder();
            // Dish 101 has a KitRoleItem.db row and 201 has none; the menu checks count these two
            // items.
            TestHelper.WriteTable(menu, "Item.db", "Id;Name;GroupId;Price;Type;IncludedInMenu", "101;Борщ;1;250.00;DISH;1", "201;Морс;2;120.00;DISH;1");
            TestHelper.WriteTable(menu, "MenuGroup.db", "Id;Name", "1;Супы", "2;Напитки");
            TestHelper.WriteTable(menu, "CookingStation.db", "Id;Name", "1;Кухня");
            TestHelper.WriteTable(menu, "KitRoleItem.db", "ItemId;StationId", "101;1");
            TestHelper.WriteTable(menu, "PaymentType.db", "Id;Name", "1;Наличные");
            return menu;
        }

        private void WriteSales(string relativeFolder, string session, string date)
        {
            // One row: the given session on cash register 1, two of dish 101 for 500.00, with
            // Reserve and Deleted 0.
            TestHelper.WriteTable(Path.Combine(orders, relativeFolder), "Sales.db", SalesColumns, session + ";1;" + date + ";101;2;500.00;0;0");
        }

        private ExternalCafeSession Session(int number, string conceptionSuffix)
        {
            // Sessions are added by the plug-in's imports while the test polls, so the scan holds
            // the list's lock.
            lock (RmsServer.Sessions)
            {
                return RmsServer.Sessions.FirstOrDefault(s => s.SessionNumber == number && s.ConceptionCode == conception + conceptionSuffix);
            }
        }

        private void Stop()
        {
            started.ForEach(p => p.Stop());
        }

        [Fact]
        public void ANewSalesFolderIsImportedWithItsRestaurantAndTheMenu()
        {
            var menu = MenuFolder();
            var backup = TestHelper.NewFolder();
            Start("timoutToImportInSec=\"1\" importMenu=\"True\" menuPath=\"" + menu + "\" buckupMenu=\"True\" saveToXml=\"True\" backupFolder=\"" + backup + "\"");
            try
            {
                // Session 31 in Rest2 should arrive with department 02 and conception prefix+2,
                // its dish 101 named from the menu's Item.db.
                WriteSales(Path.Combine("Rest2", "20261205"), "31", "05.12.2026");
                TestHelper.WaitUntil(() => Session(31, "2") != null, "the sessions of the new folder");

                var session = Session(31, "2");
                Assert.Equal("02", session.DepartmentId);
                Assert.Equal("Борщ", session.Dishes.Single().DishName);
                // Menus is copied with ToList before the scan, and that conception's menu must
                // hold both items.
                Assert.Contains(RmsServer.Menus.ToList(), m => m.Conception == conception + "2" && m.Items.Count == 2);
                // The expected backups are the menu tables under a folder for today, the sales as
                // XML named by the sales date, and exactly one Menu-*.xml file.
                Assert.True(File.Exists(Path.Combine(backup, "Menu", DateTime.Now.ToString("yyyy-MM-dd"), "KitRoleItem.db")));
                Assert.True(File.Exists(Path.Combine(backup, "Sale-05.12.2026.xml")));
                Assert.Contains("<RKeeperMenu", File.ReadAllText(Directory.GetFiles(backup, "Menu-*.xml").Single()));
            }
            finally
            {
                Stop();
            }
        }

        [Fact]
        public void ThePeriodicScanImportsOnlyTheSalesThatRmsLacks()
        {
            WriteSales(Path.Combine("Rest1", "20261206"), "41", "06.12.2026");
            WriteSales(Path.Combine("Rest2", "20261206"), "42", "06.12.2026");
            WriteSales(Path.Combine("Rest1", "20090101"), "43", "01.01.2009");
            // Session 42 is already on the server, marked by its DepartmentId, so the check below
            // shows whether the plug-in sent it again.
            var inRms = new ExternalCafeSession { SessionNumber = 42, CashRegisterNumber = 1, ConceptionCode = conception + "2", OperDay = new OperDay(), DepartmentId = "in RMS" };
            TransferServiceClientFactory.ImportService.ImportExternalSalesDataWithMappings(new List<ExternalCafeSession> { inRms }, false, true).CallSync();
            // All three folders exist before Start, so only the start-up scan can find them.
            Start("");
            try
            {
                TestHelper.WaitUntil(() => Session(41, "1") != null, "the sales that RMS lacks");
                Assert.Equal("01", Session(41, "1").DepartmentId);
                Assert.Equal("in RMS", Session(42, "2").DepartmentId);
                // The session in the folder of a much earlier day is expected to be left out.
                Assert.Null(Session(43, "1"));
            }
            finally
            {
                Stop();
            }
        }

        [Fact]
        public void AMenuChangeImportsTheMenuForEachConception()
        {
            var menu = MenuFolder();
            Start("timoutToImportInSec=\"1\" importMenu=\"True\" menuPath=\"" + menu + "\"");
            try
            {
                // A third row changes Item.db, and both conceptions must then get a three-item
                // menu.
                File.AppendAllText(Path.Combine(menu, "Item.db"), "301;Чай;2;80.00;DISH;1\n");
                foreach (var suffix in new[] { "1", "2" })
                {
                    TestHelper.WaitUntil(() => RmsServer.Menus.ToList().Any(m => m.Conception == conception + suffix && m.Items.Count == 3), "the menu of conception " + suffix);
                }
            }
            finally
            {
                Stop();
            }
        }

        [Fact]
        public void TheStartNeedsTheOrdersAndTheMenuFolders()
        {
            var missing = Path.Combine(orders, "missing");
            var plugin = new SalesWatcherPlugin();
            plugin.LoadSettings(TestHelper.Settings("salesWatcher", "ordersPath=\"" + missing + "\""));
            Assert.Equal("Не настоена директория с продажами", Assert.Throws<BrarovoException>(() => plugin.Start()).Message);

            // LoadSettings can be called again on the unstarted plug-in. With importMenu, the menu
            // folder is checked as well, with its own message.
            plugin.LoadSettings(TestHelper.Settings("salesWatcher", "ordersPath=\"" + orders + "\" importMenu=\"True\" menuPath=\"" + missing + "\""));
            Assert.Equal("Не настоена директория с меню", Assert.Throws<BrarovoException>(() => plugin.Start()).Message);
        }

        [Fact]
        public void AFolderOffTheMaskIsLeftAlone()
        {
            Start("timoutToImportInSec=\"1\"");
            try
            {
                // The first folder name does not fit the yyyyMMdd mask and the second does.
                // Waiting for 52 and then two more seconds gives the plug-in time to have seen 51
                // too.
                WriteSales(Path.Combine("Rest1", "day-8"), "51", "07.12.2026");
                WriteSales(Path.Combine("Rest1", "20261207"), "52", "07.12.2026");
                TestHelper.WaitUntil(() => Session(52, "1") != null, "the sales of the folder that fits the mask");
                Thread.Sleep(2000);
                Assert.Null(Session(51, "1"));
            }
            finally
            {
                Stop();
            }
        }

        [Fact]
        public void WhileTheServerIsUnreachableNothingIsImportedNorNotified()
        {
            Start("timoutToImportInSec=\"1\"");
            var notifications = RmsServer.Notifications.Count;
            try
            {
                // The notification count was taken before this point, and while the server is
                // unreachable a new folder must neither import nor notify.
                RmsServer.Reachable = false;
                WriteSales(Path.Combine("Rest1", "20261208"), "61", "08.12.2026");
                Thread.Sleep(3000);
                Assert.Null(Session(61, "1"));
                Assert.Equal(notifications, RmsServer.Notifications.Count);

                RmsServer.Reachable = true;
                // A folder made after the server answers again must still be imported.
                WriteSales(Path.Combine("Rest2", "20261208"), "62", "08.12.2026");
                TestHelper.WaitUntil(() => Session(62, "2") != null, "the sales of a folder made after the server answers again");
            }
            finally
            {
                // Reset before Stop because RmsServer is static and shared by every test.
                RmsServer.Reachable = true;
                Stop();
            }
        }

        [Fact]
        public void TheLockIsRefusedUntilItIsFreed()
        {
            // A second GetLock must be refused until FreeLock. Assert.Throws<Exception> accepts
            // exactly that type, not a subclass.
            LockHelper.GetLock();
            try
            {
                Assert.Throws<Exception>(() => LockHelper.GetLock());
            }
            finally
            {
                LockHelper.FreeLock();
            }
            LockHelper.GetLock();
            LockHelper.FreeLock();
        }
    }
}
