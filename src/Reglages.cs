using System.Text.Json;
using Microsoft.Win32;

namespace BureauFacile;

// Les réglages de ce poste, gardés en JSON dans le dossier de l'utilisateur.
internal sealed class Reglages
{
    const string CleRun = @"Software\Microsoft\Windows\CurrentVersion\Run";

    static string Chemin => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BureauFacile", "reglages.json");

    public string Id { get; set; } = "";
    /// <summary>
    /// Numbers this PC controlled, newest first, no repeats, at most 10.
    /// </summary>
    public List<string> Recents { get; set; } = [];
    public string AdresseRelais { get; set; } = "wss://relais.bureaufacile.fr";
    /// <summary>
    /// Only the key derived from the permanent password is kept, "" when there is none.
    /// </summary>
    public string CleMdpPermanent { get; set; } = "";
    public bool AvisBarreDesTaches { get; set; }

    public static Reglages Charger()
    {
        Reglages? r = null;
        // Un fichier absent ou illisible donne des réglages neufs.
        try { r = JsonSerializer.Deserialize<Reglages>(File.ReadAllText(Chemin)); } catch { }
        r ??= new Reglages();
        if (r.Id.Length == 0) r.NouvelId();
        return r;
    }

    public void Enregistrer()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Chemin));
        File.WriteAllText(Chemin, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    // Tire un numéro neuf de 9 chiffres (jamais de 0 en tête) et l'enregistre.
    public void NouvelId()
    {
        Id = new Random().Next(100_000_000, 1_000_000_000).ToString();
        Enregistrer();
    }

    public void AjouterRecent(string id)
    {
        Recents.Remove(id);
        Recents.Insert(0, id);
        if (Recents.Count > 10) Recents.RemoveRange(10, Recents.Count - 10);
        Enregistrer();
    }

    public void DefinirMdpPermanent(string? mdp)
    {
        CleMdpPermanent = mdp == null ? "" : Proto.Cle(mdp, Id);
        Enregistrer();
    }

    // "123456789" -> "123 456 789"; anything else is shown as it is.
    public static string Formater(string id) =>
        id.Length == 9 ? id.Substring(0, 3) + " " + id.Substring(3, 3) + " " + id.Substring(6) : id;

    public static string Chiffres(string texte) => new([.. texte.Where(c => c is >= '0' and <= '9')]);

    public static bool DemarreAvecWindows
    {
        get
        {
            using var cle = Registry.CurrentUser.OpenSubKey(CleRun);
            return cle?.GetValue("BureauFacile") != null;
        }
        set
        {
            using var cle = Registry.CurrentUser.CreateSubKey(CleRun);
            if (value) cle.SetValue("BureauFacile", "\"" + Application.ExecutablePath + "\" --cache");
            else cle.DeleteValue("BureauFacile", false);
        }
    }
}
