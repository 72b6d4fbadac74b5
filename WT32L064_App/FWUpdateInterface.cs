using System;

namespace WT32L064_App
{
    public interface FWUpdateInterface
    {
        event EventHandler StatusUpdate;

        bool OpenAppDevice();
        int ReadFWFile();
        bool CheckFWFile();
        bool EnterBootloader();
        bool OpenHidDevice();
        bool EraseFlash();
        bool Programming();
        bool VerifyData();
        bool ExitISPMode();
        int GetVersion();
        int UpdateINIFile();
        /// <summary>
        /// Runs operation for at most timeout milliseconds; operationName names it in the log.
        /// </summary>
        bool ExecuteWithTimeout(Func<bool> operation, int timeout, string operationName);
    }
}
