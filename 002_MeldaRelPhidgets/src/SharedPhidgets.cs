using MeldaRel.Phidgets.Interop;
using MeldaRel.Networking;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MeldaRel.Phidgets
{
    /// <summary>
    /// Settings and the connection are static, so every instance shares one location, owner, URL
    /// and dictionary.
    /// </summary>
    public class SharedPhidgets : System.ComponentModel.Component
    {
        private System.ComponentModel.Container components = null;
        
        private static string phidgetsLocation = "";
        private static string phidgetsOwner = "";
        /// <summary>
        /// Default endpoint; setting SharedDictionaryURL to empty turns off the lazy connection.
        /// </summary>
        private static string phidgetsSharedDictionaryURL = "tcp://localhost:sp";

        private static SharedDictionary sharedDictionary = new SharedDictionary();
        private static bool isConnected = false;

        public SharedPhidgets(System.ComponentModel.IContainer container)
        {
            container.Add(this);
            InitializeComponent();
        }

        public SharedPhidgets()
        {
            InitializeComponent();
        }
        
        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if(components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        #region public interface
        /// <summary>
        /// Notify this class where is installed in the network,
        /// to work with it.
        /// </summary>
        public String Location
        {
            get { return phidgetsLocation; }
            set { phidgetsLocation = value; }
        }

        /// <summary>
        /// Notify this class where the global shared  SharedDictionary
        /// is on the network.
        /// </summary>
        public string SharedDictionaryURL
        {
            get { return phidgetsSharedDictionaryURL; }
            set { phidgetsSharedDictionaryURL = value; }
        }

        /// <summary>
        /// Notify this class who is using the SharedPhidgets package.
        /// </summary>
        public String Owner
        {
            get { return phidgetsOwner; }
            set { phidgetsOwner = value; }
        }

        /// <summary>
        /// General method for notifying the shared dictionary of a change in a 
        /// string type.
        /// </summary>
        /// <param name="name">The name of the phidget. Typically the description variable</param>
        /// <param name="serialNumber">The string representation of the serial number of the device</param>
        /// <param name="key">The subpath of the phidget phidget that describes with values are being set</param>
        /// <param name="entry">The value to notify to the dictionary</param>
        public static void notifySharedDictionary(String name, String serialNumber, 
            String key, String entry)
        {
            if (!isConnected) initSharedDictionary();

            if (sharedDictionary != null)
                sharedDictionary[
                    "/sharedphidgets/" + name + "/" + serialNumber + "/" + key] = entry;
            
        }

        /// <summary>
        /// General method for notifying the shared dictionary of a change in an
        /// int type.
        /// </summary>
        /// <param name="name">The name of the phidget. Typically the description variable</param>
        /// <param name="serialNumber">The string representation of the serial number of the device</param>
        /// <param name="key">The subpath of the phidget phidget that describes with values are being set</param>
        /// <param name="entry">The value to notify to the dictionary</param>
        public static void notifySharedDictionary(String name, String serialNumber,
             String key, int entry)
        {
            if (!isConnected) initSharedDictionary();

            if (sharedDictionary != null)
                sharedDictionary[
                    "/sharedphidgets/" + name + "/" + serialNumber + "/" + key] = entry;
        }

        /// <summary>
        /// General method for notifying the shared dictionary of a change in a
        /// float type.
        /// </summary>
        /// <param name="name">The name of the phidget. Typically the description variable</param>
        /// <param name="serialNumber">The string representation of the serial number of the device</param>
        /// <param name="key">The subpath of the phidget phidget that describes with values are being set</param>
        /// <param name="entry">The value to notify to the dictionary</param>
        public static void notifySharedDictionary(String name, String serialNumber,
            String key, float entry)
        {
            if (!isConnected) initSharedDictionary();
 
            if (sharedDictionary != null)
                sharedDictionary[
                    "/sharedphidgets/" + name + "/" + serialNumber + "/" + key] = entry;
        }

        /// <summary>
        /// Called automatically by any one of the notify methods if
        /// it is detected that no connection has yet been made to the 
        /// shared dictionary. This method creates the connection.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static void initSharedDictionary()
        {
            if (!isConnected && phidgetsSharedDictionaryURL != "")
            {
                sharedDictionary.Url = phidgetsSharedDictionaryURL;
                sharedDictionary.Open();

                // notify the phidgets location
                sharedDictionary["/sharedphidgets/location"] = phidgetsLocation;

                // notify the phidgets owner
                sharedDictionary["/sharedphidgets/owner"] = phidgetsOwner;

                // record that we are connected
                isConnected = true;
            }
        }

        /// <summary>
        /// Gets the current sharedDictionary URL
        /// </summary>
        /// <returns>a string of the URL format</returns>
        public static String getSharedDictionaryURL()
        {
            return phidgetsSharedDictionaryURL;
        }
        #endregion
    }
}
