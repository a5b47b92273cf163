/*
 * Declares the COM interface for the manager object, whose indexer and enumerator both hand out
 * IPhidget references.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MeldaRel.Phidgets.Interop
{
    [ComImport]
    [TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
    [Guid("50484944-4745-5453-1000-000000000002")]
    internal interface IPhidgetManager : IEnumerable
    {
        /// <summary>
        /// DispId -4 is the standard enumerator id, so the runtime adapts the COM enumerator into
        /// an IEnumerator that foreach can use.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(-4)]
        new IEnumerator GetEnumerator();

        /// <summary>
        /// DispId 0 makes this indexer the default member, and items marshal as interface pointers.
        /// </summary>
        [DispId(0)]
        IPhidget this[int Index]
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(0)]
            [param: In]
            [param: MarshalAs(UnmanagedType.Interface)]
            set;
        }

        /// <summary>
        /// Return the number of connected phidgets
        /// </summary>
        [DispId(1)]
        int Count
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1)]
            get;
        }
    }
}
