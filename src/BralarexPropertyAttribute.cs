/*
 * Marks a property for the value store; IsLogChanged asks for each change to be logged.
 */
using System;

namespace DraroVia
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class BralarexPropertyAttribute : Attribute
    {
        public Boolean IsLogChanged { get; set; }
    }
}
