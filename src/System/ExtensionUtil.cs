using System;

namespace System
{
    /// <summary>
    /// Placed in the System namespace so these extensions are available wherever System is
    /// imported.
    /// </summary>
    public static class ExtensionUtil
    {
        public static int ToInt32(this string str)
        {
            // Uses the current culture and throws on text that is not a number; a null
            // string gives 0.
            return  Convert.ToInt32(str);
        }

        public static double ToDouble(this string str)
        {
            return Convert.ToDouble(str);
        }

        public static double ToDouble(this object obj)
        {
            return Convert.ToDouble(obj);
        }
    }
}
