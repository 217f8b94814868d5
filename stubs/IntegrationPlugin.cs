// Stand-in of the Brarovo integration service's plug-in API (Brarovo.IntegrationPlugin), which cannot be had here.
// It does what the host does around a plug-in: IPC registration, the start sequence and the periodic timer.
using System;
using System.Threading;
using System.Xml;
using Brarovo.Framework.Common;
using Brarovo.Framework.Xml;
using log4net;

namespace Brarovo.IntegrationPlugin
{
    public interface IPlugin
    {
        int ID { get; set; }

        string DisplayName { get; }

        BasePluginSettings Settings { get; set; }

        void LoadSettings(string settingsXml);

        Type GetControlPanelType();

        void Start();

        void Stop();
    }

    public abstract class BaseIntegrationPlugin : MarshalByRefObject, IPlugin
    {
        private const int PeriodInMs = 60000;

        protected static readonly ILog Log = LogManager.GetLogger(typeof(BaseIntegrationPlugin));
        protected readonly LogWrapper logWrapper;
        private Timer periodicalTimer;

        protected BaseIntegrationPlugin()
        {
            logWrapper = new LogWrapper(GetType());
        }

        public int ID { get; set; }

        public abstract string DisplayName { get; }

        public abstract BasePluginSettings Settings { get; set; }

        public abstract void LoadSettings(string settingsXml);

        public virtual Type GetControlPanelType()
        {
            return null;
        }

        public void Start()
        {
            RegisterSingletonObjectForUsingThroughIpc(ID);
            OnBeforStart();
            OnStart();
            periodicalTimer = new Timer(PeriodicalTimerTick, null, 0, PeriodInMs);
        }

        public void Stop()
        {
            if (periodicalTimer != null)
            {
                periodicalTimer.Dispose();
                periodicalTimer = null;
            }
            OnStop();
        }

        protected virtual void OnBeforStart()
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected abstract void RunPeriodicalProcess();

        protected abstract void RegisterSingletonObjectForUsingThroughIpc(int pluginId);

        private void PeriodicalTimerTick(object state)
        {
            try
            {
                RunPeriodicalProcess();
            }
            catch (Exception e)
            {
                Log.Error("RunPeriodicalProcess failed", e);
            }
        }
    }

    [Serializable]
    public abstract class BasePluginSettings
    {
        public void Load(string settingsXml)
        {
            var document = new XmlDocument();
            document.LoadXml(settingsXml);
            Load(document.DocumentElement);
        }

        public virtual void Load(XmlNode settingsNode)
        {
        }

        public virtual void Save(XmlNode settingsNode)
        {
        }
    }

    [Serializable]
    public class IntegrationSettings : BasePluginSettings
    {
        private const string ServerAddressProperty = "serverAddress";

        public string ServerAddress { get; set; }

        public override void Load(XmlNode settingsNode)
        {
            ServerAddress = settingsNode.GetAttrValue(ServerAddressProperty, string.Empty);
        }

        public override void Save(XmlNode settingsNode)
        {
            settingsNode.SetAttribute(ServerAddressProperty, ServerAddress);
        }
    }
}
