/*
 * Turns enum values into display text by looking first for a resource named TypeName_Value, then
 * for a Description attribute, then using a fallback.
 */
using System;
using System.Linq;
using System.Resources;

namespace BrimerelFisher.Licensing.FlexNet
{
    internal static class EnumToMessageConverter
    {
        public static string ToMessage(this Enum enumValue, bool isErrorMessage = true)
        {
            ResourceManager resources = Properties.Resources.ResourceManager;
            // For example, InstallationCode.Upgraded looks up the key InstallationCode_Upgraded.
            string key = string.Format("{0}_{1}", enumValue.GetType().Name, enumValue);
            string result = resources.GetString(key);
            if (result == null)
            {
                // GetField finds nothing when the value has no named member, such as an undefined
                // numeric value whose ToString is digits, so the fallback is used.
                var field = enumValue.GetType().GetField(enumValue.ToString());
                if (field == null)
                {
                    return GetFallbackMessage(enumValue, isErrorMessage);
                }
                var desc = field.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false).FirstOrDefault() as
                    System.ComponentModel.DescriptionAttribute;
                if (desc != null)
                {
                    return desc.Description;
                }
                return GetFallbackMessage(enumValue, isErrorMessage);
            }
            return result;
        }

        private static string GetFallbackMessage(Enum enumValue, bool isErrorMessage)
        {
            // Error messages fill the UnknownErrorMessage resource template with the value;
            // otherwise the bare enum text is returned.
            if (isErrorMessage)
            {
                return string.Format(Properties.Resources.UnknownErrorMessage, enumValue);
            }
            return enumValue.ToString();
        }
    }
}
