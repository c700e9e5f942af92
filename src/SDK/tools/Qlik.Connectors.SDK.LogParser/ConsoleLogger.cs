/*
 * Logger that writes each message, followed by the exception's message if there is one, to log.txt
 * in the common application data folder and to the console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using QlikView.Qvx.QvxLibrary.Logging;

public class ConsoleLogger : ILogger
{
    public void Log(Type type, LoggingLevel level, string message, Exception exception, IDictionary<string, string> additionalInfo = null)
    {
        WriteLine(message);
        if (exception != null)
        {
            WriteLine(exception.Message);
        }
    }

    public void Shutdown()
    {
    }

    private void WriteLine(String message)
    {
        try
        {
            // The file is appended first. If that throws, the console line is skipped too, and the
            // empty catch discards the error.
            File.AppendAllLines(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "log.txt"), new[] { message });
            Console.WriteLine(message);
        }
        catch
        {

        }
    }
}
