/*
 * Maps a model name, compared case-insensitively, to a VNA object. Several models share one class:
 * E5080A and M9802A create E5080A, and ZND, ZNB and ZNBT create ZND. An unknown name returns null,
 * so callers must check.
 */
using System;

namespace DraroVia.Device
{
    public static class DeviceFactory
    {

        /// <summary>
        /// Every name here is matched by CreateVNA. SupportedVNAs hands out this same array, so an
        /// element changed by one caller is seen by all later callers.
        /// </summary>
        private static string[] _SupportedVNAs = { "E5071C", "E5080A", "M9802A", "ZND", "ZNB", "ZNBT", "CY3656B", "ITest485" };
        public static VnaBase CreateVNA(string model, string name)
        {
            if ("E5071C".Equals(model, StringComparison.OrdinalIgnoreCase))
            {
                return new E5071C(name);
            }

            if ("E5080A".Equals(model, StringComparison.OrdinalIgnoreCase) || "M9802A".Equals(model, StringComparison.OrdinalIgnoreCase))
            {
                return new E5080A(name);
            }

            if ("ZND".Equals(model, StringComparison.OrdinalIgnoreCase) || "ZNB".Equals(model, StringComparison.OrdinalIgnoreCase) || "ZNBT".Equals(model, StringComparison.OrdinalIgnoreCase))
            {
                return new ZND(name);
            }

            if ("CY3656B".Equals(model, StringComparison.OrdinalIgnoreCase))
            {
                return new CY3656B(name);
            }

            if ("ITest485".Equals(model, StringComparison.OrdinalIgnoreCase))
            {
                return new ITest485(name);
            }

            return null;
        }

        public static string[] SupportedVNAs => _SupportedVNAs;    


    }
}
