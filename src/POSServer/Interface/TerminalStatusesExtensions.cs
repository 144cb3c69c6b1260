using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using POSServer.Interface;
using POSServer.ScalesServer;

namespace POSServer
{
    /// <summary>
    /// Code and texts of a terminal status.
    /// </summary>
    public static class TerminalStatusesExtensions
    {
        public static int Code(this TerminalStatuses status) => (int)status;

        /// <summary>
        /// The [Description] text, or the name when there is none.
        /// </summary>
        public static string Description(this TerminalStatuses status, string lang = "en")
        {
            var attr = status.GetType().GetField(status.ToString())?.GetCustomAttribute<DescriptionAttribute>();
            return attr?.Description ?? status.ToString();
        }

        /// <summary>
        /// The "[lang]=text" entry of [DescriptionAdditional] ("ua" when lang is blank), or the
        /// name when there is none.
        /// </summary>
        public static string DescriptionAdditional(this TerminalStatuses status, string lang = null)
        {
            var key = string.IsNullOrWhiteSpace(lang) ? "ua" : lang;
            var attr = status.GetType().GetField(status.ToString())?.GetCustomAttribute<DescriptionAdditionalAttribute>();
            var match = attr?.DescriptionsError
                .Select(d => Regex.Match(d, @"\[\s*" + Regex.Escape(key) + @"\s*\]\s*=\s*(.+)", RegexOptions.Singleline))
                .FirstOrDefault(m => m.Success);
            return match != null ? match.Groups[1].Value.Trim() : status.ToString();
        }
    }
}
