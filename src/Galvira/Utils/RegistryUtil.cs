using System;
using Microsoft.Win32;

namespace Galvira.Utils {
    public class RegistryUtil {
        // Returns the value as text, or sDefault when the key or the value is missing. Value
        // names match without regard to case, as they do in the Windows registry.
        public static string ReadFromRegistry(RegistryKey baseKey, string sSubKey, string sValueName, string sDefault) {
            using (RegistryKey key = baseKey.OpenSubKey(sSubKey)) {
                if (key == null) return sDefault;
                foreach (string sName in key.GetValueNames())
                    if (String.Compare(sName, sValueName, true) == 0) return key.GetValue(sName).ToString();
            }
            return sDefault;
        }
    }
}
