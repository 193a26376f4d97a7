using System;
using System.Collections.Generic;

namespace Jaldefen.Mve.Core
{
    /// <summary>
    /// Base of every module: named in-ports that read data from linked out-ports,
    /// and named out-ports that hold the data the module produces.
    /// </summary>
    public abstract class Module
    {
        private readonly List<InPort> inPorts = new List<InPort>();
        private readonly List<OutPort> outPorts = new List<OutPort>();

        /// <summary>
        /// In-ports in the order they were added
        /// </summary>
        public IList<InPort> InPorts
        {
            // Read-only view over the live list, in the order Program links and fills the ports.
            get { return inPorts.AsReadOnly(); }
        }

        protected void AddInPort(string name, Type type, bool required = true)
        {
            inPorts.Add(new InPort(name, type, required));
        }

        protected void AddOutPort(string name, Type type)
        {
            outPorts.Add(new OutPort(name, type));
        }

        public InPort GetInPort(string name)
        {
            // Null when no in-port has that name; if names repeat, the first added wins.
            return inPorts.Find(port => port.Name == name);
        }

        public OutPort GetOutPort(string name)
        {
            return outPorts.Find(port => port.Name == name);
        }

        protected object GetInput(string name)
        {
            // The name must be an existing in-port; an unlinked port reads as null.
            OutPort link = GetInPort(name).Link;
            return link == null ? null : link.Data;
        }

        protected void SetOutput(string name, object data)
        {
            GetOutPort(name).Data = data;
        }

        /// <summary>
        /// False when the data on the in-port is not the object it held when the port was last checked
        /// </summary>
        protected bool IsDataSame(string name)
        {
            InPort port = GetInPort(name);
            object data = GetInput(name);
            // Compares by reference and then stores the seen object, so a second call with no new
            // object returns true.
            bool same = ReferenceEquals(data, port.CheckedData);
            port.CheckedData = data;
            return same;
        }

        protected bool IsAllDataSame()
        {
            bool same = true;
            foreach (InPort port in inPorts)
            {
                // &= rather than && so every port records its current data, even after one has
                // already changed.
                same &= IsDataSame(port.Name);
            }
            return same;
        }

        public abstract void Execute();
    }
}
