/*
 * Numbers radio modes from one to three, with zero meaning unknown.
 */
namespace DorveTia.IO.dat
{
    /// <summary>
    /// 储存类型
    /// </summary>
    public enum MobileMode
    {
        Unknown = 0,
        GSM = 1,
        LTE = 2,
        NR5G = 3
    }
}
