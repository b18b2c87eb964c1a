using System.Runtime.CompilerServices;

// The native credential seams are internal: the stand-ins, the start that plugs them in and the
// tests reach them.
[assembly: InternalsVisibleTo("XRemote.WindowsPlatform")]
[assembly: InternalsVisibleTo("XRemote.Desktop")]
[assembly: InternalsVisibleTo("XRemote.Tests")]
