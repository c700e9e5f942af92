/*
 * Drives the built connector end to end through the QvxEngine host against a PostgreSQL sales
 * database over ODBC. The tests type tab-separated commands on standard input and check the
 * printed replies, and also check the select builder and the log output.
 */
using System;
using System.IO;
using System.Linq;
using Qlik.Connectors.Odbc.Services;
using QlikView.Qvx.QvxLibrary.Logging;
using Xunit;

public class ConnectorTests
{
    /// <summary>
    /// The password is left empty so each test appends its own: one that connects and one that must
    /// fail.
    /// </summary>
    const string Sales = "Driver={PostgreSQL Unicode};Server=localhost;Database=sales;UID=qlik;PWD=";

    static string CommonData(string path) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), path);

    /// <summary>
    /// QVX_TERMINATE is always appended so the connector leaves its loop and exits with 0. Extra
    /// properties reach the connector after its host and pipe arguments, and carriage returns are
    /// dropped so Windows line endings still match.
    /// </summary>
    static string Run(string requests, params string[] properties)
    {
        var output = new StringWriter();
        Console.SetIn(new StringReader(requests + "QVX_TERMINATE\n"));
        Console.SetOut(output);
        var exitCode = QvxEngine.Main(new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QvOdbcConnector.exe") }.Concat(properties).ToArray());
        Assert.Equal(0, exitCode);
        return output.ToString().Replace("\r", "");
    }

    [Fact]
    public void ConnectsListsAndSelects()
    {
        // Each reply prints as its result, a space and its error message, then one line per output
        // value. So a success with no output reads "QVX_OK ", and data rows keep their tabs.
        var output = Run($"QVX_CONNECT\tprovider=QvOdbcConnector.exe;{Sales}qlik\nQVX_GET_TABLES\nQVX_GET_FIELDS\tpublic.customers\n" +
            "QVX_EXECUTE\tSELECT * FROM customers ORDER BY id\nQVX_EXECUTE\tSELEC * FROM customers\n");
        Assert.StartsWith("QVX_OK \nQVX_OK \npublic.customers\nQVX_OK \nid\nname\nbalance\nQVX_OK \nid\tname\tbalance\n1\tAnn\t10.50\n2\tBob\t\n" +
            "QVX_UNKNOWN_ERROR ERROR [42601] ERROR: syntax error at or near \"SELEC\"", output);
        // The last line is the reply to the appended QVX_TERMINATE, which shows the session
        // survived the failed query.
        Assert.EndsWith("QVX_OK \n", output);
    }

    [Fact]
    public void AnswersJsonRequests()
    {
        var output = Run("QVX_GENERIC_COMMAND\t{\"method\": \"getInfo\"}\n" +
            $"QVX_GENERIC_COMMAND\t{{\"method\": \"testConnection\", \"connectionString\": \"{Sales}wrong\"}}\nQVX_MADE_UP\n");
        Assert.Contains("\"ConnectionProperties\":[\"Driver\",\"Server\",\"Port\",\"Database\",\"UID\",\"PWD\"]", output);
        Assert.Contains("{\"ok\":false,\"message\":\"ERROR [08001]", output);
        Assert.Contains("QVX_UNKNOWN_COMMAND", output);
        Assert.DoesNotContain("Driver", Run("QVX_GENERIC_COMMAND\t{\"method\": \"getInfo\"}\n", "emptyconfiguration"));
    }

    [Fact]
    public void LogsToTheQlikLogDirectory()
    {
        // Deleting the log first makes its first line the header of a freshly created file.
        var log = CommonData("Qlik/Log/QvOdbcConnector.txt");
        File.Delete(log);
        Run("");
        var lines = File.ReadAllLines(log);
        Assert.StartsWith("Timestamp\tThread\tProductVersion\tLevel", lines[0]);
        Assert.Matches(@"^\d{8}T\d{6}\.\d{3}.*\tINFO \t.*\tqvx\w+\t.*\tODBC\tConfiguring connector\t$", lines[1]);
        // QvxEngine passes engine as the host argument, so the server logs that name.
        Assert.Contains(lines, line => line.Contains("\tServing engine on pipe qvx"));
    }

    [Fact]
    public void BuildsQuotedSelect() =>
        Assert.Equal("SELECT \"id\", \"name\" FROM \"public\".\"customers\"", new OdbcQueryBuilderService().BuildSelect("public.customers", new[] { "id", "name" }));

    [Fact]
    public void ConsoleLoggerWritesConsoleAndLogFile()
    {
        var output = new StringWriter();
        Console.SetOut(output);
        new ConsoleLogger().Log(GetType(), LoggingLevel.Error, "Parsing failed", new Exception("Bad line"));
        Assert.Equal("Parsing failed\nBad line\n", output.ToString().Replace("\r", ""));
        var lines = File.ReadAllLines(CommonData("log.txt"));
        Assert.Equal(new[] { "Parsing failed", "Bad line" }, lines.Skip(lines.Length - 2));
    }
}
