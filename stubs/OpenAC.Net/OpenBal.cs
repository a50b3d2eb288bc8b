/*
 * Stand-in for the OpenAC.Net.Balanca and OpenAC.Net.Devices packages, which no registry here serves.
 * It holds only the members that src/Program.cs calls and talks to the scale through System.IO.Ports:
 * ENQ (0x05) asks for a weight, and the scale answers STX (0x02), five ASCII digits in grams, ETX (0x03).
 */
using System.IO.Ports;
using OpenAC.Net.Devices;

namespace OpenAC.Net.Devices
{
    public class SerialConfig
    {
        public string Porta { get; set; } = "";
        public int Baud { get; set; }
        public int TimeOut { get; set; }
        public bool ControlePorta { get; set; }
    }
}

namespace OpenAC.Net.Balanca
{
    public enum ProtocoloBalanca { Toledo, Filizola }

    public sealed class BalancaEventArgs(Exception? excecao) : EventArgs
    {
        public Exception? Excecao { get; } = excecao;
    }

    public sealed class OpenBal<T> : IDisposable where T : SerialConfig, new()
    {
        private SerialPort? porta;

        public event EventHandler<BalancaEventArgs>? AoLerPeso;

        public ProtocoloBalanca Protocolo { get; set; }

        public T Device { get; } = new();

        public bool Conectado => porta?.IsOpen == true;

        public void Conectar()
        {
            porta = new SerialPort(Device.Porta, Device.Baud) { ReadTimeout = Device.TimeOut };
            porta.Open();
        }

        public void Desconectar() => porta?.Close();

        // Toledo and Filizola ask and answer alike here. A missing answer or one that is not five
        // digits (IIIII, NNNNN or SSSSS for unstable, negative or overloaded) is reported through
        // AoLerPeso, and the weight returned is then 0.
        public decimal LerPeso()
        {
            Exception? excecao = null;
            var peso = 0m;
            try
            {
                porta!.DiscardInBuffer();
                porta.Write("\x05");
                var resposta = porta.ReadTo("\x03");
                var digitos = resposta[(resposta.LastIndexOf('\x02') + 1)..];
                if (digitos.Length != 5 || !digitos.All(char.IsAsciiDigit))
                {
                    throw new InvalidDataException("Peso inválido: " + digitos);
                }

                peso = int.Parse(digitos) / 1000m;
            }
            catch (Exception e) when (e is TimeoutException or InvalidDataException)
            {
                excecao = e;
            }

            AoLerPeso?.Invoke(this, new BalancaEventArgs(excecao));
            return peso;
        }

        public void Dispose() => porta?.Dispose();
    }
}
