using System.Net.WebSockets;
using System.Text;

namespace BureauFacile;

// Une liaison WebSocket avec le relais ; chaque message reçu est un paquet entier.
internal sealed class Lien
{
    readonly ClientWebSocket ws;
    /// <summary>
    /// One send at a time: the receive thread sends the acks while the UI thread sends the rest.
    /// </summary>
    readonly SemaphoreSlim envoi = new(1, 1);

    public event Action<byte[]>? Donnees;
    public event Action<string>? Ferme;

    Lien(ClientWebSocket ws) => this.ws = ws;

    /// <summary>
    /// The relay's first message is an HTTP-like status: 200 gives the link, any other code
    /// (null, code), a relay that can't be reached or doesn't answer (null, 0).
    /// </summary>
    public static async Task<(Lien? lien, int code)> Ouvrir(string url)
    {
        var ws = new ClientWebSocket();
        try
        {
            using var delai = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await ws.ConnectAsync(new Uri(url), delai.Token).ConfigureAwait(false);
            var b = await Recevoir(ws, delai.Token).ConfigureAwait(false);
            int code = b != null && int.TryParse(Encoding.ASCII.GetString(b), out var c) ? c : 0;
            if (code == 200) return (new Lien(ws), code);
            ws.Abort();
            return (null, code);
        }
        catch
        {
            ws.Abort();
            return (null, 0);
        }
    }

    // Un message entier, ou null quand l'autre bout ferme.
    static async Task<byte[]?> Recevoir(ClientWebSocket ws, CancellationToken jeton)
    {
        var tampon = new byte[64 * 1024];
        var m = new MemoryStream();
        WebSocketReceiveResult r;
        do
        {
            r = await ws.ReceiveAsync(new ArraySegment<byte>(tampon), jeton).ConfigureAwait(false);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            m.Write(tampon, 0, r.Count);
        } while (!r.EndOfMessage);
        return m.ToArray();
    }

    // Starts receiving, once the handlers are set; Ferme is raised once, when the link ends.
    public void Demarrer() => Task.Run(async () =>
    {
        string raison = "Le relais a fermé la liaison.";
        try
        {
            while (await Recevoir(ws, CancellationToken.None).ConfigureAwait(false) is { } b) Donnees?.Invoke(b);
        }
        catch (Exception e) { raison = e.Message; }
        ws.Abort();
        try { Ferme?.Invoke(raison); } catch { }
    });

    // Depuis n'importe quel fil, sans attendre : les paquets partent un à un, dans l'ordre.
    public async void Envoyer(byte[] paquet)
    {
        await envoi.WaitAsync().ConfigureAwait(false);
        try
        {
            await ws.SendAsync(new ArraySegment<byte>(paquet), WebSocketMessageType.Binary, true, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception e) { Fermer(e.Message); }
        finally { envoi.Release(); }
    }

    // Coupe la liaison, sans effet la deuxième fois ; la réception s'arrête alors et lève Ferme.
    public void Fermer(string raison)
    {
        try { ws.Abort(); } catch { }
    }
}
