/*
 * Holds static connection state for a shared dictionary: an address string, one dictionary created
 * when the type loads, and a connected flag.
 */
using System;
using MeldaRel.Phidgets.Interop;
using MeldaRel.Networking;


namespace MeldaRel.Phidgets
{
    public class SharedDictionaryConnection
    {
        private static String sharedDictionaryAddress = "";
        private static SharedDictionary sharedDictionary = new SharedDictionary();
        private static bool isConnected = false;
    }
}
