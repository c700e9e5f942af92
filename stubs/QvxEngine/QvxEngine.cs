// Stand-in for the Qlik engine: creates the pipe, starts the connector under Mono and relays requests typed on
// standard input (command and parameters, tab-separated), printing each reply.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using Newtonsoft.Json;
using QlikView.Qvx.QvxLibrary;

public static class QvxEngine
{
    public static int Main(string[] args)
    {
        var pipeName = "qvx" + Guid.NewGuid().ToString("N");
        using (var pipe = new NamedPipeServerStream(pipeName))
        {
            var start = new ProcessStartInfo("mono", $"\"{args[0]}\" engine {pipeName} {string.Join(" ", args.Skip(1))}") { UseShellExecute = false };
            start.EnvironmentVariables["MONO_PATH"] = AppDomain.CurrentDomain.BaseDirectory;
            var connector = Process.Start(start);
            pipe.WaitForConnection();
            var reader = new StreamReader(pipe);
            var writer = new StreamWriter(pipe) { AutoFlush = true };
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                var parts = line.Split('\t');
                writer.WriteLine(JsonConvert.SerializeObject(new QvxRequest { Command = parts[0], Parameters = parts.Skip(1).ToList() }));
                var reply = JsonConvert.DeserializeObject<QvxReply>(reader.ReadLine());
                Console.WriteLine(reply.Result + " " + reply.ErrorMessage);
                reply.OutputValues.ForEach(Console.WriteLine);
            }
            pipe.Close();
            connector.WaitForExit();
            return connector.ExitCode;
        }
    }
}
