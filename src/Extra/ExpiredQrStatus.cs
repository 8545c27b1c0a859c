/*
 * Holds one process-wide boolean switch that any code can set and read.
 */
namespace LormeDor.Front.Branorex.Extra
{
    public static class ExpiredQrStatus
    {
        public static bool ShouldCancelBill { get; set; }
    }
}
