/*
 * Command-line entry: with exactly two arguments it calls ClientLanguage.Apply and returns 0; a
 * wrong argument count returns 2, and I/O, argument or access failures print their message and
 * return 1.
 */
using System;
using System.IO;

namespace Updater.App {

internal static class Program {
    internal static int Main(string[] args) {
        if (args.Length != 2) { Console.Error.WriteLine("Usage: Updater <client directory> <RU|EU>"); return 2; }
        try { ClientLanguage.Apply(args[0], args[1]); }
        catch (Exception e) when (e is IOException || e is ArgumentException || e is UnauthorizedAccessException) { Console.Error.WriteLine(e.Message); return 1; }
        Console.WriteLine("Language " + args[1] + " applied to " + args[0]);
        return 0;
    }
}
}
