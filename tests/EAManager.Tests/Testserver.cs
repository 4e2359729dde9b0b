/*
 * A minimal HTTP server for tests that answers each request on its own task. The constructor
 * starts listening on an OS-chosen port and launches an accept loop. Each connection reads the
 * request line, the headers and a plain or chunked body, then passes method, path and body to the
 * callback. The callback's status and bytes are sent back once and the connection is closed.
 * Dispose stops the listener, which ends the loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace EAManager.Tests;

/// <summary>
/// Ein kleiner HTTP-Server auf 127.0.0.1 mit einem Port, den das System wählt. Jede Anfrage geht an
/// <c>antworten</c> (Methode, Pfad, Inhalt) und wird mit Status und Inhalt beantwortet.
/// </summary>
public sealed class Testserver : IDisposable
{
    /// <summary>
    /// Port 0 lets the system choose a free port. Adresse reads it back after Start.
    /// </summary>
    private readonly TcpListener _lauscher = new(IPAddress.Loopback, 0);
    private readonly Func<string, string, string, (int Status, byte[] Inhalt)> _antworten;

    public Testserver(Func<string, string, string, (int Status, byte[] Inhalt)> antworten)
    {
        _antworten = antworten;
        _lauscher.Start();
        _ = Task.Run(Annehmen);
    }

    public string Adresse => $"http://127.0.0.1:{((IPEndPoint)_lauscher.LocalEndpoint).Port}";

    private async Task Annehmen()
    {
        while (true)
        {
            TcpClient verbindung;
            // Once Dispose stops the listener, accepting throws and the loop returns.
            try { verbindung = await _lauscher.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Beantworten(verbindung));
        }
    }

    private void Beantworten(TcpClient verbindung)
    {
        using (verbindung)
        {
            var strom = verbindung.GetStream();
            var leser = new StreamReader(strom, Encoding.UTF8);
            // The request line splits into method, path and version. If it is missing, the method
            // is empty and the path falls back to "/".
            var anfrage = (leser.ReadLine() ?? "").Split(' ');
            int laenge = 0;
            bool stueckweise = false;
            // Headers end at the first empty line or at the end of the stream.
            for (var zeile = leser.ReadLine(); !string.IsNullOrEmpty(zeile); zeile = leser.ReadLine())
            {
                if (zeile.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    laenge = int.Parse(zeile[15..].Trim());
                stueckweise |= zeile.Equals("Transfer-Encoding: chunked", StringComparison.OrdinalIgnoreCase);
            }
            var inhalt = new StringBuilder();
            // Read can return fewer characters than asked for, so it loops until the count is
            // filled.
            void Lesen(int anzahl)
            {
                var puffer = new char[anzahl];
                for (int gelesen = 0; gelesen < anzahl;)
                    gelesen += leser.Read(puffer, gelesen, anzahl - gelesen);
                inhalt.Append(puffer);
            }
            // Stückweise: je Stück seine Länge (hex), das Stück und ein Zeilenende; Länge 0 beendet.
            if (stueckweise)
                for (int stueck; (stueck = Convert.ToInt32(leser.ReadLine(), 16)) > 0; leser.ReadLine())
                    Lesen(stueck);
            else
                Lesen(laenge);

            var (status, antwort) = _antworten(anfrage[0], anfrage.Length > 1 ? anfrage[1] : "/", inhalt.ToString());
            // "Connection: close" matches the connection being disposed after this one response.
            var kopf = Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {status} X\r\nContent-Length: {antwort.Length}\r\nContent-Type: application/json\r\nConnection: close\r\n\r\n");
            strom.Write(kopf);
            strom.Write(antwort);
        }
    }

    public void Dispose() => _lauscher.Stop();
}
