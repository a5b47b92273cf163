using System;

namespace MeldaRel.Phidgets {
	using MeldaRel.Networking;

	/// <summary>
	/// Sends servo commands through a shared dictionary under paths built from the type and serial;
	/// nothing happens until both a URL and a serial are set.
	/// </summary>
	public class RemoteServo : System.ComponentModel.Component {

		private SharedDictionary sharedDictionary;
		private Subscription subscription;

		private System.ComponentModel.Container components = null;

		private string sharedDictionaryURL = "";
		private string remotePhidgetSerial = "";
		private string remotePhidgetType = "phidgetservo";

		//for debugging
		private bool DEBUG_MODE = false;
		private String CLASS_NAME = "RemoteServo";

		public RemoteServo(System.ComponentModel.IContainer container) {
			//
			// Required for Windows.Forms Class Composition Designer support
			//
			container.Add(this);
			InitializeComponent();
			initConnection();
		}

		public RemoteServo() {
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			initConnection();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if (components != null) 
				{
					components.Dispose();
				}
				if (subscription != null)
					subscription.Dispose();
				if (sharedDictionary != null)
					sharedDictionary.Dispose();
			}
			base.Dispose( disposing );
		}

	    #region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			components = new System.ComponentModel.Container();
		}
		#endregion

		#region Subscription Notifcation
			private void sub_Notified(object sender, MeldaRel.Networking.SubscriptionEventArgs e) {
				debugMessage( "Remote Servo Phidget: " + e.Path + "  -  Value: " + e.Value);
			}
		#endregion
	
		#region Properties
			public string SharedDictionaryURL {
				get {return sharedDictionaryURL;}
				set {
					if (!value.StartsWith( "tcp://" ))
						sharedDictionaryURL = "tcp://" + value;
					else 
						sharedDictionaryURL = value;
					
					// Each change to the URL or the serial opens a new dictionary and
					// subscription, in place of the previous ones.
					initConnection();
				}
			}
			public string RemotePhidgetSerial {
				get {return remotePhidgetSerial;}
				set {
					remotePhidgetSerial = value;
					initConnection();
				}

			}


		#endregion
	
		private void initConnection() {
			// Both values must be non-empty; while either is empty, sharedDictionary stays null.
			if (remotePhidgetSerial != "" && sharedDictionaryURL != "") {
				if (subscription != null)
					subscription.Dispose();
				if (sharedDictionary != null)
					sharedDictionary.Dispose();
				sharedDictionary = new SharedDictionary();

				sharedDictionary.Url = sharedDictionaryURL;
				sharedDictionary.Open();

				subscription = new Subscription();
				// Covers every key below this device's path, including motor commands written by
				// setPosition.
				subscription.Pattern = ("/sharedphidgets/" + remotePhidgetType + "/" + remotePhidgetSerial + "/*");
				subscription.Notified += new SubscriptionEventHandler(sub_Notified);
				subscription.Dictionary = sharedDictionary; 

				debugMessage("Initialized.");

			}
		}

		public void setPosition(int index, float position) {

			// The key is per motor index, for example
			// /sharedphidgets/phidgetservo/123/motor/command/0. This throws if called before
			// initConnection has opened a dictionary.
			sharedDictionary["/sharedphidgets/" + remotePhidgetType + "/" + remotePhidgetSerial + "/motor/command/" + index] = position;

		}

		private void debugMessage(String message) {

			// Output goes to the console only when DEBUG_MODE is true; by default it is off.
			if (DEBUG_MODE) {
				Console.WriteLine(CLASS_NAME + ": " + message);
			}
		}
	}

	public delegate void BitStateChangeEventHandler (
		object sender, BitStateChangeEventArgs e);

	public delegate void EncoderPositionChangeEventHandler (
		object sender, EncoderPositionChangeEventArgs e);

	/// <summary>
	/// Implemented by the UI skins so that a generic host can bind any component to its matching
	/// control.
	/// </summary>
	public interface IPhidgetComponentSkin {
		/// <summary>
		/// Gets/sets the PhidgetComponent that the skin is about.
		/// </summary>
		/// <remarks>
		/// Do NOT attempt to get/set this property from in designer code.
		/// </remarks>
		[System.ComponentModel.Browsable(false)]
		PhidgetComponent PhidgetComponent {get; set;}
	}

	public delegate void IndexMotorPositionChangeEventHandler (
		object sender, IndexMotorPositionChangeEventArgs e);

	public delegate void IndexSensorChangeEventHandler (object sender,
		IndexSensorChangeEventArgs e);

	public delegate void PhidgetErrorEventHandler (
		object sender, PhidgetErrorEventArgs e);

	public delegate void PhidgetManagerEventHandler (
		object sender, PhidgetManagerEventArgs e);

	public delegate void RFIDTagEventHandler (
		object sender, RFIDTagEventArgs e);

	public delegate void SensorChangeEventHandler (object sender,
		SensorChangeEventArgs e);

	public delegate void ServoEventHandler(object sender, ServoEventArgs e);

	public delegate void WeightChangeEventHandler(object sender, WeightChangeEventArgs e);
}
