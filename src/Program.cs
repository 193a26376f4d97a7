/*
 * Builds a chain of modules from the command line and runs it. An argument naming a Module
 * subclass in Jaldefen.Mve.Visualization, in the assembly that defines Module, creates that
 * module. Its MveString in-ports queue up for the following file arguments, and its other in-ports
 * link by name to the previous module's out-ports. For example, "DEMLoader in.dem PLYSaver
 * out.ply" gives each module one file, and PLYSaver reads DEMLoader's outputs. Modules then
 * execute in command-line order, and any exception prints the blamed name and returns 1.
 */
using System;
using System.Collections.Generic;
using Jaldefen.Mve.Core;
using Jaldefen.Mve.Strings;

namespace Jaldefen.Mve
{
    /// <summary>
    /// Creates the named modules, links their ports and executes them in order:
    /// Mve.exe MODULE [FILE...] [MODULE [FILE...]]...
    /// </summary>
    static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: Mve.exe MODULE [FILE...] [MODULE [FILE...]]...");
                return 1;
            }

            List<Module> modules = new List<Module>();
            Queue<InPort> filePorts = new Queue<InPort>();
            // name holds what an error message blames: the last module or bad argument while
            // parsing, then the executing module.
            string name = args[0];

            try
            {
                foreach (string arg in args)
                {
                    // Every argument, file paths included, is tried as a type name first; only a
                    // miss or a non-module type makes it a file.
                    Type type = typeof(Module).Assembly.GetType("Jaldefen.Mve.Visualization." + arg);

                    if (type != null && type.IsSubclassOf(typeof(Module)))
                    {
                        // A new module may start only after every file port of the previous one
                        // has a file.
                        RequireFiles(filePorts);
                        name = arg;
                        Module module = (Module)Activator.CreateInstance(type);

                        foreach (InPort port in module.InPorts)
                        {
                            if (port.Type == typeof(MveString))
                            {
                                filePorts.Enqueue(port);
                            }
                            else if (modules.Count > 0)
                            {
                                // GetOutPort returns null when the previous module has no out-port
                                // of that name, which leaves this in-port unlinked.
                                port.Link = modules[modules.Count - 1].GetOutPort(port.Name);
                            }
                        }

                        modules.Add(module);
                    }
                    else if (filePorts.Count > 0)
                    {
                        OutPort file = new OutPort(arg, typeof(MveString));
                        file.Data = new MveString(arg);
                        // Files fill queued ports first in, first out, in the module's in-port
                        // order.
                        filePorts.Dequeue().Link = file;
                    }
                    else
                    {
                        name = arg;
                        throw new ArgumentException("no such module in Jaldefen.Mve.Visualization");
                    }
                }

                // The last module's file ports get the same check as earlier modules get at the
                // next module.
                RequireFiles(filePorts);

                for (int i = 0; i < modules.Count; i++)
                {
                    name = modules[i].GetType().Name;
                    modules[i].Execute();
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(name + ": " + e.Message);
                return 1;
            }

            return 0;
        }

        private static void RequireFiles(Queue<InPort> filePorts)
        {
            if (filePorts.Count > 0)
            {
                throw new ArgumentException("no FILE for in-port '" + filePorts.Peek().Name + "'");
            }
        }
    }
}
