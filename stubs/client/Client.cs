// Stand-in for the CyveLia client executables (fdsw32.exe and Marquee.exe), built from this one
// file by install.sh. Started, it appends a line to client.log in the folder it runs from: its
// name and the arguments it was given. Its file version is late enough for every version-gated
// action of MELDEMEX.
using System;
using System.IO;
using System.Reflection;

[assembly: AssemblyTitle("CyveLia client stand-in")]
[assembly: AssemblyVersion("2012.1.0.0")]
[assembly: AssemblyFileVersion("2012.1.0.0")]

static class Client
{
    static int Main(string[] args)
    {
        string exe = Assembly.GetExecutingAssembly().Location;
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(exe), "client.log"),
            string.Format("{0:s} {1} {2}{3}", DateTime.Now, Path.GetFileName(exe), string.Join(" ", args), Environment.NewLine));
        return 0;
    }
}
