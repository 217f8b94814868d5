/*
 * Serialises access across processes through one named system mutex held in a static field.
 * GetLock asks for a new mutex with ownership and keeps it only when it was newly created.
 * Otherwise it closes the handle and retries every second, throwing once more than 100 seconds
 * have passed. A second GetLock before FreeLock throws, and FreeLock must run on the thread that
 * took the lock.
 */
using System;
using System.Threading;
using Brarovo.Framework.Common;

namespace Brarovo.Integration.RKeeper
{
    public class LockHelper
    {
        private static readonly LogWrapper LogWrapper = new LogWrapper(typeof(LockHelper));
        private const string LockName = "braratroIntegration-BDE-Access";
        private static Mutex mutex;

        public static void GetLock()
        {
            if (mutex != null)
                throw new Exception("mutex not realesed!");

            var waitingStart = DateTime.Now;

            var waitingCount = 0;
            while (true)
            {
                bool createdNew;
                // When createdNew is false another holder has the name open, and ownership is not
                // granted, so the handle is dropped and the loop waits.
                mutex = new Mutex(true, LockName, out createdNew);
                if (createdNew)
                {
                    if (waitingCount != 0)
                        LogWrapper.Log.WarnFormat("mutex created by {0} count", waitingCount+1);

                    return;
                }

                LogWrapper.Log.Debug("BDE is locked, waiting");
                mutex.Close();
                mutex.Dispose();
                mutex = null;
                Thread.Sleep(1000);

                waitingCount++;

                var delta = DateTime.Now - waitingStart;
                // With one-second sleeps this allows roughly 100 attempts before giving up.
                if (delta.TotalSeconds > 100)
                    break;
            }

            throw new BrarovoException("Filed get BDE lock");
        }

        public static void FreeLock()
        {
            if (mutex != null)
            {
                // ReleaseMutex works only on the thread that owns the mutex.
                mutex.ReleaseMutex();
                mutex.Close();
                mutex.Dispose();
                mutex = null;
            }
        }
    }
}
