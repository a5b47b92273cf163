/*
 * Declares the COM interface through which managed code reaches the accelerometer object via a
 * runtime-callable wrapper located by the Guid. Each member forwards to a native slot. The
 * interface is dual, so vtable callers reach members by declaration order and IDispatch callers
 * reach them by the DispId values. Reordering or removing a member shifts every later slot and
 * sends calls to the wrong native function.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MeldaRel.Phidgets.Interop
{
    [ComImport]
    [Guid("50484944-4745-5453-1000-000000000011")]
    [TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
    internal interface IPhidgetAccelerometer : IPhidget
    {
        /// <summary>
        /// The base IPhidget members are redeclared with new because COM interop lays out only the
        /// members declared in this interface. Without them, the accelerometer-specific slots would
        /// start at the wrong offset.
        /// </summary>
        [DispId(32769)]
        new string DeviceType
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(32769)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        [DispId(32770)]
        new int SerialNumber
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(32770)]
            get;
        }

        [DispId(32771)]
        new object Tag
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(32771)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(32771)]
            [param: In]
            [param: MarshalAs(UnmanagedType.Struct)]
            set;
        }

        [DispId(32772)]
        new bool IsAttached
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(32772)]
            get;
        }

        [DispId(32773)]
        new float DeviceVersion
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(32773)]
            get;
        }

        [DispId(32774)]
        new string LibraryVersion
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(32774)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(32775)]
        new void Open([In] int Reservd, [In, Optional] int SerialNumber);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [TypeLibFunc(TypeLibFuncFlags.FRestricted)]
        [DispId(32776)]
        new void OnDetach();

        /// <summary>
        /// Indexed COM properties are written as get_/set_ method pairs that share one DispId,
        /// because C# cannot declare a named property with a parameter. This declaration passes
        /// Index to the COM object without checking it.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(32753)]
        double get_AccelerationChangeTrigger(int Index);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(32753)]
        void set_AccelerationChangeTrigger(int Index, double value);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(32755)]
        double get_Acceleration(int Index);

        [DispId(32758)]
        int NumAxis
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(32758)]
            get;
        }
    }
}
