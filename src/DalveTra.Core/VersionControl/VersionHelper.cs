using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DalveTra.Core.Diagnostics;

namespace DalveTra.Core.VersionControl
{
    /// <summary>
    /// Pairs a parsed four-part version with the hash string and the source status derived from its
    /// third (Build) number.
    /// </summary>
    public class VersionEx
    {
        public Version Version;
        public string Hash;
        public SourceStatus SourceStatus;

        public VersionEx(Version version, string hash, SourceStatus sourceStatus)
        {
            Version = version;
            Hash = hash;
            SourceStatus = sourceStatus;
        }
    }

    /// <summary>
    /// Builds window-title suffixes from the entry assembly's version, and checks whether
    /// referenced "DalveTra." assemblies sharing the entry assembly's public key token are marked
    /// as released.
    /// </summary>
    public static class VersionHelper
    {
        private static readonly List<AssemblyName> allReferencedMeAssemblies;
        private static readonly byte[] entryPublicKeyToken;

        // Constructor
        static VersionHelper()
        {
            allReferencedMeAssemblies = new List<AssemblyName>();
            entryPublicKeyToken = Assembly.GetEntryAssembly().GetName().GetPublicKeyToken();
            CollectAllReferencedMeAssemblies();
        }

        public static SourceStatus GetSourceStatus(Version assemblyVersion)
        {
            // The Build number is parsed as an enum name or numeric value. Enum.TryParse accepts
            // any integer even when no member has that value, so an undefined Build number is
            // returned as is rather than as Unknown.
            if (Enum.TryParse(assemblyVersion.Build.ToString(), out SourceStatus buildType))
            {
                return buildType;
            }

            return SourceStatus.Unknown;
        }

        /// <summary>
        /// Gets the formatted version information.
        /// </summary>
        /// <returns>String representation of the assembly version number in the format:
        /// v2.20[.uint16]...
        /// </returns>
        public static string GetTitleExtension()
        {
            Version currentProgramVersion;
            string currentProgramHash;
            VersionEx versionEx = GetAssemblyInformationalVersion();
            if (versionEx != null)
            {
                currentProgramVersion = versionEx.Version;
                currentProgramHash = versionEx.Hash;
            }
            else
            {
                currentProgramVersion = Assembly.GetEntryAssembly().GetName().Version;
                // Without an informational version attribute, the Revision number stands in for
                // the hash in the title text.
                currentProgramHash = currentProgramVersion.Revision.ToString();
            }

            string titleExtension = "";
            titleExtension += $"   v{currentProgramVersion.Major}.{currentProgramVersion.Minor:00}   ";

            // This is evaluated on every call, even when the status is not Released, so unreleased
            // sub-assemblies are always logged.
            bool releaseCheckFailed = !AllMeAssembliesReleased();
            switch (GetSourceStatus(currentProgramVersion))
            {
                case SourceStatus.LocallyModifed:
                    titleExtension += $"---Exe Rev. {currentProgramHash}; Locally modified!---";
                    break;
                case SourceStatus.Committed:
                    titleExtension += $"---Exe Rev. {currentProgramHash}; Committed.---";
                    break;
                case SourceStatus.Released:
                    // A released program with an unreleased sub-assembly is shown as not released.
                    // A fully released program adds nothing after the version.
                    if (releaseCheckFailed)
                        titleExtension += $"---Not released, because of an unreleased sub assembly!---";
                    break;
                default:
                    titleExtension += "---Unknown SourceStatus found!---";
                    break;
            }

            return titleExtension;
        }

        /// <summary>
        /// Gets the formatted version information.
        /// </summary>
        /// <returns>String representation of the assembly version number in the format:
        /// v2.20[.uint16]...
        /// </returns>
        public static string GetShortTitleExtension()
        {
            VersionEx versionEx = GetAssemblyInformationalVersion();
            // Same version source as GetTitleExtension. Example: version 2.5.x.y gives "   v2.05",
            // because Minor is padded to two digits.
            Version currentProgramVersion = versionEx != null ? versionEx.Version : Assembly.GetEntryAssembly().GetName().Version;
            return $"   v{currentProgramVersion.Major}.{currentProgramVersion.Minor:00}";
        }

        /// <summary>
        /// Reads the version from the assembly info file.
        /// Informational Version has this format:
        /// [Major].[Minor].[Build].[SourceControlStatus][Hash]
        /// </summary>
        /// <returns></returns>
        public static VersionEx GetAssemblyInformationalVersion()
        {
            var attribute = (Attribute.GetCustomAttribute(Assembly.GetEntryAssembly(),
              typeof(AssemblyInformationalVersionAttribute)) as
              AssemblyInformationalVersionAttribute);
            //Gets version information from attributes
            if (attribute != null)
            {
                //Splits informational version at spaces - first part is the 4 number version, fourth part the hash
                string[] prog_version = attribute.InformationalVersion.Split(' ');
                //Splits 4 number version into version numbers [4]
                string[] prog_numbers = prog_version[0].Split('.');
                var currentProgramVersion = new Version(Convert.ToInt32(prog_numbers[0]),
                  Convert.ToInt32(prog_numbers[1]), Convert.ToInt32(prog_numbers[2]), Convert.ToInt32(prog_numbers[3]));
                return new VersionEx(currentProgramVersion, prog_version[3], GetSourceStatus(currentProgramVersion));
            }

            return null;
        }

        private static bool AllMeAssembliesReleased()
        {
            bool allReleased = true;

            foreach (var assemblyName in allReferencedMeAssemblies)
            {
                // Each referenced assembly's status comes from its own Build number, so a
                // referenced assembly counts as released only when its Build number parses to
                // Released.
                if (GetSourceStatus(assemblyName.Version) != SourceStatus.Released)
                {
                    allReleased = false;
                    TraceLog.Info($"The following ME assembly is not marked as released: " + assemblyName.FullName + "SourceStatus: " + GetSourceStatus(assemblyName.Version));
                }
            }

            return allReleased;
        }

        private static void CollectAllReferencedMeAssemblies()
        {
            try
            {
                foreach (var assemblyName in Assembly.GetEntryAssembly().GetReferencedAssemblies())
                {
                    RecursiveCollectReferencedMeAssemblies(assemblyName);
                }
            }
            catch (Exception e)
            {
                TraceLog.Error("Collecting assemblies failed: " + e.Message);
            }
        }

        private static void RecursiveCollectReferencedMeAssemblies(AssemblyName assemblyName)
        {
            // Only assemblies with the same public key token and the "DalveTra." prefix are
            // followed. The duplicate check by FullName stops revisits and cycles in the reference
            // graph, while Assembly.Load may throw and end the whole walk.
            if (entryPublicKeyToken.SequenceEqual(assemblyName.GetPublicKeyToken()) &&
              assemblyName.FullName.StartsWith("DalveTra.") &&
              allReferencedMeAssemblies.SingleOrDefault(p => p.FullName == assemblyName.FullName) == null)
            {
                allReferencedMeAssemblies.Add(assemblyName);
                foreach (var referencedAssemblyName in Assembly.Load(assemblyName).GetReferencedAssemblies())
                {
                    RecursiveCollectReferencedMeAssemblies(referencedAssemblyName);
                }
            }
        }
    }
}
