/*
 * A preserve setting plus a list of parameter exceptions.
 */
using System.Collections.Generic;

namespace TelviVia.Agent.Core.Configuration.Models
{
	public class UpdateVariables
	{
		public string Preserve { get; set; }
		public List<UpdateVariable> ParameterExceptions { get; set; }
	}
}
