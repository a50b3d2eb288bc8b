/*
 * Runs the built ScaleCapture program end to end: each test starts it with dotnet, writes one JSON
 * settings line to its standard input and parses every output line as JSON. Settings builds that
 * line from defaults, and a test overrides one field at a time. Tests that need a scale run
 * scale.py through WithScale, passing the port name and weights, and kill it afterwards. The tests
 * expect exit code 2 for refused settings, 1 for a port that cannot be opened, and 0 for a normal
 * run.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

// Runs the built program as its users do: settings on standard input, one JSON line out per message.
public class ProgramTests
{
    private static readonly string Folder = AppContext.BaseDirectory;

    private static string Settings(string port, string protocol = "Toledo", int baudRate = 9600, int readTimeoutMs = 500, int captureTimeoutSeconds = 3)
        => JsonSerializer.Serialize(new { protocol, port, baudRate, readTimeoutMs, captureTimeoutSeconds });

    private static Process Start(string? settings)
    {
        var process = Process.Start(new ProcessStartInfo("dotnet", ["ScaleCapture.dll"])
        {
            WorkingDirectory = Folder, RedirectStandardInput = true, RedirectStandardOutput = true,
        })!;
        if (settings is not null) { process.StandardInput.WriteLine(settings); }
        // Closing standard input signals end of input, so with null settings the program sees
        // empty input.
        process.StandardInput.Close();
        return process;
    }

    private static (int Code, List<JsonElement> Lines) Finish(Process process)
    {
        // Output is read to its end before waiting for exit, and any non-empty line that is not
        // valid JSON makes Parse throw and fails the test.
        var lines = process.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => JsonDocument.Parse(line).RootElement).ToList();
        process.WaitForExit();
        return (process.ExitCode, lines);
    }

    private static void WithScale(string port, Action body, params string[] weights)
    {
        var link = Path.Combine(Folder, port);
        File.Delete(link);
        using var scale = Process.Start(new ProcessStartInfo("python3", ["scale.py", port, .. weights]) { WorkingDirectory = Folder })!;
        try
        {
            // Polls up to 100 times at 50 ms, about 5 seconds, for a file named after the port in
            // the build folder; body runs even if the file never appears.
            for (var i = 0; i < 100 && !File.Exists(link); i++) { Thread.Sleep(50); }
            body();
        }
        finally { scale.Kill(); }
    }

    private static void AssertFatal(JsonElement line)
    {
        Assert.Equal("error", line.GetProperty("type").GetString());
        Assert.True(line.GetProperty("fatal").GetBoolean());
    }

    [Fact]
    public void BadSettingsAreRejected()
    {
        // Each case changes one field from valid defaults, such as baud 9601, a 99 ms read timeout
        // or a 121 second capture, or sends no settings at all.
        foreach (var settings in new[] { null, Settings("COM1", protocol: "toledo"), Settings("COM0"), Settings("COM1", baudRate: 9601),
            Settings("COM1", readTimeoutMs: 99), Settings("COM1", captureTimeoutSeconds: 121) })
        {
            var (code, lines) = Finish(Start(settings));
            Assert.Equal(2, code);
            AssertFatal(Assert.Single(lines));
        }
    }

    [Fact]
    public void PortThatCannotBeOpenedIsFatal()
    {
        var (code, lines) = Finish(Start(Settings("COM90")));
        Assert.Equal(1, code);
        AssertFatal(Assert.Single(lines));
    }

    [Fact]
    public void CapturesTheWeightsTheScaleSends() => WithScale("COM91", () =>
    {
        var (code, lines) = Finish(Start(Settings("COM91", protocol: "Filizola")));
        Assert.Equal(0, code);
        Assert.True(lines.Count >= 2);
        for (var i = 0; i < lines.Count; i++)
        {
            Assert.Equal("weight", lines[i].GetProperty("type").GetString());
            Assert.Equal(i % 2 == 0 ? 1.25m : 2.5m, lines[i].GetProperty("kg").GetDecimal());
        }
    }, "1.25", "2.5");

    [Fact]
    public void SecondCaptureOnABusyPortIsRefused() => WithScale("COM92", () =>
    {
        var first = Start(Settings("COM92"));
        // Waiting for the first line means the first run has started before the second, given
        // lower-case com92, is expected to be refused.
        Assert.NotNull(first.StandardOutput.ReadLine());
        var (code, lines) = Finish(Start(Settings("com92")));
        Assert.Equal(2, code);
        AssertFatal(Assert.Single(lines));
        Assert.Contains("em uso", lines[0].GetProperty("message").GetString());
        Assert.Equal(0, Finish(first).Code);
    }, "1");

    [Fact]
    public void SilentScaleGivesNonFatalErrors() => WithScale("COM93", () =>
    {
        var (code, lines) = Finish(Start(Settings("COM93")));
        Assert.Equal(0, code);
        Assert.NotEmpty(lines);
        Assert.All(lines, line =>
        {
            Assert.Equal("error", line.GetProperty("type").GetString());
            Assert.False(line.GetProperty("fatal").GetBoolean());
        });
    });
}
