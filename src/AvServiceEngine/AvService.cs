/*
 * Hosts AvServiceEng as a Windows service named by LabelSetup.LabelNameNoSpace. OnStart creates
 * the engine, calls InitializeEngine with both skip flags false, and then calls Connect and
 * ConnectHost in that order. OnStop closes that same instance.
 */
using System.ServiceProcess;
using AvSrvEngine;
using Setup;

namespace AvServiceEngine
{
    /// <summary>The Windows service that hosts the engine.</summary>
    public class AvService : ServiceBase
    {
        private AvServiceEng _engine;

        public AvService()
        {
            ServiceName = LabelSetup.LabelNameNoSpace;
        }

        protected override void OnStart(string[] args)
        {
            _engine = new AvServiceEng();
            _engine.InitializeEngine(false, false);
            _engine.Connect();
            _engine.ConnectHost();
        }

        protected override void OnStop()
        {
            _engine.Close();
        }

        public static void Main()
        {
            Run(new AvService());
        }
    }
}
