using System;

namespace Launcher
{
    public static class MbEnumTools
    {
        // Enum value named by the string (case insensitive), else the default
        public static T FromString<T>(string pValue, T pDefault) where T : struct
        {
            T lValue;
            // Enum.TryParse also accepts numeric text such as "7"; IsDefined rejects numbers that
            // name no member.
            if (!string.IsNullOrEmpty(pValue) && Enum.TryParse(pValue.Trim(), true, out lValue) && Enum.IsDefined(typeof(T), lValue))
            {
                return lValue;
            }
            return pDefault;
        }
    }
}
