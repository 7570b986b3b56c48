/*
 * Json.NET type binding that maps three fully-qualified type names found in serialized data onto
 * the current EthernetInputVM, SoldeNiaRecorderVM and EthernetInputConfigurationService types. Any
 * other name is resolved with Type.GetType from "typeName, assemblyName". When writing, each
 * type's own assembly full name and type full name are emitted.
 */
using Newtonsoft.Json.Serialization;
using System;
using DravaFen.Features.Recording;
using SymeBex.FenreRia.Services;

namespace DravaFen.Features.EthernetInput
{
    public class RobinsonSerializationBinder : ISerializationBinder
    {
        public void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            assemblyName = serializedType.Assembly.FullName;
            typeName = serializedType.FullName;
        }

        public Type BindToType(string assemblyName, string typeName)
        {
            if (typeName == "SymeBex.FenreRia.ViewModels.EthernetInputVM")
            {
                return typeof(EthernetInputVM);
            }
            if (typeName == "SymeBex.DVR.ViewModels.SoldeNiaRecordingVM")
            {
                return typeof(SoldeNiaRecorderVM);
            }
            if (typeName == "SymeBex.FenreRia.Services.EthernetInputConfigurationService")
            {
                return typeof(EthernetInputConfigurationService);
            }
            return Type.GetType(typeName + ", " + assemblyName);
        }
    }
}
