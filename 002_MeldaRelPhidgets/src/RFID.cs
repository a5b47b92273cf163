/*
 * Turns the reader's COM tag events into a .NET event. The overrides give the base class the COM
 * and event interface types and a fresh SinkHelperRFID. That sink's OnTag wraps the tag number in
 * RFIDTagEventArgs and calls the owning RFID's OnTag, which raises Tag.
 */
using System;
using MeldaRel.Phidgets.Interop;

namespace MeldaRel.Phidgets
{
    /// <summary>Wraps an RFID reader: raises Tag for each tag it reads.</summary>
    public class RFID : PhidgetComponent
    {
        public override Type GetSkinType() { return typeof(MeldaRel.Phidgets.UI.RFIDSkin); }

        internal override Type GetComType() { return typeof(IPhidgetRFID); }
        internal override Type GetComEventType() { return typeof(_IPhidgetRFIDEvents); }
        internal override SinkHelper GetNewSinkHelper() { return new SinkHelperRFID(this); }
        private class SinkHelperRFID : SinkHelper, _IPhidgetRFIDEvents
        {
            public SinkHelperRFID(PhidgetComponent phidget) : base(phidget) { }
            public void OnTag(string tagNumber)
            {
                ((RFID)Phidget).OnTag(new RFIDTagEventArgs(tagNumber));
            }
            /// <summary>The reader's outputs are not part of this component.</summary>
            public void OnOutputChange(int index, bool newState) { }
        }

        [System.ComponentModel.Description("Occurs when a valid tag is read by a reader.")]
        public event RFIDTagEventHandler Tag;

        protected virtual void OnTag(RFIDTagEventArgs e)
        {
            // With no handler attached, the tag is dropped.
            if (Tag != null) Tag(this, e);
        }
    }
}
