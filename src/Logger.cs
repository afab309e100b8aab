using System;
using System.Diagnostics;

/// <summary>
/// Log level constants; logLevel starts at VERBOSE.
/// </summary>
public class Logger
{
    public const int SPECIAL = 5;
    public const int VERBOSE = 1;
    public const int DEBUG = 2;
    public const int ERROR = 3;
    public const int NONE = 4;

    public static int logLevel = VERBOSE;

    /// <summary>
    /// With [Conditional("DEBUG")], calls are dropped from builds without the DEBUG symbol, and
    /// their arguments are not evaluated there.
    /// </summary>
    [Conditional("DEBUG")]
    public static void Log(object dyn)
    {
        Console.WriteLine(dyn.ToString());
    }

    [Conditional("DEBUG")]
    public static void LogErr(object dyn)
    {
        Console.Error.WriteLine(dyn.ToString());
    }

    [Conditional("DEBUG")]
    public static void LogVerbose(object dyn)
    {
        Console.WriteLine(dyn.ToString());
    }

    [Conditional("DEBUG")]
    public static void LogSpecial(object dyn)
    {
        Console.WriteLine(dyn.ToString());
    }
}
