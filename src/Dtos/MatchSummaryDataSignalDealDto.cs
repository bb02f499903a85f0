/*
 * Argument holder pairing one tenant id with a list of match ids and a nullable IsAll flag.
 */
using System;
using System.Collections.Generic;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Dtos
{
    public class MatchSummaryDataSignalDealDto
    {
        public Guid TenantId { get; set; }
        public List<Guid> MatchIds { get; set; }
        public bool? IsAll { get; set; }
    }
}
