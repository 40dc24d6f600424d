/*
 * Lets a configuration class return one of its sections by type: Get scans the public properties
 * and returns the value of the first one whose declared type equals TEntity, or default when none
 * does.
 */
using System.Reflection;

namespace TelviVia.Agent.Core.Configuration.Models
{
	public class BaseConfiguration : IBaseConfiguration
    {
        public TEntity Get<TEntity>()
		{
			var selected = default(TEntity);

			var properties = GetType().GetProperties();

			foreach (var property in properties)
			{
				// The type must match exactly, so a property declared as a base type or interface
				// of TEntity is not matched.
				if (property.PropertyType == typeof(TEntity))
				{
					selected = (TEntity) property.GetValue(this, null);

					break;
				}
			}

			return selected;
		}
	}
}
