/*
 * Argument holder giving a tenant id plus a count of TimeUnit values from the common enum.
 */
using System;
using QuaviNia.XTime.Common.Enum;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Dtos
{
    public class SectionProbabilityStatisticsDealArgs
    {
        public Guid TenantId { get; set; }
        public TimeUnit TimeUnit { get; set; }
        public int Count { get; set; }
    }
}
