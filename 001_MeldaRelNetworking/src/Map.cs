using System;
using System.Collections;
using System.Runtime.Serialization;

namespace MeldaRel.Networking {
    /// <summary>A string-keyed map of values, sent through a SharedDictionary like any other value.</summary>
    [Serializable]
    public class Map : Hashtable {
        public Map() { }

        protected Map(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
