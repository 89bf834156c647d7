using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyTitle("UniversalETL")]
[assembly: AssemblyVersion("1.0.0.0")]

// log4net читает свою секцию из UniversalETL.exe.config
[assembly: log4net.Config.XmlConfigurator(Watch = true)]

[assembly: InternalsVisibleTo("UniversalETL.Tests")]
