using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;

[assembly: AssemblyTitle("PrineLix")]
[assembly: AssemblyDescription("ObnoNia-Помощник")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("ObnoNia")]
[assembly: AssemblyProduct("PrineLix")]
[assembly: ComVisible(false)]
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
