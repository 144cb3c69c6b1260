using System;
using System.Globalization;

namespace CommonClasses
{
    /// <summary>
    /// Build version of the assembly, applied by the build file.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class BuildVersionAttribute : Attribute
    {
        public string BuildVersion { get; }

        public BuildVersionAttribute(string buildVersion)
        {
            BuildVersion = buildVersion;
        }
    }

    /// <summary>
    /// Build time of the assembly (round-trip text), applied by the build file.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class BuildTimeAttribute : Attribute
    {
        public DateTime BuildDateTime { get; }

        public BuildTimeAttribute(string buildTime)
        {
            BuildDateTime = DateTime.Parse(buildTime, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }
    }
}
