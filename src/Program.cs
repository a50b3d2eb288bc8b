/*
 * Reads one line of JSON from standard input, turns it into a Configuration and validates it, then
 * takes a named mutex for the port so a second capture on that port exits at once with code 2.
 * With the lock held, it connects the scale and, until the capture limit passes, reads a weight
 * about every 400 ms. Each reading or non-fatal error goes out as one JSON line through Write. A
 * setup failure writes a fatal error and exits with code 2 for an ArgumentException and 1 for
 * anything else. The connection and then the mutex are released in nested finally blocks.
 */
using System.Diagnostics;
using System.Text.Json;
using OpenAC.Net.Balanca;
using OpenAC.Net.Devices;

internal class Program
{
    private static int Main(string[] args)
    {
        try
        {
            var rawConfiguration = Console.ReadLine();
            // A null result means input ended before any line. The 4096-character cap bounds the
            // text passed to the deserializer.
            if (rawConfiguration is null || rawConfiguration.Length > 4096)
            {
                throw new ArgumentException("Configuração da balança inválida.");
            }

            var configuration = JsonSerializer.Deserialize<Configuration>(rawConfiguration, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new ArgumentException("Configuração da balança inválida.");
            configuration.Validate();

            // Upper-casing the port makes "com3" and "COM3" share one mutex. The "Local\\" prefix
            // scopes the name to the current session.
            using var mutex = new Mutex(false, "Local\\Cybevia.Food.Scale." + configuration.Port.ToUpperInvariant());
            var locked = false;
            try
            {
                // WaitOne(0) tries without blocking. A mutex abandoned by a holder that ended
                // without releasing it still grants ownership, so it counts as locked.
                try { locked = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { locked = true; }
                if (!locked)
                {
                    Write(new { type = "error", message = "A porta da balança está em uso por outra captura.", fatal = true });
                    return 2;
                }

                using var scale = new OpenBal<SerialConfig>();
                Exception? readingError = null;
                // The captured exception is cleared before each read and checked after LerPeso
                // returns, so a failure reported through the event becomes an error line instead
                // of a weight.
                scale.AoLerPeso += (_, eventArgs) => readingError = eventArgs.Excecao;
                // Validate admits only these two names, so anything other than "Toledo" is
                // Filizola.
                scale.Protocolo = configuration.Protocol == "Toledo" ? ProtocoloBalanca.Toledo : ProtocoloBalanca.Filizola;
                scale.Device.Porta = configuration.Port.ToUpperInvariant();
                scale.Device.Baud = configuration.BaudRate;
                scale.Device.TimeOut = configuration.ReadTimeoutMs;
                scale.Device.ControlePorta = false;
                try
                {
                    scale.Conectar();
                    if (!scale.Conectado)
                    {
                        throw new IOException("Balança não conectada.");
                    }

                    var stopwatch = Stopwatch.StartNew();
                    // The limit is checked only between reads, so the last read and its 400 ms
                    // sleep can run past it.
                    while (stopwatch.Elapsed < TimeSpan.FromSeconds(configuration.CaptureTimeoutSeconds))
                    {
                        readingError = null;
                        try
                        {
                            var weight = scale.LerPeso();
                            if (readingError is not null)
                            {
                                throw new IOException("Leitura inválida.", readingError);
                            }

                            Write(new { type = "weight", kg = weight });
                        }
                        catch
                        {
                            Write(new { type = "error", message = "A balança não respondeu. Verifique o cabo, a porta e o protocolo.", fatal = false });
                        }

                        Thread.Sleep(400);
                    }
                }
                finally
                {
                    if (scale.Conectado) { scale.Desconectar(); }
                }
            }
            finally
            {
                // The release happens only when the mutex is owned, because releasing a mutex that
                // is not owned throws.
                if (locked) { mutex.ReleaseMutex(); }
            }

            return 0;
        }
        catch (ArgumentException)
        {
            Write(new { type = "error", message = "Configuração da balança inválida.", fatal = true });
            return 2;
        }
        catch
        {
            Write(new { type = "error", message = "Não foi possível abrir a balança. Verifique a porta, o cabo e se outro aplicativo está usando a balança.", fatal = true });
            return 1;
        }
    }

    internal static void Write(object message)
    {
        // Each message is one JSON line, flushed at once so a reader of the pipe sees it
        // immediately.
        Console.WriteLine(JsonSerializer.Serialize(message));
        Console.Out.Flush();
    }
}
internal sealed record Configuration(string Protocol, string Port, int BaudRate, int ReadTimeoutMs, int CaptureTimeoutSeconds)
{
    /// <summary>
    /// The protocol match is case-sensitive, but the port check ignores case. For example, "com12"
    /// passes and "COM0" fails. Both ranges are inclusive.
    /// </summary>
    public void Validate()
    {
        if (Protocol is not ("Toledo" or "Filizola")
            || Port is null
            || !System.Text.RegularExpressions.Regex.IsMatch(Port, "^COM[1-9][0-9]{0,3}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            || !new[] { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 }.Contains(BaudRate)
            || ReadTimeoutMs is < 100 or > 5000
            || CaptureTimeoutSeconds is < 3 or > 120)
        {
            throw new ArgumentException("Configuração da balança inválida.");
        }
    }
}
