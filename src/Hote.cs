using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace BureauFacile;

// Ce poste, côté contrôlé : il reste en ligne au relais, reçoit les visites et, une fois la
// visite acceptée, envoie son écran et rejoue la souris et le clavier de l'autre poste.
internal sealed class Hote
{
    const string Lettres = "abcdefghjkmnpqrstuvwxyz23456789";
    static readonly ImageCodecInfo Jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

    readonly Reglages reg;
    /// <summary>
    /// Guards the visit: messages come on the receive thread, the answers from the UI thread.
    /// </summary>
    readonly object verrou = new();
    readonly System.Threading.Timer relance;
    Lien? lien;
    string texteEtat = "";
    /// <summary>
    /// Fresh for each visit; "" when no visit may send a proof.
    /// </summary>
    string nonce = "";
    string nom = "";
    int essais;
    bool demandeOuverte, session;
    int numeroEcran, qualite = 60;
    /// <summary>
    /// The captured area of the last image; input coordinates are relative to it.
    /// </summary>
    Rectangle zone;
    DateTime dernierEnvoi;

    public bool EnLigne { get; private set; }
    public string MdpTemporaire { get; private set; } = "";

    public event Action<bool, string>? EtatChange;
    public event Action? IdChange;
    public event Action<string>? DemandeRecue;
    public event Action? DemandeTerminee;
    public event Action<string?>? SessionChange;
    public event Action<string>? PressePapiersRecu;

    public Hote(Reglages reg)
    {
        this.reg = reg;
        NouveauMdp();
        // An image the controller could not read gets no ack: after a while the next one goes anyway.
        relance = new(_ => { lock (verrou) if (session && DateTime.UtcNow - dernierEnvoi > TimeSpan.FromSeconds(3)) EnvoyerImage(); }, null, 1000, 1000);
    }

    public void NouveauMdp() => MdpTemporaire = new([.. Hasard(6).Select(b => Lettres[b % Lettres.Length])]);

    static byte[] Hasard(int n)
    {
        var b = new byte[n];
        using var r = RandomNumberGenerator.Create();
        r.GetBytes(b);
        return b;
    }

    public void Demarrer() => Task.Run(Boucle);

    // Reste en ligne : chaque liaison perdue ou refusée est retentée quelques secondes plus tard.
    async Task Boucle()
    {
        while (true)
        {
            var (l, code) = await Lien.Ouvrir(reg.AdresseRelais + "/hote?id=" + reg.Id);
            if (code == 409)
            {
                // Ce numéro est déjà en ligne ailleurs : on en tire un autre.
                reg.NouvelId();
                IdChange?.Invoke();
                continue;
            }
            if (l != null)
            {
                var fin = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                l.Donnees += Recu;
                l.Ferme += _ => fin.TrySetResult(true);
                lock (verrou) lien = l;
                l.Demarrer();
                Etat(true, "En ligne : prêt à recevoir une connexion.");
                await fin.Task;
                lock (verrou) { lien = null; FinVisite(); }
            }
            Etat(false, "Relais injoignable, nouvel essai dans quelques secondes…");
            await Task.Delay(5000);
        }
    }

    void Etat(bool enLigne, string texte)
    {
        if (texte == texteEtat) return;
        texteEtat = texte;
        EnLigne = enLigne;
        EtatChange?.Invoke(enLigne, texte);
    }

    void Envoyer(JsonObject o) => lien?.Envoyer(Proto.Emballer(o));

    void Recu(byte[] b)
    {
        var o = Proto.Lire(b);
        if (o == null) return;
        lock (verrou)
        {
            switch (Proto.Texte(o, "t"))
            {
                case "client":
                    essais = 0;
                    nonce = Convert.ToBase64String(Hasard(16));
                    Envoyer(new JsonObject { ["t"] = "bonjour", ["nonce"] = nonce, ["nom"] = Environment.MachineName });
                    break;
                case "demande" when !session && nonce.Length > 0:
                    nom = Proto.Texte(o, "nom");
                    demandeOuverte = true;
                    DemandeRecue?.Invoke(nom);
                    break;
                case "mdp" when !session && nonce.Length > 0:
                    string preuve = Proto.Texte(o, "preuve");
                    if (preuve == Proto.Preuve(Proto.Cle(MdpTemporaire, reg.Id), nonce) ||
                        reg.CleMdpPermanent.Length > 0 && preuve == Proto.Preuve(reg.CleMdpPermanent, nonce))
                        Commencer();
                    else if (++essais < 5)
                        Envoyer(new JsonObject { ["t"] = "refus", ["raison"] = "mdp" });
                    else
                    {
                        Envoyer(new JsonObject { ["t"] = "refus", ["raison"] = "trop" });
                        FinVisite();
                    }
                    break;
                case "ack" when session:
                    EnvoyerImage();
                    break;
                case "ecran":
                    numeroEcran = Proto.Entier(o, "n");
                    break;
                case "qualite":
                    qualite = Proto.Entier(o, "q");
                    break;
                case "presse" when session:
                    PressePapiersRecu?.Invoke(Proto.Texte(o, "texte"));
                    break;
                case "parti":
                    FinVisite();
                    break;
                case var t when session:
                    Rejouer(t, o);
                    break;
            }
        }
    }

    public void Accepter()
    {
        lock (verrou)
        {
            if (!demandeOuverte) return;
            demandeOuverte = false;
            Commencer();
        }
    }

    public void Refuser()
    {
        lock (verrou)
        {
            if (!demandeOuverte) return;
            demandeOuverte = false;
            Envoyer(new JsonObject { ["t"] = "refus" });
            FinVisite();
        }
    }

    // Sans effet hors session ; l'autre poste est prévenu par « fin ».
    public void Deconnecter()
    {
        lock (verrou)
        {
            if (!session) return;
            Envoyer(new JsonObject { ["t"] = "fin" });
            FinVisite();
        }
    }

    public void EnvoyerPressePapiers(string texte)
    {
        lock (verrou) if (session) Envoyer(new JsonObject { ["t"] = "presse", ["texte"] = texte });
    }

    void Commencer()
    {
        session = true;
        TerminerDemande();
        var ecrans = Screen.AllScreens;
        numeroEcran = Array.FindIndex(ecrans, e => e.Primary);
        qualite = 60;
        Envoyer(new JsonObject
        {
            ["t"] = "accepte",
            ["ecrans"] = new JsonArray([.. ecrans.Select((e, n) => new JsonObject
            {
                ["n"] = n, ["principal"] = e.Primary, ["l"] = e.Bounds.Width, ["h"] = e.Bounds.Height
            })])
        });
        SessionChange?.Invoke(nom);
        EnvoyerImage();
    }

    // La visite est finie : plus de preuve acceptée, la demande et la session se ferment.
    void FinVisite()
    {
        nonce = "";
        TerminerDemande();
        if (!session) return;
        session = false;
        SessionChange?.Invoke(null);
    }

    void TerminerDemande()
    {
        if (!demandeOuverte) return;
        demandeOuverte = false;
        DemandeTerminee?.Invoke();
    }

    // Une image : l'octet 1, puis le JPEG de l'écran choisi (-1 : tous les écrans).
    void EnvoyerImage()
    {
        var ecrans = Screen.AllScreens;
        zone = numeroEcran == -1 ? SystemInformation.VirtualScreen
            : ecrans[numeroEcran >= 0 && numeroEcran < ecrans.Length ? numeroEcran : 0].Bounds;
        using var image = new Bitmap(zone.Width, zone.Height);
        using (var g = Graphics.FromImage(image)) g.CopyFromScreen(zone.Location, Point.Empty, zone.Size);
        var m = new MemoryStream();
        m.WriteByte(1);
        using var p = new EncoderParameters(1);
        p.Param[0] = new EncoderParameter(Encoder.Quality, qualite);
        image.Save(m, Jpeg, p);
        dernierEnvoi = DateTime.UtcNow;
        lien?.Envoyer(m.ToArray());
    }

    // La souris et le clavier de l'autre poste, en pixels de l'image, rejoués ici par SendInput.
    void Rejouer(string t, JsonObject o)
    {
        int x = zone.X + Proto.Entier(o, "x"), y = zone.Y + Proto.Entier(o, "y");
        switch (t)
        {
            case "souris":
                Souris(x, y, 0);
                break;
            case "bouton":
                // MOUSEEVENTF_*DOWN; the matching UP flag is the next bit.
                int bas = Proto.Texte(o, "b") switch { "droit" => 0x8, "milieu" => 0x20, _ => 0x2 };
                Souris(x, y, Proto.Vrai(o, "bas") ? bas : bas * 2);
                break;
            case "molette":
                Entrer(new Entree { type = 0, u = new() { souris = new() { flags = 0x800, data = Proto.Entier(o, "d") } } });
                break;
            case "touche":
                int drapeaux = (Proto.Vrai(o, "ext") ? 1 : 0) | (Proto.Vrai(o, "bas") ? 0 : 2);
                Entrer(new Entree { type = 1, u = new() { clavier = new() { vk = (short)Proto.Entier(o, "vk"), sc = (short)Proto.Entier(o, "sc"), flags = drapeaux } } });
                break;
        }
    }

    // Position absolue sur l'ensemble des écrans (0 à 65535), avec MOVE | VIRTUALDESK | ABSOLUTE.
    static void Souris(int x, int y, int bouton)
    {
        var v = SystemInformation.VirtualScreen;
        Entrer(new Entree
        {
            type = 0,
            u = new()
            {
                souris = new()
                {
                    dx = (x - v.X) * 65535 / Math.Max(1, v.Width - 1), dy = (y - v.Y) * 65535 / Math.Max(1, v.Height - 1),
                    flags = 0xC001 | bouton
                }
            }
        });
    }

    static void Entrer(Entree e) => SendInput(1, [e], Marshal.SizeOf<Entree>());

    [DllImport("user32.dll", SetLastError = true)]
    static extern uint SendInput(uint n, Entree[] entrees, int taille);

    // INPUT, MOUSEINPUT et KEYBDINPUT tels que Windows les dispose (time et extra restent à 0).
#pragma warning disable CS0649
    struct Entree
    {
        public int type;
        public Union u;
    }

    [StructLayout(LayoutKind.Explicit)]
    struct Union
    {
        [FieldOffset(0)] public EntreeSouris souris;
        [FieldOffset(0)] public EntreeClavier clavier;
    }

    struct EntreeSouris
    {
        public int dx, dy, data, flags, time;
        public IntPtr extra;
    }

    struct EntreeClavier
    {
        public short vk, sc;
        public int flags, time;
        public IntPtr extra;
    }
#pragma warning restore CS0649
}
