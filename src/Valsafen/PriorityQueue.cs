using System;
using System.Collections.Generic;

namespace Valsafen
{
    public class PriorityQueue<T>
    {
        public PriorityQueue(int capacity = 64)
        {
            list = new List<HeapEntry>(capacity);
            dict = new Dictionary<T, int>(capacity);
        }

        public void Push(T item, float priority)
        {
            var node = new HeapEntry(priority, item);
            list.Add(node);
            int index = list.Count - 1;
            dict[item] = index;
            UpHeap(index);
        }

        public T PopMin()
        {
            if (list.Count == 0)
                return default;

            var minItem = list[0].Item;
            dict.Remove(minItem);
            int lastIndex = list.Count - 1;

            if (lastIndex > 0)
            {
                list[0] = list[lastIndex];
                dict[list[0].Item] = 0;
                list.RemoveAt(lastIndex);
                DownHeap(0);
            }
            else
            {
                list.Clear();
            }

            return minItem;
        }

        public float PeekMinScore()
        {
            if (list.Count == 0)
                return float.NaN;
            return list[0].Priority;
        }

        public void UpdatePriority(T item, float newPriority)
        {
            if (!dict.TryGetValue(item, out int index))
                throw new ArgumentException("Item not found in queue");

            float oldPriority = list[index].Priority;
            list[index] = new HeapEntry(newPriority, item);

            if (newPriority < oldPriority)
                UpHeap(index);
            else
                DownHeap(index);
        }

        public int Count => list.Count;

        private void UpHeap(int i)
        {
            var node = list[i];
            while (i > 0)
            {
                int parent = (i - 1) / 2;
                if (list[parent].Priority <= node.Priority)
                    break;
                list[i] = list[parent];
                i = parent;
            }

            list[i] = node;
            dict[node.Item] = i;
        }

        private void DownHeap(int i)
        {
            var node = list[i];
            int n = list.Count;
            while (true)
            {
                int left = 2 * i + 1;
                int right = left + 1;
                int smallest = (right < n && list[right].Priority < list[left].Priority) ? right : left;
                if (smallest >= n || node.Priority <= list[smallest].Priority)
                    break;

                list[i] = list[smallest];
                i = smallest;
            }

            list[i] = node;
            dict[node.Item] = i;
        }

        private readonly List<HeapEntry> list;
        private readonly Dictionary<T, int> dict;

        private struct HeapEntry
        {
            public HeapEntry(float priority, T item)
            {
                Priority = priority;
                Item = item;
            }

            public readonly float Priority;
            public readonly T Item;
        }
    }
}
