using System.Reflection;

[assembly: AssemblyVersion("0.40.2.254")]
