using System;

namespace MeldaRel.Phidgets
{
    /// <summary>A digital input or output changed its state.</summary>
    public class BitStateChangeEventArgs : EventArgs
    {
        public readonly int Index;
        public readonly bool State;

        internal BitStateChangeEventArgs(int index, bool state)
        {
            Index = index;
            State = state;
        }
    }

    /// <summary>An analog sensor reported a new value.</summary>
    public class IndexSensorChangeEventArgs : EventArgs
    {
        public readonly int Index;
        public readonly int Value;

        internal IndexSensorChangeEventArgs(int index, int value)
        {
            Index = index;
            Value = value;
        }
    }

    /// <summary>
    /// A motor reported its position. Instances come from the same 8-slot ring as ServoEventArgs,
    /// so a handler must copy Index and Value if it keeps them.
    /// </summary>
    public class IndexMotorPositionChangeEventArgs : EventArgs
    {
        public int Index;
        public float Value;

        static IndexMotorPositionChangeEventArgs[] Cache = CreateCache(8);
        static int next = 0;

        static IndexMotorPositionChangeEventArgs[] CreateCache(int count)
        {
            IndexMotorPositionChangeEventArgs[] array = new IndexMotorPositionChangeEventArgs[count];
            for (int i = 0; i < count; i++) array[i] = new IndexMotorPositionChangeEventArgs();
            return array;
        }

        internal static IndexMotorPositionChangeEventArgs New(int index, float value)
        {
            if (++next == Cache.Length)
                next = 0;
            Cache[next].Index = index;
            Cache[next].Value = value;
            return Cache[next];
        }

        internal IndexMotorPositionChangeEventArgs() { }
    }

    /// <summary>An encoder moved (no component raises it yet).</summary>
    public class EncoderPositionChangeEventArgs : EventArgs { }

    /// <summary>The driver reported an error for a board.</summary>
    public class PhidgetErrorEventArgs : EventArgs
    {
        public readonly string Description;
        public readonly int Code;

        internal PhidgetErrorEventArgs(string description, int code)
        {
            Description = description;
            Code = code;
        }
    }

    /// <summary>The driver's manager reported a board (no component raises it yet).</summary>
    public class PhidgetManagerEventArgs : EventArgs { }
}
