/*
 * Records one script run for upload: key, script text, success flag, standard output and error,
 * and start and end times, all under upper-case JSON keys.
 */
using System;
using Newtonsoft.Json;

namespace TelviVia.Agent.Core.Models
{
    public class ScriptExecutionResult
    {
        [JsonProperty("KEY")]
        public string Key { get; set; }
        
        [JsonProperty("SCRIPT")]
        public string Script { get; set; }
        
        [JsonProperty("RESULT")]
        public bool Result { get; set; }
        
        [JsonProperty("STDOUT")]
        public string StdOut { get; set; }
        
        [JsonProperty("STDERR")]
        public string StdErr { get; set; }
        
        [JsonProperty("START_TIME")]
        public DateTime StartTime { get; set; }
        
        [JsonProperty("END_TIME")]
        public DateTime EndTime { get; set; }

        /// <summary>
        /// The argument order differs from the property order, with the two times right after the
        /// key and the success flag near the end, so positional calls must follow this signature.
        /// </summary>
        public ScriptExecutionResult(string key, DateTime startDateTime, DateTime endDateTime, string stdOutput, string stdError, bool succeeded, string script)
        {
            Key = key;
            Result = succeeded;
            StdOut = stdOutput;
            StdErr = stdError;
            StartTime = startDateTime;
            EndTime = endDateTime;
            Script = script;
        }
    }
}
