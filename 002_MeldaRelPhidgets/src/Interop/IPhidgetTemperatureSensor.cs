/*
 * Declares the COM interface for a temperature sensor object: per-index temperature readings and
 * change triggers, a unit switch, and a count of temperature inputs. After the shared identity and
 * open/detach members, each member takes the next vtable slot. The DispIds serve callers that go
 * through IDispatch.
 */
namespace MeldaRel.Phidgets.Interop
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;

	[ComImport, Guid("50484944-4745-5453-1000-000000000010"), TypeLibType(((short) 0x1040))]
	internal interface IPhidgetTemperatureSensor : IPhidget
	{
		[DispId(0x8001)]
		string DeviceType { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8001)][return: MarshalAs(UnmanagedType.BStr)] get; }
		[DispId(0x8002)]
		int SerialNumber { [DispId(0x8002), MethodImpl(MethodImplOptions.InternalCall)] get; }
		[DispId(0x8003)]
		object Tag { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8003)][return: MarshalAs(UnmanagedType.Struct)] get; [DispId(0x8003), MethodImpl(MethodImplOptions.InternalCall)][param: In, MarshalAs(UnmanagedType.Struct)] set; }
		[DispId(0x8004)]
		bool IsAttached { [DispId(0x8004), MethodImpl(MethodImplOptions.InternalCall)] get; }
		[DispId(0x8005)]
		float DeviceVersion { [DispId(0x8005), MethodImpl(MethodImplOptions.InternalCall)] get; }
		[DispId(0x8006)]
		string LibraryVersion { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8006)][return: MarshalAs(UnmanagedType.BStr)] get; }
		[MethodImpl(MethodImplOptions.InternalCall), DispId(0x8007)]
		void Open([In] int Reservd, [In, Optional] int SerialNumber);
		[MethodImpl(MethodImplOptions.InternalCall), DispId(0x8008), TypeLibFunc(1)]
		void OnDetach();
		/// <summary>
		/// TemperatureChangeTrigger is a read-write indexed property, expressed as get_/set_
		/// methods on DispId 0x7ff1.
		/// </summary>
		[DispId(0x7ff1), MethodImpl(MethodImplOptions.InternalCall)]
		double get_TemperatureChangeTrigger(int Index);
		[DispId(0x7ff1), MethodImpl(MethodImplOptions.InternalCall)]
		void set_TemperatureChangeTrigger(int Index, double value);
		/// <summary>
		/// UseImperial is an ordinary read-write property; its setter's value is marked In, so it
		/// is only passed to the object.
		/// </summary>
		[DispId(0x7ff2)]
		bool UseImperial { [DispId(0x7ff2), MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(0x7ff2), MethodImpl(MethodImplOptions.InternalCall)][param: In] set; }
		/// <summary>
		/// Temperature has only a getter, so per-index readings cannot be set through this
		/// interface.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall), DispId(0x7ff3)]
		double get_Temperature(int Index);
		[DispId(0x7ff6)]
		int NumTemperatureInputs { [DispId(0x7ff6), MethodImpl(MethodImplOptions.InternalCall)] get; }
	}
}
