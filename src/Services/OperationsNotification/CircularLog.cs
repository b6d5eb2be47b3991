/*
 * A fixed-capacity ring buffer that keeps only the most recent values, overwriting the oldest once
 * every slot is used. Add advances the tail index and, when the buffer is full, first advances the
 * head index. GetLogs walks from head to tail, wrapping if needed, to return the values from
 * oldest to newest. Clear resets both indexes to -1, which marks the buffer as empty, and
 * allocates a new array of the same capacity.
 */
using System.Collections.Generic;

namespace Galroza.Services.OperationsNotification
{
    public class CircularLog<T>
    {
        /// <summary>
        /// Backing storage. _head indexes the oldest value and _tail the newest; both are -1 while
        /// the buffer is empty.
        /// </summary>
        private T[] _queue;
        private int _head;
        private int _tail;
        private int _length;


        public CircularLog(int length)
        {
            Initialize(length);
        }

        public void Clear() => Initialize(_length);

        private void Initialize(int length)
        {
            _head = _tail = -1;
            _length = length;
            _queue = new T[_length];
        }

        /// <summary>
        /// With capacity 3, adding a, b and c leaves head 0 and tail 2. Adding d then finds the
        /// buffer full, so head moves to 1 and tail wraps to 0, overwriting a. GetLogs then returns
        /// b, c, d.
        /// </summary>
        public void Add(T value)
        {
            if (QueueIsFull())
            {
                IncrementHead();
            }

            IncrementTail();
            _queue[_tail] = value;
            // Only the first Add after construction or Clear sets the head to 0; after that the
            // head moves only when the buffer overflows.
            if (_head == -1)
            {
                _head = 0;
            }
        }

        private void IncrementTail()
        {
            if (_tail == _length - 1)
            {
                _tail = 0;
            }
            else
            {
                _tail++;
            }
        }

        private void IncrementHead()
        {
            if (_head == _length - 1)
            {
                _head = 0;
            }
            else
            {
                _head++;
            }
        }

        private bool QueueIsFull()
        {
            // The buffer is full either when it has not wrapped yet and the tail sits on the last
            // slot, or when it has wrapped and the tail sits just behind the head. For an empty
            // buffer both checks are false, because head and tail are both -1.
            return _head == 0 && _tail == _length - 1 ||
                   _tail + 1 == _head;
        }

        public List<T> GetLogs()
        {
            var list = new List<T>();
            if (_head == -1) return list;
            // A head past the tail means the data wraps, so the end of the array is read first and
            // then the start, up to the tail.
            if (_head > _tail)
            {
                for (var i = _head; i < _length; i++)
                {
                    AddItemToList(i);
                }

                for (var i = 0; i <= _tail; i++)
                {
                    AddItemToList(i);
                }
            }
            else
            {
                for (var i = _head; i <= _tail; i++)
                {
                    AddItemToList(i);
                }
            }

            return list;

            void AddItemToList(int by)
            {
                var currentLog = _queue[by];
                list.Add(currentLog);
            }
        }
    }
}
