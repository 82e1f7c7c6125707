/*
 * Pairs a property's marker attribute with its current value, forming one entry of the
 * change-notifying store.
 */
using System;

namespace DraroVia
{
    public class BralarexProperty
    {
        public BralarexProperty(BralarexPropertyAttribute attr)
        {
            Attribute = attr;
        }

        public BralarexPropertyAttribute Attribute { get; private set; }
        public Object Value { get; set; }
    }
}
