/*
 * Runs one plug-in in a console process as the integration service would. It creates the plug-in
 * class named on the command line, loads its settings file and can seed the in-memory RMS price
 * list. It then either shows a settings window, or starts the plug-in, can export the menu, waits
 * and stops it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using Brarovo.Common;
using Brarovo.Data;
using Brarovo.Integration.RKeeper;
using Brarovo.IntegrationPlugin;
using log4net.Config;

namespace PluginHost
{
    /// <summary>
    /// Пример хоста: делает за службу интеграции то, что она делает с плагином
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The --panel window needs the single-threaded apartment that Windows Forms requires.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("PluginHost <plug-in class> <settings file> [--seconds N] [--pricelist FILE] [--export] [--panel]");
                return 1;
            }
            BasicConfigurator.Configure();
            // args[0] is a bare class name, looked up in the R-Keeper plug-in's assembly; an
            // unknown name throws instead of giving null.
            var pluginType = typeof(RKeeperPlugin).Assembly.GetType("Brarovo.Integration.RKeeper." + args[0], true);
            var plugin = (IPlugin)Activator.CreateInstance(pluginType, true);
            plugin.ID = 1;
            plugin.LoadSettings(File.ReadAllText(args[1]));

            // The price list is set before either the panel or Start, so it is already in place
            // when the plug-in starts.
            var priceList = Option(args, "--pricelist");
            if (priceList != null)
            {
                using (var stream = File.OpenRead(priceList))
                {
                    RmsServer.SetPriceList((ExternalMenu)new XmlSerializer(typeof(ExternalMenu)).Deserialize(stream));
                }
            }

            if (args.Contains("--panel"))
            {
                // On this path the plug-in is never started; Main returns once the window is
                // closed.
                ShowPanel(plugin, args[1]);
                return 0;
            }

            plugin.Start();
            if (args.Contains("--export"))
            {
                // The cast throws unless args[0] names RKeeperPlugin or a class derived from it; a
                // null result is printed as the success text.
                Console.WriteLine("ExportMenu: " + (((RKeeperPlugin)plugin).ExportMenu() ?? "выполнено без ошибок"));
            }
            // For example, --seconds 90 sleeps 90000 ms, and a value that is not a whole number
            // makes int.Parse throw.
            Thread.Sleep(int.Parse(Option(args, "--seconds") ?? "30") * 1000);
            plugin.Stop();
            return 0;
        }

        private static string Option(string[] args, string name)
        {
            var index = Array.IndexOf(args, name);
            // Gives null when the name is absent or is the last argument, so a trailing --seconds
            // with no value falls back to 30 seconds.
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
        }

        private static void ShowPanel(IPlugin plugin, string settingsFile)
        {
            var form = new Form { Text = plugin.DisplayName, Width = 800, Height = 600 };
            form.Controls.Add(new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = plugin.Settings });
            var panelType = plugin.GetControlPanelType();
            if (panelType != null)
            {
                var panel = (Control)Activator.CreateInstance(panelType);
                panel.Dock = DockStyle.Top;
                // Docking is laid out from the last added control back. This panel therefore takes
                // the top before the grid, added earlier, fills the rest.
                form.Controls.Add(panel);
            }
            // Edits in the grid reach the settings file only when the window closes: the file is
            // read again, and Settings.Save writes into its root element before the file is saved.
            form.FormClosed += (sender, e) =>
            {
                var document = new XmlDocument();
                document.Load(settingsFile);
                plugin.Settings.Save(document.DocumentElement);
                document.Save(settingsFile);
            };
            Application.Run(form);
        }
    }
}
