/*
 * Time units numbered from 1, so a default 0 matches no unit.
 */
namespace QuaviNia.XTime.Common.Enum
{
    /// <summary>
    /// 时间单位
    /// </summary>
    public enum TimeUnit
    {
        Day = 1,
        Week = 2,
        Month = 3,
        Year = 4
    }
}
