/*
 * Declares a class with no fields or logic, only a public parameterless constructor.
 */
namespace QuaviNia.XTime.SportAnalyse.Tasks
{
    public class CommonFunctions
    {
        public CommonFunctions()
        {
        }
    }
}
