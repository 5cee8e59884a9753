// Stand-in for the modding library's (Jotunn) network-compatibility declaration: only what the plug-in uses.
using System;

namespace Jotunn.Utils
{
    /// <summary>Which peers must have the mod.</summary>
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod
    }

    /// <summary>How closely the versions of the peers must match.</summary>
    public enum VersionStrictness
    {
        Minor
    }

    /// <summary>Declares how the plug-in's peers must match; the stand-in records it and checks nothing (no network).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibility(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}
