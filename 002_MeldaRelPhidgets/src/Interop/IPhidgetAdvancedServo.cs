/*
 * Declares the COM interface for the advanced servo object. Through it, managed code reads and
 * sets each motor's position, velocity limit, acceleration and enable state. Each per-motor value
 * is a getter/setter pair keyed by Index, and NumMotors reports how many motors the object has.
 * The inherited IPhidget members come first, in base-interface order, so the native slot layout is
 * matched.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MeldaRel.Phidgets.Interop
{
    [ComImport]
    [Guid("50484944-4745-5453-1000-00000000000C")]
    [TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
    internal interface IPhidgetAdvancedServo : IPhidget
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
        /// FRestricted hides OnDetach from scripting clients, but the method still takes a vtable
        /// slot. It must stay declared here so the slots that follow stay aligned.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [TypeLibFunc(TypeLibFuncFlags.FRestricted)]
        [DispId(32776)]
        new void OnDetach();

        /// <summary>
        /// Servo values cross the boundary as 4-byte floats, unlike the doubles used by the
        /// accelerometer interface. Changing the type here would no longer match the native
        /// signature.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(32751)]
        float get_MotorPosition(int Index);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(32751)]
        void set_MotorPosition(int Index, float value);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(32752)]
        float get_MaxVelocity(int Index);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(32752)]
        void set_MaxVelocity(int Index, float value);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(32753)]
        float get_Acceleration(int Index);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(32753)]
        void set_Acceleration(int Index, float value);

        /// <summary>
        /// In COM interface methods, bool marshals as VARIANT_BOOL by default, so true crosses as
        /// -1 and false as 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(32754)]
        bool get_MotorEnabled(int Index);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(32754)]
        void set_MotorEnabled(int Index, bool value);

        [DispId(32755)]
        int NumMotors
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(32755)]
            get;
        }
    }
}
