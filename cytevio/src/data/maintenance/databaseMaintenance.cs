using System;
using System.IO;
using System.Reflection;
using cytevio.interfaces;
using cytevio.data.common;

namespace cytevio.data.maintenance {
    public class DatabaseMaintenance {

        /// <summary>
        /// The assembly is checked in order: non-blank, absolute, existing, then loaded. Each
        /// failure becomes an error result instead of an exception.
        /// </summary>
        static IR<IDatabaseMaintenance> GetInterface(string assembly) {
            IDatabaseMaintenance ret = null;
            if (string.IsNullOrWhiteSpace(assembly))
                return RVHelper.AsRV(ret, MsgType.Error, "Assembly path is empty");
            try {
                // IsPathRooted throws on invalid path characters under .NET Framework, so the
                // exception is reported as an invalid path.
                if (!Path.IsPathRooted(assembly))
                    return RVHelper.AsRV(ret, MsgType.Error, $"Assembly path '{assembly}' is a relative path, it must be an absolute path");
            }
            catch (System.Exception)
            {
                return RVHelper.AsRV(ret, MsgType.Error, $"Assembly path '{assembly}' contains invalid characters");
            }
            if (!File.Exists(assembly))
                return RVHelper.AsRV(ret, MsgType.Error, $"Assembly '{assembly}' does not exists");
            try {
                var types = Assembly.LoadFile(assembly).GetTypes();
                // The first concrete class whose interfaces include one named IDatabaseMaintenance
                // is used. The match is by simple name, and the type needs a public parameterless
                // constructor.
                foreach (var type in types) {
                    var i = type.GetInterface(nameof(IDatabaseMaintenance));
                    if (i != null && type.IsClass && !type.IsAbstract) {
                        // The as-cast gives null if the matched type is not this
                        // IDatabaseMaintenance, so the result can succeed with a null value.
                        return RVHelper.AsRV(Activator.CreateInstance(type) as IDatabaseMaintenance);
                    }
                }
            } catch(Exception ex) {
                return RVHelper.AsRV(ret, MsgType.Error, $"Error retrieving '{nameof(IDatabaseMaintenance)}' interface: {ex.ToString()}");
            }
            return RVHelper.AsRV(ret, MsgType.Error, $"Assembly '{assembly}' does not contain a valid type implementing the '{nameof(IDatabaseMaintenance)}' interface");
        }

        /// <summary>
        /// Executes a maintenance task using a tag, a target, an object with parameters and a connection data object.
        /// </summary>
        /// <param name="assembly">Assembly with the IDatabaseMaintenance interface</param>
        /// <param name="tag">Query with database specific tags</param>
        /// <param name="parameters">An IData with the task parameters</param>
        /// <param name="connectionData">a connection data object, previously established</param>
        /// <returns>an IR object with true or false in the Value, and a list of msgs in the Msgs property</returns>
        public IR<bool> Execute(string assembly, string tag, string target, IData parameters, IData connectionData, ITracer tracer) {
            var get = GetInterface(assembly);
            // A lookup failure is passed through with its messages, converted to the bool result.
            if (get.Failure)
                return RVHelper.AsRV<bool>(get);
            try {
                // Exceptions thrown by the plug-in are turned into a false result with the
                // exception text.
                return get.Value.Execute(tag, target, parameters, connectionData, tracer);
            }
            catch(System.Exception ex) {
                return RVHelper.AsRV(false, MsgType.Error, $"Error executing '{nameof(IDatabaseMaintenance)}' interface: {ex.ToString()}");
            }
        }        
    }
}
