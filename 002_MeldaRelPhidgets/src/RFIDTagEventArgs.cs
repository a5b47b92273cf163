/*
 * Carries the string of one read tag to handlers; only assembly code constructs it.
 */
using System.Runtime.CompilerServices;


namespace MeldaRel.Phidgets
{
    public class RFIDTagEventArgs
    {
        public readonly string Tag;

        internal RFIDTagEventArgs(string tag)
        {
            Tag = tag;
        }
    }
}
