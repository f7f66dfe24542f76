using System;
using System.Reflection;
using Newtonsoft.Json.Serialization;

namespace DravaZo.Workflow
{
    /// <summary>
    /// Binds the $type names of workflow files. A name with no assembly, this assembly's name
    /// (DravaZoWorkflow) or the older assembly name of earlier workflow files is looked up in this assembly;
    /// types of this assembly are written with the bare name DravaZoWorkflow (no version), as other parts expect.
    /// </summary>
    public class NetCoreSerializationBinder : DefaultSerializationBinder
    {
        private const string WorkflowAssemblyName = "DravaZoWorkflow";
        private static readonly string[] OldAssemblyNames = { "WelleDor" };
        private static readonly Assembly WorkflowAssembly = typeof(NetCoreSerializationBinder).Assembly;

        public override Type BindToType(string assemblyName, string typeName)
        {
            foreach (string oldName in OldAssemblyNames)
                typeName = typeName.Replace(", " + oldName + "]", ", " + WorkflowAssemblyName + "]");

            string name = assemblyName == null ? null : new AssemblyName(assemblyName).Name;
            if (string.IsNullOrEmpty(name) || name == WorkflowAssemblyName || Array.IndexOf(OldAssemblyNames, name) >= 0)
            {
                Type type = WorkflowAssembly.GetType(typeName, false);
                if (type != null || string.IsNullOrEmpty(name))
                    return type ?? base.BindToType(null, typeName);
                assemblyName = WorkflowAssembly.FullName;
            }
            return base.BindToType(assemblyName, typeName);
        }

        public override void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            if (serializedType.Assembly == WorkflowAssembly && !serializedType.IsGenericType)
            {
                assemblyName = WorkflowAssemblyName;
                typeName = serializedType.FullName;
                return;
            }
            base.BindToName(serializedType, out assemblyName, out typeName);
        }
    }
}
