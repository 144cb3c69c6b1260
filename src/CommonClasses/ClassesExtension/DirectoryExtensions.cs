using System;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace CommonClasses.ClassesExtension
{
    internal static class DirectoryExtensions
    {
        /// <summary>
        /// True if the folder exists; with create, a missing folder is made first. Failures give
        /// false.
        /// </summary>
        public static bool DirectoryExists(this DirectoryInfo dir, bool create)
        {
            try
            {
                if (!dir.Exists && create)
                {
                    dir.Create();
                    dir.Refresh();
                }
                return dir.Exists;
            }
            catch (Exception ex)
            {
                Serilog.Log.Fatal($"DirectoryExists > {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The [Description] text of an enum member, or its name.
        /// </summary>
        public static string GetDescription(this System.Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var description = field?.GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault() as DescriptionAttribute;
            return description?.Description ?? value.ToString();
        }
    }
}
