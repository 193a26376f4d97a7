/*
 * Wraps a System.Array made for one element type, so values are stored in that type and read or
 * written by index.
 */
using System;

namespace Jaldefen.Mve.Core
{
    /// <summary>
    /// Fixed-size array whose elements are all of one type
    /// </summary>
    public class UniformDataArray
    {
        private readonly Array items;

        public UniformDataArray(Type elementType, int count)
        {
            // Elements start at the element type's default value; a negative count throws.
            items = Array.CreateInstance(elementType, count);
        }

        public int Count
        {
            get { return items.Length; }
        }

        public object this[int index]
        {
            get { return items.GetValue(index); }
            set { items.SetValue(value, index); }
        }
    }
}
