/*
 * Tracks one WCF callback subscriber and uses a marker file in Installation.AppData to signal a
 * communication failure to other processes. The file's existence is the shared state:
 * ReportFailure creates it, ShouldRestart tests for it, Clear deletes it, and WaitForRepair blocks
 * until it is deleted or a timeout passes. RestartHost sends a restart request through
 * CommandWatcher.
 */
using System.Collections.Concurrent;
using System.IO;
using System.ServiceModel;
using System.Threading;
using AvSrvEngine.Util;
using Setup;

namespace AvSrvEngine
{
    public class CommunicationManager
    {

        public const string CommFailure = "CommFailure";
        public IServiceCallback Subscriber;

        private static readonly string ErrFilePath = Path.Combine(Installation.AppData, CommFailure);

        public ICommunicationObject CommunicationObject
        {
            // The cast throws if the subscriber does not implement ICommunicationObject; a null
            // subscriber casts to null.
            get { return (ICommunicationObject)Subscriber; }
        }

        public bool IsOpen
        {
            get
            {
                // The null test comes first so that CommunicationObject is never dereferenced on a
                // null subscriber.
                return Subscriber != null && CommunicationObject.State == CommunicationState.Opened;
            }
        }

        public CommunicationManager(IServiceCallback subscriber)
        {
            Subscriber = subscriber;
        }

        public CommunicationManager() { }

        public static bool ShouldRestart
        {
            get
            {
                return File.Exists(ErrFilePath);
            }
        }

        public static void Clear()
        {
            var maxTry = 10;
            // Makes at most 10 delete attempts about 55 ms apart, so it gives up after roughly
            // half a second even if the file is still there.
            while (File.Exists(ErrFilePath) && maxTry-- > 0)
            {
                File.Delete(ErrFilePath);
                // system needs some time to detect the deletion
                Thread.Sleep(55);
            }
        }

        public static void RestartHost()
        {
            CommandWatcher.CreateCommand("restart_host");
        }

        public void GetSubscriber()
        {
            // Only valid inside a running WCF operation, because OperationContext.Current is null
            // outside one.
            Subscriber = OperationContext.Current.GetCallbackChannel<IServiceCallback>();
            var msg = "Service object: " + GetHashCode();
            Log.Write("Sending back: " + msg, false);
        }
        
        public void ReportFailure()
        {             
            // Loops until the file exists; a failed write is retried every 100 ms with no limit.
            while (!File.Exists(ErrFilePath))
            {
                try { File.WriteAllBytes(ErrFilePath, new byte[] {}); }
                catch { Thread.Sleep(100); } // UI should be able to access the file
            }
        }

        public void WaitForRepair(int timeoutInMs = -1)
        {
            // The timeout is counted in 100 ms sleeps. For example, 1000 ms gives 10 sleeps, and
            // 50 ms rounds to 0, which still allows one sleep. A timeout of zero or less waits
            // until the file is gone.
            var repairTimeout = timeoutInMs / 100;
            while (File.Exists(ErrFilePath))
            {
                Thread.Sleep(100);
                if (timeoutInMs > 0 && --repairTimeout <= 0)
                    break;
            }
        }

        public void ReportAndWait(int timeoutInMs = -1)
        {
            ReportFailure();
            WaitForRepair(timeoutInMs);
        }

        public void Unsubscribe()
        {
            // Only drops the reference; the channel itself is not closed here.
            Subscriber = null;
        }   
    }
}
