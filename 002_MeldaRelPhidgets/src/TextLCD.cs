/*
 * Wraps the text LCD COM object as a PhidgetComponent. The base class uses the interface, event
 * interface and sink helper returned here, and each property casts comPhidget to IPhidgetTextLCD.
 * Display splits a string into row-length chunks and writes one row at a time. On attach the
 * backlight is switched on and the cached text is cleared.
 */
using System;
using MeldaRel.Phidgets.Interop;

namespace MeldaRel.Phidgets
{
	public class TextLCD : PhidgetComponent
	{	
		public override Type GetSkinType() { return null; }

		internal override Type GetComType() { return typeof(IPhidgetTextLCD); }
		internal override Type GetComEventType() { return typeof(_IPhidgetTextLCDEvents);}
		internal override SinkHelper GetNewSinkHelper() { return new SinkHelperTextLCD(this); }
		/// <summary>
		/// Adds nothing beyond the constructor; it gives the base class an object that implements
		/// the text LCD event interface.
		/// </summary>
		private class SinkHelperTextLCD : SinkHelper, _IPhidgetTextLCDEvents
		{
			public SinkHelperTextLCD(PhidgetComponent phidget) 
				: base(phidget) {}
		}

		#region Properties

		[System.ComponentModel.Category("LCD Display")]
		[System.ComponentModel.Browsable(false)]
		[System.ComponentModel.Description("Turns the backlight for this LCD on or off.")]
		public bool Backlight
		{
			get { return ((IPhidgetTextLCD)comPhidget).Backlight; }
			set { ((IPhidgetTextLCD)comPhidget).Backlight = value; }
		}

		[System.ComponentModel.Category("LCD Display")]
		[System.ComponentModel.Browsable(false)]
		[System.ComponentModel.Description("Sets the cursor's blinking on/off.")]
		public bool CursorBlink
		{
			get { return ((IPhidgetTextLCD)comPhidget).CursorBlink; }
			set { ((IPhidgetTextLCD)comPhidget).CursorBlink = value; }
		}
	
		[System.ComponentModel.Browsable(false)]
		public int NumRows
		{
			// Returns -1 when no device is set; Display only reads these sizes after checking
			// PhidgetDevice.
			get 
			{
				if(PhidgetDevice != null)
					return ((IPhidgetTextLCD)comPhidget).NumRows; 
				else
					return -1;
			}
		}
	
		[System.ComponentModel.Browsable(false)]
		public int NumColumns
		{
			get 
			{
				if(PhidgetDevice!=null)
					return ((IPhidgetTextLCD)comPhidget).NumColumns;
				else
					return -1;
			}
		}
	
		string display;

		[System.ComponentModel.Browsable(false)]
		public string Display
		{
			get { return display; }
			set
			{
				display = value;
				if(display!=null && PhidgetDevice!=null)	// kept, but not shown, while no device is attached
				{
					//trim the display string if it's too long
					if(display.Length > (NumRows * NumColumns))
						display = display.Substring(0, NumRows * NumColumns);

					// Rows needed is the length divided by the column count, rounded up. With 2
					// rows of 20 columns, 45 characters are first trimmed to 40 and give 2 full
					// rows, while 25 characters give 2 rows, the last holding only 5.
					string[] toDisplay = new string[(int)Math.Ceiling((double)display.Length/(double)NumColumns)];
					for(int i=0; i<toDisplay.Length; i++)
					{
						int length;
						if((i == toDisplay.Length-1) && (display.Length-(i*NumColumns) < NumColumns))
							length = display.Length - i*NumColumns;
						else
							length = NumColumns;

						toDisplay[i] = display.Substring(i*NumColumns, length);
						((IPhidgetTextLCD)comPhidget).set_DisplayString(i, toDisplay[i]);
					}
					
					// Clears the rows below the text, so shorter text does not leave old
					// characters on the lower rows.
					for(int j=toDisplay.Length; j<NumRows; j++)
						((IPhidgetTextLCD)comPhidget).set_DisplayString(j, "");
				}
			}
		}

		#endregion
		internal override void OnAttach(EventArgs e)
		{
			Backlight = true;
			// Assigning the field skips the Display setter, so nothing is written to the screen
			// here.
			display = "";
			base.OnAttach(e);
		}
	}
}
