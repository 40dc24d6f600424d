/*
 * A gathered event whose results are a list of string-to-string dictionaries.
 */
using System.Collections.Generic;

namespace TelviVia.Agent.Core.Models.OsQuery
{
    public class OsQueryResult : GatherEvent
    {
        public List<Dictionary<string,string>> Results { get; set; }
    }
}
