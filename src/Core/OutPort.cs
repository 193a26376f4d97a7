/*
 * Holds a module's named, typed output; Module.GetInput reads Data through a linked in-port.
 */
using System;

namespace Jaldefen.Mve.Core
{
    public class OutPort
    {
        public OutPort(string name, Type type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; private set; }

        public Type Type { get; private set; }

        public object Data { get; set; }
    }
}
