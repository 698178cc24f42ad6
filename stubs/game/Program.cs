// Stand-in for the game that the launcher starts: it writes its working folder and then the
// arguments it got, a line each, to launched.txt in its working folder, and exits.
using System;
using System.IO;
using System.Linq;

static class Program
{
    static void Main(string[] args) { File.WriteAllLines("launched.txt", new[] { Environment.CurrentDirectory }.Concat(args)); }
}
