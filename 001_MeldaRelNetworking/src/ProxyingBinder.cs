using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Serialization;
using System.Threading;

namespace MeldaRel.Networking
{
	// ProxyingBinder and ProxiedObject are similar to classes found in the NetworkComm and 
	// P2P libraries.  An implementation of these classes is necessary because these types 
	// are sent across the network, so the client may be able to create its own instance of 
	// the type, or may not exist on another client machine at all.  Clients can use 
	// ProxyingBinders and subclass ProxiedObject to handle routing messages that contain 
	// instances of unknown types.
	internal class ProxyingBinder : SerializationBinder
	{
		public override Type BindToType(string assemblyName, string typeName)
		{
			Type type;

			try
			{
				Assembly assembly = Assembly.Load(assemblyName);
				type = assembly.GetType(typeName, true);
			}
			catch (Exception)
			{
				// Any failure to load the assembly or find the type, not only a missing one, falls
				// back to a proxy.
				type = BuildProxyType(assemblyName, typeName);
			}

			return type;
		}

		private Type BuildProxyType(string assemblyName, string typeName)
		{
			string fullTypeName = String.Format("{0}, {1}", typeName, assemblyName);
			Type proxyType;

			// One proxy type per type name and assembly pair, so repeated messages reuse it.
			if (proxyTypes.TryGetValue(fullTypeName, out proxyType))
			{
				return proxyType;
			}
			else
			{
				// Need to create an assembly to store all the newly created types.
				if (assemblyBuilder == null)
				{
					AssemblyName newAssemblyName = new AssemblyName("SDProxyAssembly");
					// Defined once per binder and shared by all its proxy types; Run access keeps
					// it in memory only.
					assemblyBuilder = Thread.GetDomain().DefineDynamicAssembly(newAssemblyName, AssemblyBuilderAccess.Run);
				}
				// Also need a module to store all the new types.
				if (moduleBuilder == null)
				{
					moduleBuilder = assemblyBuilder.DefineDynamicModule("Proxies");
				}
				// Create the new type.
				string newTypeName = String.Format("Proxy{0}_{1}", proxyTypes.Count.ToString(), typeName.Replace('.', '_'));
				// Marked Serializable, as the formatter requires, with ProxiedObject as the base.
				TypeBuilder typeBuilder = moduleBuilder.DefineType(newTypeName, TypeAttributes.Public | TypeAttributes.Serializable | TypeAttributes.AutoClass | TypeAttributes.BeforeFieldInit, typeof(ProxiedObject));
				// Need to create a serialization constructor and override some of the virtual methods.
				CreateSerializationConstructor(typeBuilder);
				CreateGetAssemblyNameMethod(typeBuilder, assemblyName);
				CreateGetFullTypeNameMethod(typeBuilder, typeName);
				// Finally "bake" the type and return it.
				return proxyTypes[fullTypeName] = typeBuilder.CreateType();
			}
		}

		private void CreateSerializationConstructor(TypeBuilder typeBuilder)
		{
			Type[] constructorParameters = new Type[2] { typeof(SerializationInfo), typeof(StreamingContext) };
			ConstructorInfo baseConstructor = typeof(ProxiedObject).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, CallingConventions.Standard, constructorParameters, new ParameterModifier[0]);
			// The formatter looks for a (SerializationInfo, StreamingContext) constructor, so this
			// signature must stay exactly as it is.
			ConstructorBuilder constructorBuilder = typeBuilder.DefineConstructor(MethodAttributes.Family | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, CallingConventions.Standard, constructorParameters);

			ILGenerator ilGenerator = constructorBuilder.GetILGenerator();
			ilGenerator.Emit(OpCodes.Ldarg_0);
			ilGenerator.Emit(OpCodes.Ldarg_1);
			ilGenerator.Emit(OpCodes.Ldarg_2);
			// Passes this, info and context to the base constructor, which copies every serialized
			// entry.
			ilGenerator.Emit(OpCodes.Call, baseConstructor);
			ilGenerator.Emit(OpCodes.Nop);
			ilGenerator.Emit(OpCodes.Nop);
			ilGenerator.Emit(OpCodes.Nop);
			ilGenerator.Emit(OpCodes.Ret);
		}

		private void CreateGetAssemblyNameMethod(TypeBuilder typeBuilder, string assemblyName)
		{
			// Name, return type and empty parameter list must match the abstract member so this
			// becomes its override.
			MethodBuilder methodBuilder = typeBuilder.DefineMethod("GetAssemblyName", MethodAttributes.Family | MethodAttributes.Virtual | MethodAttributes.HideBySig, CallingConventions.Standard, typeof(string), Type.EmptyTypes);
			ILGenerator ilGenerator = methodBuilder.GetILGenerator();
			LocalBuilder localBuilder = ilGenerator.DeclareLocal(typeof(string));
			ilGenerator.Emit(OpCodes.Nop);
			// The string is baked into the method when the type is built.
			ilGenerator.Emit(OpCodes.Ldstr, assemblyName);
			ilGenerator.Emit(OpCodes.Stloc_0);
			Label label = ilGenerator.DefineLabel();
			ilGenerator.Emit(OpCodes.Br_S, label);
			ilGenerator.MarkLabel(label);
			ilGenerator.Emit(OpCodes.Ldloc_0);
			ilGenerator.Emit(OpCodes.Ret);
		}

		private void CreateGetFullTypeNameMethod(TypeBuilder typeBuilder, string typeName)
		{
			MethodBuilder methodBuilder = typeBuilder.DefineMethod("GetFullTypeName", MethodAttributes.Family | MethodAttributes.Virtual | MethodAttributes.HideBySig, CallingConventions.Standard, typeof(string), Type.EmptyTypes);
			ILGenerator ilGenerator = methodBuilder.GetILGenerator();
			LocalBuilder localBuilder = ilGenerator.DeclareLocal(typeof(string));
			ilGenerator.Emit(OpCodes.Nop);
			ilGenerator.Emit(OpCodes.Ldstr, typeName);
			ilGenerator.Emit(OpCodes.Stloc_0);
			Label label = ilGenerator.DefineLabel();
			ilGenerator.Emit(OpCodes.Br_S, label);
			ilGenerator.MarkLabel(label);
			ilGenerator.Emit(OpCodes.Ldloc_0);
			ilGenerator.Emit(OpCodes.Ret);
		}

		private readonly IDictionary<string, Type> proxyTypes = new Dictionary<string, Type>();
		private AssemblyBuilder assemblyBuilder;
		private ModuleBuilder moduleBuilder;
	}
}
