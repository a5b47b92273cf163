/*
 * Declares the COM interface for the LED object. Through it, managed code reads and sets each
 * discrete LED by Index and learns how many LEDs the object reports. Only the inherited IPhidget
 * members and three device members are declared, in the order that fixes their vtable slots.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MeldaRel.Phidgets.Interop
{
    [ComImport]
    [Guid("50484944-4745-5453-1000-00000000000D")]
    [TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
    internal interface IPhidgetLED : IPhidget
    {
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

        /// <summary>
        /// The attributes on OnDetach are listed in a different order than in the other interfaces.
        /// That order has no effect: the slot position comes only from where the method is
        /// declared.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(32776)]
        [TypeLibFunc(TypeLibFuncFlags.FRestricted)]
        new void OnDetach();

        /// <summary>
        /// The LED value crosses as a 32-bit int. get_ and set_ share DispId 257, so IDispatch
        /// callers see one indexed property.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(257)]
        int get_DiscreteLED(int Index);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(257)]
        void set_DiscreteLED(int Index, int value);

        [DispId(258)]
        int NumLEDs
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(258)]
            get;
        }
    }
}
