/*
 * Result codes of a PLC connection attempt, with OK equal to zero.
 */
namespace ALVOTOR.Communication
{
    public enum CONNECT_PLC_RESULT
    {
        OK = 0,
        DEVICE_NO_IP = 1,
        DEVICE_NO_VALID = 2,
        FULL_CONNECT = 3
    }
}
