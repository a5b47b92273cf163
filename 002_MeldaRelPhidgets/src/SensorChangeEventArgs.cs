/*
 * Hands out event arguments from a fixed ring of eight reused instances instead of allocating one
 * per sensor change, so a handler that keeps an argument sees its Value overwritten eight calls
 * later.
 */
using System;
using System.Runtime.CompilerServices;

namespace MeldaRel.Phidgets
{
    public class SensorChangeEventArgs : EventArgs
    {
        public int Value;

        // static block with our event cache
        static SensorChangeEventArgs[] CreateCache(int count)
        {
            SensorChangeEventArgs[] array = new SensorChangeEventArgs[count];

            for (int i = 0; i < count; i++) array[i] = new SensorChangeEventArgs();

            return array;
        }

        static SensorChangeEventArgs[] Cache = CreateCache(8);
        static int next = 0;

        internal static SensorChangeEventArgs New(int value)
        {
            // The increment runs before the slot is used, so the first call fills slot 1, and slot
            // 0 is first used on the eighth call, when next reaches 8 and wraps.
            if (++next == Cache.Length)
                next = 0;

            Cache[next].Value = value;

            return Cache[next];
        }

        internal SensorChangeEventArgs() { }
    }
}
