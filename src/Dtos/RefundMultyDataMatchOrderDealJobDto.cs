/*
 * Argument holder naming a tenant and a sport, with a date that may be null.
 */
using System;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Dtos
{
    public class RefundMultyDataMatchOrderDealJobDto
    {
        public Guid TenantId { get; set; }
        public Guid SportId { get; set; }
        public DateOnly? Date { get; set; }
    }
}
