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
        /// Runs the given step, using the int as a time limit and the string as a message.
        /// </summary>
        bool ExecuteWithTimeout(Func<bool> p, int v1, string v2);
    }
}
