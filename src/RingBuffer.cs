using System;

namespace torneTec.EIF.GUI.MessagesListControl
{
    /// <summary>
    /// a circular buffer
    /// </summary>
    /// <typeparam name="T">the element type</typeparam>
    public class RingBuffer<T>
    {
        private T[] _buffer;
        private int _position;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="capacity">the capacity</param>
        public RingBuffer(int capacity)
        {
            // A zero capacity would make every modulo divide by zero, so it is rejected here.
            if (capacity <= 0)
                throw new ArgumentException("Must be greater than zero", "capacity");

            Capacity = capacity;
            _buffer = new T[capacity];
        }

        /// <summary>
        /// gets the item at the specified index
        /// </summary>
        /// <param name="index">the index</param>
        /// <returns>the item at the index</returns>
        public T this[int index]
        {
            get
            {
                // The index wraps on Capacity, so it is a physical slot and not an age; with
                // Capacity 4, index 5 reads slot 1.
                return _buffer[index % Capacity];
            }
        }

        /// <summary>
        /// the maximum capacity of the buffer
        /// </summary>
        public int Capacity { get; private set; }

        /// <summary>
        /// the number of elements currently in the buffer
        /// </summary>
        public int Count { get; private set; }

        /// <summary>
        /// the current position
        /// </summary>
        public int CurrentPosition
        {
            // The slot the next Add will write, in the range 0 to Capacity - 1.
            get { return _position % Capacity; }
        }

        /// <summary>
        /// the total amount of elements, even if the limits of the buffer are reached
        /// </summary>
        public int TotalCount
        {
            // Counts every add since the last Clear, including items that were overwritten.
            get { return _position; }
        }

        /// <summary>
        /// adds an new item
        /// </summary>
        /// <param name="item">the item to add</param>
        public void Add(T item)
        {
            // Overwrites the oldest slot once full; _position keeps growing and is reduced by
            // modulo only when indexing.
            _buffer[_position++ % Capacity] = item;
            if (Count < Capacity)
            {
                Count++;
            }
        }

        /// <summary>
        /// clears the buffer
        /// </summary>
        public void Clear()
        {
            // Only the first Count slots are reset, and that covers every used slot because slots
            // fill from 0 and Count reaches Capacity before any wrap.
            for (int i = 0; i < Count; i++)
            {
                _buffer[i] = default(T);
            }

            _position = 0;
            Count = 0;
        }

        /// <summary>
        /// copies the buffer to the specified array
        /// </summary>
        /// <param name="array">the target arary</param>
        /// <param name="arrayIndex">the start index of the target array</param>
        public void CopyTo(T[] array, int arrayIndex)
        {
            for (int i = 0; i < Count; i++)
            {
                // Copies oldest first: with Capacity 4 after six adds (_position 6, Count 4) it
                // reads slots 2, 3, 0, 1. The target must hold Count items starting at arrayIndex.
                array[i + arrayIndex] = _buffer[(_position - Count + i) % Capacity];
            }
        }
    }
}
