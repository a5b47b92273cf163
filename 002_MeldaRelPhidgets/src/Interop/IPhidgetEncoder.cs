/*
 * Declares the COM interface for the encoder object. It exposes per-encoder positions that can be
 * read and written, per-input states, and the counts of encoders and inputs. Calls go through the
 * runtime-callable wrapper to the vtable slot set by each member's position. The redeclared
 * IPhidget members must therefore stay first and in base-interface order.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MeldaRel.Phidgets.Interop
{
    [ComImport]
    [TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
    [Guid("50484944-4745-5453-1000-00000000000E")]
    internal interface IPhidgetEncoder : IPhidget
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

        [MethodImpl(MethodImplOptions.InternalCall)]
        [TypeLibFunc(TypeLibFuncFlags.FRestricted)]
        [DispId(32776)]
        new void OnDetach();

        /// <summary>
        /// set_EncoderPosition shares DispId 100 with this getter, so IDispatch callers see a
        /// single indexed, writable property.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(100)]
        int get_EncoderPosition(int Index);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(100)]
        void set_EncoderPosition(int Index, int value);

        /// <summary>
        /// Input state is read-only: only a getter is declared for DispId 104.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(104)]
        bool get_InputState(int Index);

        /// <summary>
        /// Declaration order, not DispId, fixes the vtable slots. NumEncoders (102) comes after
        /// get_InputState (104), and sorting the members by DispId would move both slots and call
        /// the wrong native function.
        /// </summary>
        [DispId(102)]
        int NumEncoders
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(102)]
            get;
        }

        [DispId(103)]
        int NumInputs
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(103)]
            get;
        }
    }
}
