using System.Runtime.CompilerServices;

// The tests call the BPM client classes, which are internal to this assembly.
[assembly: InternalsVisibleTo("Portal.Tests")]
