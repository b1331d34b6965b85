// Stand-in for Jotunn's network compatibility attribute: it only records what the plug-in declares.
using System;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced = 0,
        VersionCheckOnly = 1,
        EveryoneMustHaveMod = 2,
    }

    public enum VersionStrictness
    {
        None = 0,
        Major = 1,
        Minor = 2,
        Patch = 3,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}
