using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace BureauFacile;

// Le format des messages : l'octet 0, puis le JSON en UTF-8 (l'octet 1 annonce une image).
internal static class Proto
{
    public static byte[] Emballer(JsonObject o) => [0, .. Encoding.UTF8.GetBytes(o.ToJsonString())];

    // null for anything that is not a JSON object in this form.
    public static JsonObject? Lire(byte[] b)
    {
        if (b.Length < 2 || b[0] != 0) return null;
        try { return JsonNode.Parse(Encoding.UTF8.GetString(b, 1, b.Length - 1)) as JsonObject; }
        catch { return null; }
    }

    public static string Texte(JsonObject o, string cle) => o[cle] is JsonValue v && v.TryGetValue(out string? s) ? s : "";

    public static int Entier(JsonObject o, string cle) => o[cle] is JsonValue v && v.TryGetValue(out int n) ? n : 0;

    public static bool Vrai(JsonObject o, string cle) => o[cle] is JsonValue v && v.TryGetValue(out bool b) && b;

    // La clé d'un mot de passe, salée par le numéro du poste : seule elle est gardée.
    public static string Cle(string mdp, string id)
    {
        using var k = new Rfc2898DeriveBytes(mdp, Encoding.UTF8.GetBytes("BureauFacile:" + id), 20_000, HashAlgorithmName.SHA256);
        return Convert.ToBase64String(k.GetBytes(32));
    }

    // Ce qui passe sur le réseau : le nonce signé par la clé, jamais le mot de passe.
    public static string Preuve(string cle, string nonce)
    {
        using var h = new HMACSHA256(Convert.FromBase64String(cle));
        return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(nonce)));
    }
}
