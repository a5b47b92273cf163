/*
 * Declares the managed COM interop layer for a Phidgets device library: event interfaces, one
 * delegate type per declared callback, and device interfaces for a text LCD, a text LED and a
 * weight sensor. None of these types has managed code. ComImport marks each interface as belonging
 * to a COM object created elsewhere, and InternalCall routes every call through the runtime's COM
 * interop. Each member is tied to its native counterpart by its DispId, and for the device
 * interfaces also by where it sits in the declaration. Guids, DispIds, member order and
 * marshalling attributes must therefore stay in step with the native type library, or calls and
 * callbacks will bind to the wrong entries.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace MeldaRel.Phidgets.Interop
{
    /// <summary>
    /// Event interface for the accelerometer. OnDetach and OnError take DispIds 1 and 2, the same
    /// pair used by the servo, encoder, interface kit and LED event interfaces. The device-specific
    /// callback follows at 3.
    /// </summary>
    [ComImport, TypeLibType((short) 0x1000), InterfaceType((short) 2), Guid("50484944-4745-5453-2000-000000000011")]
    internal interface _IPhidgetAccelerometerEvents
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
        void OnDetach();
        /// <summary>
        /// Description arrives as a BSTR, which the marshaller turns into a managed string. SCODE
        /// carries the native error code as a plain int, so reading meaning into it is left to the
        /// handler.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
        void OnError([In, MarshalAs(UnmanagedType.BStr)] string Description, [In] int SCODE);
        /// <summary>
        /// Index says which of the device's channels changed. The new value arrives as a double,
        /// unlike the servo's float position, so a handler must declare the same type to match.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(3)]
        void OnAccelerationChange([In] int Index, [In] double Acceleration);
    }

    /// <summary>
    /// Each delegate here repeats one event method's parameters, in order and with the same
    /// marshalling, so a managed handler fits the native callback exactly. ComVisible(false) keeps
    /// these delegate types out of anything exported to COM.
    /// </summary>
    [ComVisible(false)]
    internal delegate void _IPhidgetAccelerometerEvents_OnAccelerationChangeEventHandler([In] int Index, [In] double Acceleration);

    [ComVisible(false)]
    internal delegate void _IPhidgetAccelerometerEvents_OnDetachEventHandler();

    [ComVisible(false)]
    internal delegate void _IPhidgetAccelerometerEvents_OnErrorEventHandler([In, MarshalAs(UnmanagedType.BStr)] string Description, [In] int SCODE);

    [ComImport, TypeLibType((short) 0x1000), Guid("50484944-4745-5453-2000-00000000000C"), InterfaceType((short) 2)]
    internal interface _IPhidgetAdvancedServoEvents
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
        void OnDetach();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
        void OnError([In, MarshalAs(UnmanagedType.BStr)] string Description, [In] int SCODE);
        /// <summary>
        /// Position is a single-precision float here, while the accelerometer reports a double. The
        /// matching delegate below uses float too, and the two must change together.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(3)]
        void OnPositionChange([In] int Index, [In] float Position);
    }

    [ComVisible(false)]
    internal delegate void _IPhidgetAdvancedServoEvents_OnDetachEventHandler();

    [ComVisible(false)]
    internal delegate void _IPhidgetAdvancedServoEvents_OnErrorEventHandler([In, MarshalAs(UnmanagedType.BStr)] string Description, [In] int SCODE);

    [ComVisible(false)]
    internal delegate void _IPhidgetAdvancedServoEvents_OnPositionChangeEventHandler([In] int Index, [In] float Position);

    /// <summary>
    /// Encoder event interface. It adds a digital input callback at 3 and a position callback at 4
    /// to the two shared callbacks.
    /// </summary>
    [ComImport, TypeLibType((short) 0x1000), InterfaceType((short) 2), Guid("50484944-4745-5453-2000-00000000000E")]
    internal interface _IPhidgetEncoderEvents
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
        void OnDetach();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
        void OnError([In, MarshalAs(UnmanagedType.BStr)] string Description, [In] int SCODE);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(3)]
        void OnInputChange([In] int Index, [In] bool NewState);
        /// <summary>
        /// Three ints arrive in this order: Index, Time, EncoderDisplacement. Its delegate lists
        /// them identically, so swapping any pair in one place but not the other silently mixes up
        /// the values a handler sees.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(4)]
        void OnPositionChange([In] int Index, [In] int Time, [In] int EncoderDisplacement);
    }

    [ComVisible(false)]
    internal delegate void _IPhidgetEncoderEvents_OnDetachEventHandler();

    [ComVisible(false)]
    internal delegate void _IPhidgetEncoderEvents_OnErrorEventHandler([In, MarshalAs(UnmanagedType.BStr)] string Description, [In] int SCODE);

    [ComVisible(false)]
    internal delegate void _IPhidgetEncoderEvents_OnInputChangeEventHandler([In] int Index, [In] bool NewState);

    [ComVisible(false)]
    internal delegate void _IPhidgetEncoderEvents_OnPositionChangeEventHandler([In] int Index, [In] int Time, [In] int EncoderDisplacement);

    /// <summary>
    /// Interface kit event interface. It has three per-channel callbacks at DispIds 3 to 5, each
    /// keyed by Index. Input and output changes report a bool state, and sensor changes report an
    /// int value.
    /// </summary>
    [ComImport, InterfaceType((short) 2), Guid("50484944-4745-5453-2000-000000000003"), TypeLibType((short) 0x1000)]
    internal interface _IPhidgetInterfaceKitEvents
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
        void OnDetach();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
        void OnError([In, MarshalAs(UnmanagedType.BStr)] string Description, [In] int SCODE);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(3)]
        void OnInputChange([In] int Index, [In] bool NewState);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(4)]
        void OnSensorChange([In] int Index, [In] int SensorValue);
        /// <summary>
        /// Output changes sit at DispId 5, after sensor changes at 4, even though the delegate
        /// declarations below list output before sensor. The DispId, not the position in the file,
        /// decides which callback is invoked.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(5)]
        void OnOutputChange([In] int Index, [In] bool NewState);
    }

    [ComVisible(false)]
    internal delegate void _IPhidgetInterfaceKitEvents_OnDetachEventHandler();

    [ComVisible(false)]
    internal delegate void _IPhidgetInterfaceKitEvents_OnErrorEventHandler([In, MarshalAs(UnmanagedType.BStr)] string Description, [In] int SCODE);

    [ComVisible(false)]
    internal delegate void _IPhidgetInterfaceKitEvents_OnInputChangeEventHandler([In] int Index, [In] bool NewState);

    [ComVisible(false)]
    internal delegate void _IPhidgetInterfaceKitEvents_OnOutputChangeEventHandler([In] int Index, [In] bool NewState);

    [ComVisible(false)]
    internal delegate void _IPhidgetInterfaceKitEvents_OnSensorChangeEventHandler([In] int Index, [In] int SensorValue);

    /// <summary>
    /// LED event interface. It carries only the two shared callbacks, detach and error.
    /// </summary>
    [ComImport, TypeLibType((short) 0x1000), InterfaceType((short) 2), Guid("50484944-4745-5453-2000-00000000000D")]
    internal interface _IPhidgetLEDEvents
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
        void OnDetach();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
        void OnError([In, MarshalAs(UnmanagedType.BStr)] string Description, [In] int SCODE);
    }

    [ComVisible(false)]
    internal delegate void _IPhidgetLEDEvents_OnDetachEventHandler();

    [ComVisible(false)]
    internal delegate void _IPhidgetLEDEvents_OnErrorEventHandler([In, MarshalAs(UnmanagedType.BStr)] string Description, [In] int SCODE);

    /// <summary>
    /// Manager event interface. Every callback passes the IPhidget involved, marshalled as a COM
    /// interface pointer. Numbering starts with OnAttach at 1, so OnDetach and OnError sit one
    /// DispId later than in the device event interfaces.
    /// </summary>
    [ComImport, TypeLibType((short) 0x1000), InterfaceType((short) 2), Guid("50484944-4745-5453-2000-000000000002")]
    internal interface _IPhidgetManagerEvents
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
        void OnAttach([In, MarshalAs(UnmanagedType.Interface)] IPhidget PHIDGET);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
        void OnDetach([In, MarshalAs(UnmanagedType.Interface)] IPhidget PHIDGET);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(3)]
        void OnError([In, MarshalAs(UnmanagedType.Interface)] IPhidget PHIDGET, [In, MarshalAs(UnmanagedType.BStr)] string Description, [In] int SCODE);
    }

    [ComVisible(false)]
    internal delegate void _IPhidgetManagerEvents_OnAttachEventHandler([In, MarshalAs(UnmanagedType.Interface)] IPhidget PHIDGET);

    [ComVisible(false)]
    internal delegate void _IPhidgetManagerEvents_OnDetachEventHandler([In, MarshalAs(UnmanagedType.Interface)] IPhidget PHIDGET);

    /// <summary>
    /// Text LCD device interface. It extends IPhidget yet first redeclares DeviceType through
    /// OnDetach at DispIds 0x8001 to 0x8008. An imported COM interface takes its member layout from
    /// its own declarations in order, so removing or reordering these would shift every
    /// LCD-specific member onto the wrong native entry.
    /// </summary>
    [ComImport, TypeLibType((short) 0x1040), Guid("50484944-4745-5453-1000-00000000000A")]
    internal interface IPhidgetTextLCD : IPhidget
    {
        [DispId(0x8001)]
        string DeviceType
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8001)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
        [DispId(0x8002)]
        int SerialNumber
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8002)]
            get;
        }
        /// <summary>
        /// Marshalling an object as UnmanagedType.Struct makes it a VARIANT. The setter therefore
        /// accepts any value convertible to a VARIANT, and the getter hands it back boxed.
        /// </summary>
        [DispId(0x8003)]
        object Tag
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8003)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8003)]
            [param: In, MarshalAs(UnmanagedType.Struct)]
            set;
        }
        [DispId(0x8004)]
        bool IsAttached
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8004)]
            get;
        }
        [DispId(0x8005)]
        float DeviceVersion
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8005)]
            get;
        }
        [DispId(0x8006)]
        string LibraryVersion
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8006)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
        /// <summary>
        /// Reservd is passed as given. SerialNumber is marked optional, so callers may leave it
        /// out.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8007)]
        void Open([In] int Reservd, [Optional, In] int SerialNumber);
        /// <summary>
        /// On the device interface OnDetach is a callable method at DispId 0x8008, separate from
        /// the OnDetach callbacks in the event interfaces, and it carries a TypeLibFunc flag copied
        /// from the type library.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), TypeLibFunc((short) 1), DispId(0x8008)]
        void OnDetach();
        /// <summary>
        /// Row-indexed write of display text, declared as a plain set_ method at DispId 0 instead
        /// of as an indexer. Callers pass the row number and the string, which goes out as a BSTR.
        /// The text LED interface exposes the same kind of write as a write-only indexer.
        /// </summary>
        [DispId(0), MethodImpl(MethodImplOptions.InternalCall)]
        void set_DisplayString(int Row, [In, MarshalAs(UnmanagedType.BStr)] string value);
        /// <summary>
        /// LCD-specific members number from DispId 1 upward, well below the 0x8001 range of the
        /// shared members. They still follow those members in declaration order.
        /// </summary>
        [DispId(1)]
        int NumRows
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
            get;
        }
        [DispId(2)]
        int NumColumns
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
            get;
        }
        [DispId(3)]
        bool Backlight
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(3)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(3)]
            [param: In]
            set;
        }
        [DispId(4)]
        bool CursorOn
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(4)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(4)]
            [param: In]
            set;
        }
        [DispId(5)]
        bool CursorBlink
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(5)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(5)]
            [param: In]
            set;
        }
        /// <summary>
        /// OutputByte has only a setter, so the last value written cannot be read back through this
        /// interface.
        /// </summary>
        [DispId(6)]
        int OutputByte
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(6)]
            [param: In]
            set;
        }
        /// <summary>
        /// Contrast is a read-write int. No range is checked on the managed side; the value goes
        /// straight to the native object.
        /// </summary>
        [DispId(7)]
        int Contrast
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(7)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(7)]
            [param: In]
            set;
        }
    }

    /// <summary>
    /// Text LED device interface. It has the same redeclared shared prefix as the LCD, and its own
    /// members start at DispId 0x100.
    /// </summary>
    [Guid("50484944-4745-5453-1000-000000000012"), TypeLibType((short) 0x1040), ComImport]
    internal interface IPhidgetTextLED : IPhidget
    {
        [DispId(0x8001)]
        string DeviceType
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8001)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
        [DispId(0x8002)]
        int SerialNumber
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8002)]
            get;
        }
        [DispId(0x8003)]
        object Tag
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8003)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8003)]
            [param: In, MarshalAs(UnmanagedType.Struct)]
            set;
        }
        [DispId(0x8004)]
        bool IsAttached
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8004)]
            get;
        }
        [DispId(0x8005)]
        float DeviceVersion
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8005)]
            get;
        }
        [DispId(0x8006)]
        string LibraryVersion
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8006)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
        [DispId(0x8007), MethodImpl(MethodImplOptions.InternalCall)]
        void Open([In] int Reservd, [Optional, In] int SerialNumber);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8008), TypeLibFunc((short) 1)]
        void OnDetach();
        /// <summary>
        /// Write-only indexer, used as device[row] = text, which sends one row's string as a BSTR.
        /// There is no getter, so row text cannot be read back here.
        /// </summary>
        [DispId(0x100)]
        string this[int Row]
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x100)]
            [param: In, MarshalAs(UnmanagedType.BStr)]
            set;
        }
        [DispId(0x101)]
        int NumRows
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x101)]
            get;
        }
        [DispId(0x102)]
        int NumColumns
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x102)]
            get;
        }
        /// <summary>
        /// Brightness is a read-write int, passed to the native object without any managed range
        /// check.
        /// </summary>
        [DispId(0x103)]
        int Brightness
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x103)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x103)]
            [param: In]
            set;
        }
    }

    /// <summary>
    /// Weight sensor device interface. It has the same shared prefix at 0x8001 to 0x8008, then
    /// three members at 0x7ff1 to 0x7ff3. Their lower DispIds do not change the rule that they must
    /// stay after OnDetach.
    /// </summary>
    [ComImport, Guid("50484944-4745-5453-1000-000000000008"), TypeLibType((short) 0x1040)]
    internal interface IPhidgetWeightSensor : IPhidget
    {
        [DispId(0x8001)]
        string DeviceType
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8001)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
        [DispId(0x8002)]
        int SerialNumber
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8002)]
            get;
        }
        [DispId(0x8003)]
        object Tag
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8003)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8003)]
            [param: In, MarshalAs(UnmanagedType.Struct)]
            set;
        }
        [DispId(0x8004)]
        bool IsAttached
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8004)]
            get;
        }
        [DispId(0x8005)]
        float DeviceVersion
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8005)]
            get;
        }
        [DispId(0x8006)]
        string LibraryVersion
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8006)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8007)]
        void Open([In] int Reservd, [In, Optional] int SerialNumber);
        [DispId(0x8008), TypeLibFunc((short) 1), MethodImpl(MethodImplOptions.InternalCall)]
        void OnDetach();
        /// <summary>
        /// WeightChangeTrigger is a read-write double. The setter hands the value to the native
        /// object with no managed validation.
        /// </summary>
        [DispId(0x7ff1)]
        double WeightChangeTrigger
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x7ff1)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x7ff1)]
            [param: In]
            set;
        }
        [DispId(0x7ff2)]
        bool UseImperial
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x7ff2)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x7ff2)]
            [param: In]
            set;
        }
        /// <summary>
        /// Weight has only a getter. Unlike WeightChangeTrigger and UseImperial, it cannot be
        /// assigned through this interface.
        /// </summary>
        [DispId(0x7ff3)]
        double Weight
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x7ff3)]
            get;
        }
    }
}
