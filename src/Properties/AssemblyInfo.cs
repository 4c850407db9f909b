using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("AuditoryHardware.HiResDriver.Tests")]
