// Stand-in du relais de Bureau Facile, qui tourne d'ordinaire chez l'éditeur : il met les postes
// en ligne par leur numéro, apparie un contrôleur à un hôte et passe leurs messages, tels quels,
// d'un côté à l'autre. Lancé par lancer.sh et tester.sh avec --urls http://127.0.0.1:PORT.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;

var app = WebApplication.Create(args);
app.UseWebSockets();
var hotes = new ConcurrentDictionary<string, Poste>();

app.Map("/hote", async (HttpContext ctx) =>
{
    string id = ctx.Request.Query["id"].ToString();
    if (await Poste.Accepter(ctx) is not { } hote) return;
    if (!Poste.Valide(id)) { await hote.Finir("400"); return; }
    // 409 : ce numéro est déjà en ligne.
    if (!hotes.TryAdd(id, hote)) { await hote.Finir("409"); return; }
    await hote.Envoyer("200");
    await hote.Relayer(() => hote.Client);
    hotes.TryRemove(new(id, hote));
    hote.Client?.Couper();
});

app.Map("/client", async (HttpContext ctx) =>
{
    string id = ctx.Request.Query["id"].ToString();
    if (await Poste.Accepter(ctx) is not { } client) return;
    if (!Poste.Valide(id)) { await client.Finir("400"); return; }
    if (!hotes.TryGetValue(id, out var hote)) { await client.Finir("404"); return; }
    // 423 : cet hôte a déjà un contrôleur.
    if (Interlocked.CompareExchange(ref hote.Client, client, null) != null) { await client.Finir("423"); return; }
    await client.Envoyer("200");
    await hote.Envoyer(Poste.Message("client"));
    await client.Relayer(() => hote);
    Interlocked.CompareExchange(ref hote.Client, null, client);
    await hote.Envoyer(Poste.Message("parti"));
});

app.Run();

sealed class Poste(WebSocket ws)
{
    public Poste? Client;
    readonly SemaphoreSlim envoi = new(1, 1);

    public static bool Valide(string id) => id.Length == 9 && id.All(char.IsAsciiDigit);

    // Un message du relais, sous la forme de Proto.Emballer : l'octet 0 puis le JSON.
    public static byte[] Message(string t) => [0, .. Encoding.UTF8.GetBytes($"{{\"t\":\"{t}\"}}")];

    public static async Task<Poste?> Accepter(HttpContext ctx)
    {
        if (ctx.WebSockets.IsWebSocketRequest) return new Poste(await ctx.WebSockets.AcceptWebSocketAsync());
        ctx.Response.StatusCode = 400;
        return null;
    }

    public Task Envoyer(string code) => Envoyer(Encoding.ASCII.GetBytes(code), WebSocketMessageType.Text);

    public async Task Envoyer(byte[] b, WebSocketMessageType type = WebSocketMessageType.Binary)
    {
        await envoi.WaitAsync();
        try { await ws.SendAsync(b, type, true, CancellationToken.None); }
        catch { }
        finally { envoi.Release(); }
    }

    // Passe chaque message reçu, entier, au poste d'en face, jusqu'à la fin de la liaison.
    public async Task Relayer(Func<Poste?> enFace)
    {
        var tampon = new byte[64 * 1024];
        try
        {
            while (true)
            {
                var m = new MemoryStream();
                ValueWebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(tampon.AsMemory(), CancellationToken.None);
                    m.Write(tampon, 0, r.Count);
                } while (!r.EndOfMessage);
                if (r.MessageType == WebSocketMessageType.Close) return;
                if (enFace() is { } p) await p.Envoyer(m.ToArray(), r.MessageType);
            }
        }
        catch { }
    }

    public async Task Finir(string code)
    {
        await Envoyer(code);
        try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, code, CancellationToken.None); } catch { }
    }

    public void Couper() => ws.Abort();
}
