/*
 * Turns a ScaleStatuses value into the numeric code, the display text and the per-language error
 * text that responses carry. The texts are read by reflection from attributes on the enum member.
 * The member name is the fallback when there is no attribute or no matching entry.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Text.RegularExpressions;
using CommonClasses;
using Serilog;

namespace POSServer.ScalesServer
{
    internal static class ScaleStatusesExtensions
    {
        public static int Code(this ScaleStatuses status)
        {
            try
            {
                return (int)status;
            }
            catch (Exception ex)
            {
                Log.Fatal(ex.Message);
            }
            return -1;
        }
        public static string Description(this ScaleStatuses status, string lang = "en")
        {
            // Only the first DescriptionAttribute on the member is used. A member without one
            // returns its name, so DeviceConfigNotFound gives "DeviceConfigNotFound".
            if(((DescriptionAttribute[])status.GetType().GetField(status.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false)) is { Length: not 0 } descriptions) 
            {
                return descriptions[0].Description;
            }
            else
            {
                return status.ToString();
            }
        }
        public static string DescriptionAdditional(this ScaleStatuses status, string lang = null)
        {
            FieldInfo field = status.GetType().GetField(status.ToString());
            string answerKey = string.IsNullOrWhiteSpace(lang) ? "uk" : lang;
                                                                              // Получаем атрибуты поля
            DescriptionAdditionalAttribute attribute = field.GetCustomAttribute<DescriptionAdditionalAttribute>();
                        // Извлекаем описание, если атрибут найден
            if (attribute is not null)
            {
                // Each entry has the form "[key] = text" with optional spaces, and the first
                // matching entry wins. For lang "en", the entry "[en] = Device busy" yields
                // "Device busy". A null or blank lang looks for the key "uk".
                string pattern = @"\[\s*" + answerKey + "\\s*\\]\\s*=\\s*(.+)";
                foreach (string description in attribute.DescriptionsError)
                {
                    Match match = Regex.Match(description, pattern);
                    if (match.Success)
                    {
                        return match.Groups[1].Value.Trim();
                    }
                }
            }
            return status.ToString();
        }

    }
}
