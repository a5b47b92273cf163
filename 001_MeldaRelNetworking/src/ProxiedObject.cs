using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace MeldaRel.Networking
{
	// ProxyingBinder and ProxiedObject are similar to classes found in the NetworkComm and 
	// Modeler libraries.  An implementation of these classes is necessary because these types 
	// are sent across the network, so the client may be able to create its own instance of 
	// the type, or may not exist on another client machine at all.  Clients can use 
	// ProxyingBinders and subclass ProxiedObject to handle routing messages that contain 
	// instances of unknown types.
	[Serializable]
	public abstract class ProxiedObject : ISerializable
	{
		protected abstract string GetFullTypeName();
		protected abstract string GetAssemblyName();

		/// <summary>
		/// Copies every entry, in stream order, so GetObjectData can write the object back
		/// unchanged without knowing its members.
		/// </summary>
		protected ProxiedObject(SerializationInfo info, StreamingContext context)
		{
			entryNames = new List<string>(info.MemberCount);
			entryValues = new List<object>(info.MemberCount);
			entryTypes = new List<Type>(info.MemberCount);

			SerializationInfoEnumerator enumerator = info.GetEnumerator();
			while (enumerator.MoveNext())
			{
				entryNames.Add(enumerator.Current.Name);
				entryValues.Add(enumerator.Current.Value);
				entryTypes.Add(enumerator.Current.ObjectType);
			}
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// The proxy reports the original type and assembly names, so the stream names the real
			// type and a receiver that has it gets the real object back, not the proxy.
			info.FullTypeName = GetFullTypeName();
			info.AssemblyName = GetAssemblyName();

			for (int i = 0; i < entryNames.Count; i++)
			{
				info.AddValue(entryNames[i], entryValues[i], entryTypes[i]);
			}
		}

		public override string ToString()
		{
			return String.Format("Proxy: {0}, {1}", GetFullTypeName(), GetAssemblyName());
		}

		private List<string> entryNames;
		private List<object> entryValues;
		private List<Type> entryTypes;
	}
}
