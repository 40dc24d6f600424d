namespace TelviVia.Agent.Core.Crosscutting
{
    /// <summary>
    /// Key-value store kept in a JSON file. Primitive values are read back boxed (bool, long,
    /// string...), objects and arrays as JToken.
    /// </summary>
    public interface IKvStore
    {
        /// <summary>
        /// Opens the store file (created when missing); reset discards what it held.
        /// </summary>
        bool Start(string path, TimeSpan readLockTimeout, TimeSpan writeLockTimeout, bool reset);

        /// <summary>
        /// Null when the key is absent or the store was never started; reload re-reads the file.
        /// </summary>
        object Get(string key, bool reload = false);

        /// <summary>
        /// Stores addValue for a new key, or what update returns from the key and its old value.
        /// </summary>
        bool AddOrUpdate(string key, object addValue, Func<string, object, object> update);
    }
}
