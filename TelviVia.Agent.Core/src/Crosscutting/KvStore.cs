/*
 * Keeps a string-keyed map of JSON values in memory and mirrors it to one file. Start must succeed
 * first: it loads or resets the map and writes it out, and until then Get returns null and
 * AddOrUpdate returns false. Get reads under the reader lock and can reload from disk; AddOrUpdate
 * computes the new value, then takes the writer lock to store it and rewrite the whole file.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TelviVia.Agent.Core.Logging;

namespace TelviVia.Agent.Core.Crosscutting
{
    public class KvStore : IKvStore
    {
        private readonly ILogger<KvStore> _logger;
        private readonly IReaderWriterLockWrapper _lock;
        private Dictionary<string, JToken> _values;
        private string _path;
        private TimeSpan _readLockTimeout;
        private TimeSpan _writeLockTimeout;

        public KvStore(ILogger<KvStore> logger, IReaderWriterLockWrapper readerWriterLock)
        {
            _logger = logger;
            _lock = readerWriterLock;
        }

        public bool Start(string path, TimeSpan readLockTimeout, TimeSpan writeLockTimeout, bool reset)
        {
            try
            {
                _path = path;
                _readLockTimeout = readLockTimeout;
                _writeLockTimeout = writeLockTimeout;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                _values = reset || !File.Exists(path) ? new Dictionary<string, JToken>() : Load();
                // Writing at once leaves the file present and, after a reset, empty of keys.
                Save();
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
                // A null map is the not-started state every other method checks.
                _values = null;
                return false;
            }
        }

        public object Get(string key, bool reload = false)
        {
            if (_values == null)
            {
                return null;
            }

            // The acquire is outside the try, so a lock timeout throws to the caller instead of
            // returning null.
            _lock.AcquireReaderLock(_readLockTimeout);
            try
            {
                if (reload)
                {
                    _values = Load();
                }

                if (!_values.TryGetValue(key, out var token) || token.Type == JTokenType.Null)
                {
                    return null;
                }

                // A JSON primitive comes back as its .NET value, integers as long for instance;
                // objects and arrays come back as JToken.
                return token is JValue value ? value.Value : token;
            }
            finally
            {
                _lock.ReleaseReaderLock();
            }
        }

        public bool AddOrUpdate(string key, object addValue, Func<string, object, object> update)
        {
            if (_values == null)
            {
                return false;
            }

            // The updater sees the current value as Get returns it, and it runs before the writer
            // lock is taken.
            var newValue = _values.ContainsKey(key) ? update(key, Get(key)) : addValue;
            _lock.AcquireWriterLock(_writeLockTimeout);
            try
            {
                // Example: AddOrUpdate("count", 1, (k, v) => (long)v + 1) stores 1, then 2 on the
                // next call.
                _values[key] = newValue == null ? JValue.CreateNull() : JToken.FromObject(newValue);
                Save();
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
                return false;
            }
            finally
            {
                _lock.ReleaseWriterLock();
            }
        }

        private Dictionary<string, JToken> Load() =>
            JsonConvert.DeserializeObject<Dictionary<string, JToken>>(File.ReadAllText(_path)) ?? new Dictionary<string, JToken>();

        private void Save() => File.WriteAllText(_path, JsonConvert.SerializeObject(_values, Formatting.Indented));
    }
}
