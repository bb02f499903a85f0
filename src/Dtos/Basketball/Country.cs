/*
 * Serializable data for basketball countries and their leagues: a Country carries names in three
 * variants, a continent code and a nested list of League entries. Each League carries an id, three
 * names and an integer type.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Dtos.Basketball
{
    public class League
    {
        /// <summary>
        /// Newtonsoft writes serialized members in ascending Order value, so JSON output follows
        /// the numbering here rather than the declaration order.
        /// </summary>
        [JsonProperty(Order = 0)]
        public int Id { get; set; }

        [JsonProperty(Order = 1)]
        public string NameCN { get; set; }

        [JsonProperty(Order = 2)]
        public string NameTW { get; set; }

        [JsonProperty(Order = 3)]
        public string NameEN { get; set; }

        [JsonProperty(Order = 4)]
        public int Type { get; set; }
    }

    public class Country
    {
        [JsonProperty(Order = 0)]
        public string NameCN { get; set; }

        [JsonProperty(Order = 1)]
        public string NameTW { get; set; }

        [JsonProperty(Order = 2)]
        public string NameEN { get; set; }

        [JsonProperty(Order = 3)]
        public int ContinentCode { get; set; }

        [JsonProperty(Order = 4)]
        public List<League> Leagues { get; set; }
    }
}
