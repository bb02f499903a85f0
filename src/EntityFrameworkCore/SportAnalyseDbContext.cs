using Microsoft.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace QuaviNia.XTime.SportAnalyse.EntityFrameworkCore
{
    /// <summary>
    /// 运动分析数据库：maps every entity of this program (AbpDbContext maps each Entity&lt;Guid&gt; of
    /// this assembly, table = class name).
    /// </summary>
    public class SportAnalyseDbContext : AbpDbContext<SportAnalyseDbContext>
    {
        public SportAnalyseDbContext(DbContextOptions<SportAnalyseDbContext> options) : base(options)
        {
        }
    }
}
