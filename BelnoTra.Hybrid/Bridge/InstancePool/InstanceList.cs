/*
 * List of objects that reports its membership to GlobalPool. Each addition, including AddRange and
 * the copying constructor, goes through Add, which calls AddInstance. Every removal path (Clear,
 * RemoveAll, RemoveRange, Remove) ends in RemoveAt, which removes the item and then calls
 * RemoveInstance. The members hide the List methods rather than override them, so calls made
 * through a List<object> reference skip the pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelnoTra.Hybrid.Bridge.InstancePool
{
    public class InstanceList : List<object>
    {
        public InstanceList()
        {
        }

        public InstanceList(IEnumerable<object> collection)
        {
            AddRange(collection);
        }

        public new void Clear()
        {
            foreach (var element in ToArray())
                Remove(element);
        }

        public new void AddRange(IEnumerable<object> collection)
        {
            foreach (var element in collection)
                Add(element);
        }

        public new void RemoveAll(Predicate<object> match)
        {
            // Filters a snapshot so that removals do not break the enumeration; each match removes
            // its first equal occurrence.
            foreach (var matched in ToArray().Where(o => match(o)))
                Remove(matched);
        }

        public new void RemoveRange(int index, int count)
        {
            // Works backward so that the lower indices stay valid; for example, index 2 and count
            // 3 remove 4, 3, then 2.
            for (int i = index + count - 1; i >= index; --i)
                RemoveAt(i);
        }

        public new void RemoveAt(int index)
        {
            // Read before removal so the pool can be told which item left.
            object item = this[index];
            base.RemoveAt(index);
            GlobalPool.RemoveInstance(item);
        }

        public new void Add(object item)
        {
            base.Add(item);
            GlobalPool.AddInstance(item);
        }

        public new bool Remove(object item)
        {
            int index = IndexOf(item);
            if (index < 0)
                return false;
            RemoveAt(index);
            return true;
        }
    }
}
