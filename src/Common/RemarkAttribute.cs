/*
 * Marks a class with a free-text Description, at most once per class; subclasses do not inherit
 * it.
 */
namespace QuaviNia.XTime.Common.ComponentModel
{
    /// <summary>
    /// 备注：描述一个类（任务）的用途
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class RemarkAttribute : Attribute
    {
        public string Description { get; set; }
    }
}
