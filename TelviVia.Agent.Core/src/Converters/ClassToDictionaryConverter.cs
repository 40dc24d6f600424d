namespace TelviVia.Agent.Core.Converters
{
    public static class ClassToDictionaryConverter
    {
        /// <summary>
        /// Public readable properties by property name, values as strings (null when unset).
        /// </summary>
        public static Dictionary<string, string> Convert(object source) =>
            source.GetType().GetProperties()
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .ToDictionary(p => p.Name, p => p.GetValue(source)?.ToString());
    }
}
