using System.Runtime.CompilerServices;

// log4net читает свою секцию из UniversalETL.exe.config
[assembly: log4net.Config.XmlConfigurator(Watch = true)]

[assembly: InternalsVisibleTo("UniversalETL.Tests")]
