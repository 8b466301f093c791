/*
 * Fixed-capacity generic stack backed by an array, with a colon-joined text form and a hash built
 * from its items. Capacity is set once (1000 by default) and never grows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EvlaBex
{
    public class Stack<T>
    {
        private const int MAX_SIZE = 1000;

        private readonly int stackSize;

        private int count;
        private readonly T[] stack;

        public Stack(int size)
        {
            stackSize = size;
            stack = new T[size];
            count = 0;
        }

        public Stack()
            : this(MAX_SIZE)
        {
        }

        /// <summary>
        /// Only the count is reset; array slots keep their old references until overwritten.
        /// </summary>
        public void Clear()
        {
            count = 0;
        }

        /// <summary>
        /// When the stack is full, the item is dropped silently.
        /// </summary>
        public void Push(T item)
        {
            if (count < stackSize)
            {
                stack[count++] = item;
            }
        }

        /// <summary>
        /// Returns default(T) when empty, which cannot be told apart from a stored default value.
        /// </summary>
        public T Pop()
        {
            if (count > 0)
            {
                return stack[--count];
            }
            return default(T);
        }

        /// <summary>
        /// Items are joined bottom to top with ':', with nulls shown as empty, e.g. 1, null, 3
        /// gives "1::3".
        /// </summary>
        public override String ToString()
        {
            StringBuilder sb = new StringBuilder();
            if (count > 0)
            {
                if (null != stack[0])
                {
                    sb.Append(stack[0]);
                }
                for (int i = 1; i < count; ++i)
                {
                    sb.Append(":");
                    if (null != stack[i])
                    {
                        sb.Append(stack[i].ToString());
                    }
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Each step multiplies by 17 before adding the item's hash, and nulls add 0. With ints
        /// whose hash is their value, [1, 2] gives (1*17)+2 = 19.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = 0;
            for (int i = 0; i < Count; ++i)
            {
                hashCode = hashCode * 17;
                if (null != stack[i])
                {
                    hashCode += stack[i].GetHashCode();
                }
            }
            return hashCode;
        }

        public int Count 
        {
            get
            {
                return count;
            }
        }
    }
}
