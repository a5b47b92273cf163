/*
 * Declares the COM interface for the interface kit object. It covers digital outputs that can be
 * read and set, digital inputs, and analog sensors with raw and normalized readings, per-sensor
 * normalization bounds, change triggers and a ratiometric flag. Separate count properties report
 * how many outputs, inputs and sensors the object has. As in the other device interfaces, the
 * redeclared IPhidget members come first, and the order of every member must match the native
 * vtable.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MeldaRel.Phidgets.Interop
{
    [ComImport]
    [Guid("50484944-4745-5453-1000-000000000003")]
    [TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
    internal interface IPhidgetInterfaceKit : IPhidget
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

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(100)]
        bool get_OutputState(int Index);

        /// <summary>
        /// The [In] bool crosses as a VARIANT_BOOL, so true is passed as -1 and false as 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(100)]
        void set_OutputState(int Index, [In] bool value);

        [DispId(101)]
        int NumOutputs
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(101)]
            get;
        }

        [DispId(103)]
        int NumInputs
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(103)]
            get;
        }

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(104)]
        bool get_InputState(int Index);

        [DispId(105)]
        int NumSensors
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(105)]
            get;
        }

        /// <summary>
        /// The raw reading (106) and the normalized reading (110) are read-only. Only getters are
        /// declared, so IDispatch exposes them without a put.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(106)]
        int get_SensorRawValue(int Index);

        /// <summary>
        /// The normalize minimum (107) and maximum (108) are separate indexed properties. Each is
        /// declared as a get_/set_ pair in getter-then-setter order to match the native slots.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(107)]
        int get_SensorNormalizeMinimum(int Index);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(107)]
        void set_SensorNormalizeMinimum(int Index, int value);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(108)]
        int get_SensorNormalizeMaximum(int Index);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(108)]
        void set_SensorNormalizeMaximum(int Index, int value);

        /// <summary>
        /// The change trigger is a per-sensor int that is read and written through the same DispId
        /// 109.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(109)]
        int get_SensorChangeTrigger(int Index);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(109)]
        void set_SensorChangeTrigger(int Index, int value);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(110)]
        int get_SensorValue(int Index);

        /// <summary>
        /// Ratiometric is a plain property with no index. [param: In] on its setter matches the
        /// in-only bool passed to the native put method.
        /// </summary>
        [DispId(111)]
        bool Ratiometric
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(111)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(111)]
            [param: In]
            set;
        }
    }
}
