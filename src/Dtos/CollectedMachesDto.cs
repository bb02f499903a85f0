/*
 * Data holder for a collected match: its id, code, start date stored as a long, and the home and
 * visiting team ids.
 */
using System;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Dtos
{
    public class CollectedMachesDto
    {
        public Guid Id { get; set; }

        public string Code { get; set; }

        public long StartDate { get; set; }

        public Guid HomeTeamId { get; set; }

        public Guid VisitingTeamId { get; set; }
    }
}
