// Stand-in for the installed Squid app, which is not part of this project: it appends one line,
// naming the folder it runs from and its arguments, to started.txt in its working folder.
using System;
using System.IO;

internal static class Squid
{
    static void Main(string[] args)
    {
        File.AppendAllText("started.txt", AppDomain.CurrentDomain.BaseDirectory + " " + string.Join(" ", args) + Environment.NewLine);
    }
}
