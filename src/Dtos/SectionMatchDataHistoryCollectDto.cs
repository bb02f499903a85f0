/*
 * Argument holder pairing one tenant id with a list of section ids.
 */
using System;
using System.Collections.Generic;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Dtos
{
    public class SectionMatchDataHistoryCollectDto
    {
        public Guid TenantId { get; set; }
        public List<Guid> SectionIds { get; set; }
    }
}
