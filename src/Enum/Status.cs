/*
 * Every name except Disable shares the value 1, so those names compare equal and can be used
 * interchangeably.
 */
namespace QuaviNia.XTime.Enum
{
    /// <summary>
    /// 通用状态：各任务对“启用”用了不同的名字，它们是同一个值（1）
    /// </summary>
    public enum Status
    {
        Disable = 0,
        Enable = 1,
        Enabled = 1,
        Normal = 1,
        Yes = 1,
        Display = 1
    }
}
