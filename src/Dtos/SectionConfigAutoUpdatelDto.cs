/*
 * Argument holder with a nullable tenant id, a matches count, a list of section ids and a play
 * type.
 */
using System;
using System.Collections.Generic;
using QuaviNia.XTime.SportAnalyse.Enum;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Dtos
{
    public class SectionConfigAutoUpdatelDto
    {
        public Guid? TenantId { get; set; }
        public int MatchesCount { get; set; }
        public List<Guid> SectionIds { get; set; }
        public PlayType Type { get; set; }
    }
}
