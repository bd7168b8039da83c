using System.Reflection;
using System.Runtime.CompilerServices;

// Information about this assembly is defined by the following attributes.
[assembly: AssemblyTitle("AlveNix Tray_Mac")]
[assembly: AssemblyProduct("Tray_Mac")]
[assembly: AssemblyCompany("AlveNix")]
[assembly: AssemblyCopyright("AlveNix &#x00A9; 2008")]

namespace System {
	internal static class AssemblyVersionInformation {
		internal const string AssemblyVersion = "4.4.2246.2246";
		internal const string AssemblyFileVersion = AssemblyVersion;
		
		internal const string InternalsVisibleTo = "UnitTests";
		internal const string InternalsVisibleTo_1 = "UnitTests.Mono";
		internal const string InternalsVisibleTo_2 = "UnitTests.Windows";
		internal const string InternalsVisibleTo_3 = "AlveNix";
		internal const string AssemblyProduct = "Tray_Mac";
		internal const string AssemblyCompany = "AlveNix";
		internal const string AssemblyCopyright = "AlveNix &#x00A9; 2008";
		internal const string AssemblyTitle = "AlveNix Tray_Mac";
	}
}
