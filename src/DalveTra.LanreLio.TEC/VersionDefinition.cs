/*
 * Builds the assembly version and informational version from the Major, Minor, Build and Revision
 * constants of VersionDefinition, which are strings so they can be joined inside attribute
 * arguments, and opens internals to the test assembly.
 */
using System;
using System.Reflection;
using static VersionDefinition;

[assembly: AssemblyVersion(Major + "." + Minor + "." + Build + "." + Revision)]
[assembly: AssemblyInformationalVersion(Major + "." + Minor + "." + Build + "." + Revision)]

[assembly: AssemblyTitle("LanreLio Tec")]
[assembly: AssemblyDescription(".Net LanreLio Tec lib for ExampleTEC devices.")]
[assembly: AssemblyCompany("Example Engineering")]
[assembly: CLSCompliant(true)]

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("DalveTra.LanreLio.TEC.Tests")]

static partial class VersionDefinition
{
    public const string Major = "3";
    public const string Minor = "05";
}
