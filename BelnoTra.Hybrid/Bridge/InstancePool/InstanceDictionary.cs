/*
 * Dictionary keyed by object that reports its keys to GlobalPool. Add passes new keys to
 * AddInstance, and a successful Remove passes the key to RemoveInstance. Clear and the copying
 * constructor go through these methods, so the pool stays in step.
 */
using System.Collections.Generic;
using System.Linq;

namespace BelnoTra.Hybrid.Bridge.InstancePool
{
    public class InstanceDictionary<T> : Dictionary<object, T>
    {
        public InstanceDictionary()
        {
        }

        /// <summary>
        /// Copies through Add so that each key is registered with the pool.
        /// </summary>
        public InstanceDictionary(IDictionary<object, T> dictionary)
        {
            foreach (KeyValuePair<object, T> pair in dictionary)
                Add(pair.Key, pair.Value);
        }

        public new void Clear()
        {
            // Takes a snapshot of the keys so that removing them does not disturb the enumeration.
            foreach (var key in Keys.ToArray())
                Remove(key);
        }

        public new void Add(object key, T value)
        {
            bool alreadyExists = ContainsKey(key);
            base.Add(key, value);
            if (!alreadyExists)
                GlobalPool.AddInstance(key);
        }

        public new bool Remove(object key)
        {
            if (!base.Remove(key))
                return false;
            GlobalPool.RemoveInstance(key);
            return true;
        }
    }
}
