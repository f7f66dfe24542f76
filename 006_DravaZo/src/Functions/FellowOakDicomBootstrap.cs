/*
 * Runs FO-DICOM's DicomSetupBuilder once per process with double-checked locking. A volatile read
 * gives a lock-free fast path, and a recheck under the lock keeps concurrent first callers from
 * building twice.
 */
using FellowOakDicom;
using Microsoft.Extensions.DependencyInjection;

namespace DravaZo.Functions
{
    public static class FellowOakDicomBootstrap
    {
        private static readonly object SyncRoot = new object();
        private static int _initialized;

        public static void EnsureInitialized()
        {
            if (Volatile.Read(ref _initialized) == 1)
            {
                return;
            }

            lock (SyncRoot)
            {
                if (_initialized == 1)
                {
                    return;
                }

                new DicomSetupBuilder()
                    .RegisterServices(services => services.AddFellowOakDicom())
                    .Build();

                // The flag is written only after Build returns, so if Build throws, the next
                // caller attempts setup again.
                Volatile.Write(ref _initialized, 1);
            }
        }
    }
}
