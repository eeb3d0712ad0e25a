/*
 * Picks a free loopback port by binding a listener to port 0 and stopping it, then starts the
 * server executable on that port. Iniciar waits for the first line of output, printed once the
 * host has opened, so calls made after it find the server listening. Detener closes the child's
 * standard input, which ends the server, and waits for it to exit. Iniciar can then start it again
 * on the same port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace KBpRopuiBD.Tests
{
    // Runs the stand-in Kactus application server under mono on a free port.
    public sealed class Servidor : IDisposable
    {
        public readonly string Puerto;
        Process proceso;

        public Servidor()
        {
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            Puerto = ((IPEndPoint)libre.LocalEndpoint).Port.ToString();
            libre.Stop();
            Iniciar();
        }

        public void Iniciar()
        {
            // Turns the test output folder into the stub's build folder, also swapping net10.0 for
            // net48, and appends the executable name.
            string exe = AppContext.BaseDirectory.Replace(Path.Combine("src", "KBpRopuiBD", "KBpRopuiBD.Tests"), Path.Combine("stubs", "KBpRopuiWCF")).Replace("net10.0", "net48") + "KBpRopuiWCF.exe";
            proceso = Process.Start(new ProcessStartInfo("mono", exe + " " + Puerto) { RedirectStandardInput = true, RedirectStandardOutput = true });
            proceso.StandardOutput.ReadLine();
        }

        public void Detener()
        {
            proceso.StandardInput.Close();
            proceso.WaitForExit();
        }

        public KBpRopui Conectar()
        {
            KBpRopui kactus = new KBpRopui();
            kactus.Set_Appserver("localhost", Puerto);
            return kactus;
        }

        public void Dispose()
        {
            Detener();
        }
    }
}
