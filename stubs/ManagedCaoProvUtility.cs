// Stand-in for the CAO engine's provider utility library (ORiN2.CAO.Provider.Utility).
using System.Runtime.InteropServices;

namespace ORiN2.CAO.Provider.Utility
{
    public static class ManagedCaoProvUtility
    {
        /// <summary>
        /// A decimal is handed to COM as currency; anything else is returned as it is.
        /// </summary>
        public static object ConvertDecimalToCy(object value)
        {
            if (value is decimal)
            {
                return new CurrencyWrapper((decimal)value);
            }
            return value;
        }
    }
}
