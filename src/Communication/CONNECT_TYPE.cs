/*
 * Connection kind in use: none, COM, CSV, PLC or TCP.
 */
namespace ALVOTOR.Communication
{
    public enum CONNECT_TYPE
    {
        NO = 0,
        COM = 1,
        CSV = 2,
        PLC = 3,
        TCP = 4
    }
}
