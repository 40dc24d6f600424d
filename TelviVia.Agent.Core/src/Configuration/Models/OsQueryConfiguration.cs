/*
 * Settings for running OsQuery SQL queries: the retry interval, a processor name, parallel mode,
 * and separate lists of regular and event queries. Each query gives its entity, its SQL, the
 * platforms and processors it applies to, and flags for impersonation, empty results and custom
 * queries.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using TelviVia.Agent.Core.Converters;

namespace TelviVia.Agent.Core.Configuration.Models
{
	public class OsQueryConfiguration
	{
        public int RetryIntervalSecondsTimeout { get; set; }
		public string ManualProcessorName { get; set; }
        public bool ParallelMode { get; set; }
		public List<OsQueryQuery> Queries { get; set; }
		public List<OsQueryQuery> EventQueries { get; set; }

		public OsQueryConfiguration() { }
	}

	public class OsQueryQuery
    {
        public string Entity { get; set; }

        /// <summary>
        /// Newtonsoft serializes this property under the JSON name SQLQuery.
        /// </summary>
        [JsonProperty(PropertyName = "SQLQuery")]
        public string SqlQuery { get; set; }
		public string AvailablePlatforms { get; set; }
		public string AvailableProcessors { get; set; }
        public bool HasToImpersonate { get; set; }
        public bool AllowEmptyResult { get; set; }
		public bool Custom { get; set; }
	}
}
