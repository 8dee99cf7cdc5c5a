// Stand-in for the NDI .NET wrapper (NewTek, NewTek.NDI), which no registry here serves.
// Only the members the daemon calls: the router keeps its selected source and its NDI name;
// no video is sent.
using System;

namespace NewTek
{
    public static class NDIlib
    {
        public static bool initialize()
        {
            return true;
        }
    }
}

namespace NewTek.NDI
{
    public class Source
    {
        public string Name { get; private set; }

        public Source() : this("") { }

        public Source(string name)
        {
            Name = name;
        }
    }

    public class Router : IDisposable
    {
        // Full NDI name of the router's output: "MACHINE (name)".
        public string SourceName { get; private set; }
        public Source SelectedSource { get; set; } = new Source();

        public Router(string name, string[] groups)
        {
            SourceName = Environment.MachineName + " (" + name + ")";
        }

        public void Dispose()
        {
            SelectedSource = new Source();
        }
    }
}
