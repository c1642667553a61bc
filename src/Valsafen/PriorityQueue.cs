/*
 * Binary min-heap over a list, with a dictionary from each item to its heap index so that
 * UpdatePriority can find an item without searching. UpHeap and DownHeap move an entry by shifting
 * others into its slot and then write its final index back to the dictionary, which keeps both in
 * step after Push, PopMin and UpdatePriority.
 */
using System;
using System.Collections.Generic;

namespace Valsafen
{
    public class PriorityQueue<T>
    {
        public PriorityQueue(int capacity = 64)
        {
            heap = new List<HeapEntry>(capacity);
            indices = new Dictionary<T, int>(capacity);
        }

        /// <summary>
        /// Appends at the end and sifts up; the dictionary maps each item to its latest position.
        /// </summary>
        public void Push(T item, float priority)
        {
            var node = new HeapEntry(priority, item);
            heap.Add(node);
            int index = heap.Count - 1;
            indices[item] = index;
            UpHeap(index);
        }

        /// <summary>
        /// Returns default for an empty queue. Otherwise it moves the last entry to the root and
        /// sifts it down: with priorities 1, 3, 2, 5, popping 1 puts 5 at the root, which then
        /// trades places with 2.
        /// </summary>
        public T PopMin()
        {
            if (heap.Count == 0)
                return default;

            var minItem = heap[0].Item;
            indices.Remove(minItem);
            int lastIndex = heap.Count - 1;

            if (lastIndex > 0)
            {
                heap[0] = heap[lastIndex];
                indices[heap[0].Item] = 0;
                heap.RemoveAt(lastIndex);
                DownHeap(0);
            }
            else
            {
                heap.Clear();
            }

            return minItem;
        }

        public float PeekMinScore()
        {
            // NaN marks an empty queue, since any other float could be a real priority.
            if (heap.Count == 0)
                return float.NaN;
            return heap[0].Priority;
        }

        public void UpdatePriority(T item, float newPriority)
        {
            if (!indices.TryGetValue(item, out int index))
                throw new ArgumentException("Item not found in queue");

            float oldPriority = heap[index].Priority;
            heap[index] = new HeapEntry(newPriority, item);

            // A smaller priority can only move toward the root, and a larger one only toward the
            // leaves.
            if (newPriority < oldPriority)
                UpHeap(index);
            else
                DownHeap(index);
        }

        public int Count => heap.Count;

        private void UpHeap(int i)
        {
            var node = heap[i];
            while (i > 0)
            {
                int parent = (i - 1) / 2;
                // Equal priorities stop the climb, so a new entry stays below a parent with the
                // same score.
                if (heap[parent].Priority <= node.Priority)
                    break;
                heap[i] = heap[parent];
                i = parent;
            }

            heap[i] = node;
            indices[node.Item] = i;
        }

        private void DownHeap(int i)
        {
            var node = heap[i];
            int n = heap.Count;
            while (true)
            {
                int left = 2 * i + 1;
                int right = left + 1;
                // Takes the smaller child, preferring the left one on ties; when the left index is
                // past the end, the next check stops the loop at a leaf.
                int smallest = (right < n && heap[right].Priority < heap[left].Priority) ? right : left;
                if (smallest >= n || node.Priority <= heap[smallest].Priority)
                    break;

                heap[i] = heap[smallest];
                i = smallest;
            }

            heap[i] = node;
            indices[node.Item] = i;
        }

        private readonly List<HeapEntry> heap;
        private readonly Dictionary<T, int> indices;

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
