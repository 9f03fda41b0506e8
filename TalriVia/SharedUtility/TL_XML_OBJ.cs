using System;

namespace TalriVia.SharedUtility
{
    /// <summary>
    /// Base Class to represent a TL_XML Object
    /// </summary>
    public abstract class TL_XML_OBJ
    {
        /// <summary>
        /// Serialize the object to the appropriate markup form
        /// </summary>
        public abstract string GetMarkupString();

        /// <summary>
        /// If TRUE will create an element, named by the object's key, as holder for this object data, 
        /// otherwise just use caller supplied element as holder.
        /// </summary>
        public bool WriteWithinKeyNamedElement = true;
    }
}
