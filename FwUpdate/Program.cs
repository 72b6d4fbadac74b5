/*
 * Writes 1 to a fixed 32-bit address through a native driver library, pauses one second, then
 * starts FWUpdateTool.exe without waiting for it to exit.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;

namespace FwUpdate
{
    class Program
    {
        [DllImport("eHMTIoDriverLibrary.dll")]
        static extern uint MemRead32(uint index);

        [DllImport("eHMTIoDriverLibrary.dll")]
        static extern uint MemWrite32(uint index, uint data);

        static void Main(string[] args)
        {

            setTBTHi();
            System.Threading.Thread.Sleep(1000);
            System.Diagnostics.Process.Start("FWUpdateTool.exe");
        }

        static void setTBTHi()
        {
            uint data = 1;
            Console.Write("Set TBT Force Power to High \n");
            // The return value is discarded, so Main launches the tool whatever this call reports.
            MemWrite32(0xFDAE04D8, data);
        }

    }
}
