using System.Threading;

namespace M2RfidScanButton
{
    /// <summary>
    /// Run by the keypad's scan button. Sets the event that the wedge's scan thread waits on, then
    /// ends. When the wedge is not running the event does not exist and nothing is done.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            EventWaitHandle hScanEvent;
            if (EventWaitHandle.TryOpenExisting("Event_Mesa2_Trigger_RFID_Scan", out hScanEvent))
            {
                hScanEvent.Set();
                hScanEvent.Close();
            }
        }
    }
}
