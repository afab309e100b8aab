/*
 * Console logging helpers whose calls the compiler removes unless DEBUG is defined, because of the
 * Conditional attribute, so release builds also skip evaluating their arguments.
 */
using System;
using System.Diagnostics;

public class Logger
{
    public const int SPECIAL = 5;
    public const int VERBOSE = 1;
    public const int DEBUG = 2;
    public const int ERROR = 3;
    public const int NONE = 4;

    public static int logLevel = VERBOSE;

    [Conditional("DEBUG")]
    public static void Log(object message)
    {
        // Calls ToString on the message, so a null message throws here.
        Console.WriteLine(message.ToString());
    }

    [Conditional("DEBUG")]
    public static void LogErr(object message)
    {
        Console.Error.WriteLine(message.ToString());
    }

    [Conditional("DEBUG")]
    public static void LogVerbose(object message)
    {
        Console.WriteLine(message.ToString());
    }

    [Conditional("DEBUG")]
    public static void LogSpecial(object message)
    {
        Console.WriteLine(message.ToString());
    }
}
