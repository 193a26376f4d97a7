/*
 * Describes one named, typed module input; Link is the out-port it reads, and CheckedData keeps
 * the object Module.IsDataSame saw at its last check.
 */
using System;

namespace Jaldefen.Mve.Core
{
    public class InPort
    {
        public InPort(string name, Type type, bool required)
        {
            Name = name;
            Type = type;
            Required = required;
        }

        public string Name { get; private set; }

        public Type Type { get; private set; }

        public bool Required { get; private set; }

        /// <summary>
        /// The out-port this in-port reads from, or null
        /// </summary>
        public OutPort Link { get; set; }

        internal object CheckedData { get; set; }
    }
}
