/*
 * For each plug-in type, the test loads settings from a section, changes one path, saves them into
 * XML, loads them into a new instance and compares every property. A settings element without the
 * section must throw BrarovoException. The second theory checks that each plug-in's control panel
 * type can be created and is a DevExpress XtraUserControl.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using Brarovo.Framework.Common;
using Brarovo.IntegrationPlugin;
using DevExpress.XtraEditors;
using Xunit;

namespace Brarovo.Integration.RKeeper.Tests
{
    public class SettingsTests
    {
        [Theory]
        [InlineData(typeof(SalesWatcherPlugin), "salesWatcher", "OrdersPath")]
        [InlineData(typeof(ImportInvoicePlugin), "importInvoice", "ImportPath")]
        [InlineData(typeof(RKeeperPlugin), "rkeeper", "ExportPath")]
        public void SettingsAreSavedAndLoadedAgainAndNeedTheirSection(Type pluginType, string section, string pathProperty)
        {
            var xml = "<settings serverAddress=\"http://localhost:8080/\"><" + section + " /></settings>";
            // Passing true lets Activator use a non-public parameterless constructor.
            var plugin = (IPlugin)Activator.CreateInstance(pluginType, true);
            plugin.LoadSettings(xml);
            var property = plugin.Settings.GetType().GetProperty(pathProperty);
            property.SetValue(plugin.Settings, "changed");

            var document = new XmlDocument();
            document.LoadXml(xml);
            // Save writes into a fresh copy of the same XML, which the new instance then loads.
            plugin.Settings.Save(document.DocumentElement);
            var reloaded = (IPlugin)Activator.CreateInstance(pluginType, true);
            reloaded.LoadSettings(document.OuterXml);

            Assert.Equal("changed", property.GetValue(reloaded.Settings));
            // Equal compares each property's values with Equals, so every setting must survive the
            // round trip.
            foreach (var p in plugin.Settings.GetType().GetProperties())
            {
                Assert.Equal(p.GetValue(plugin.Settings), p.GetValue(reloaded.Settings));
            }
            Assert.Throws<BrarovoException>(() => ((IPlugin)Activator.CreateInstance(pluginType, true)).LoadSettings("<settings serverAddress=\"http://localhost:8080/\" />"));
        }

        [Theory]
        [InlineData(typeof(SalesWatcherPlugin))]
        [InlineData(typeof(RKeeperPlugin))]
        public void TheHostCanCreateTheControlPanel(Type pluginType)
        {
            var panelType = ((IPlugin)Activator.CreateInstance(pluginType, true)).GetControlPanelType();
            using (var panel = (Control)Activator.CreateInstance(panelType))
            {
                Assert.IsAssignableFrom<XtraUserControl>(panel);
            }
        }
    }
}
