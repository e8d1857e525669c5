/*
 * Checks settings persistence, number formatting, message framing and password proofs, then runs
 * real hosts against a WebSocket relay. A nested Controleur plays the controller side over a live
 * Lien. It queues every packet it receives, so each test can read messages in order and wait for
 * them. Attendre polls a condition for up to about ten seconds, which covers the host's
 * asynchronous events. The window tests build every control on one background STA thread and reach
 * it through Invoke. The tests depend on the relay named by BUREAUFACILE_RELAIS and on the
 * settings file under ApplicationData.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

// Les tests partagent le fichier de réglages et le relais : un à la fois.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BureauFacile.Tests;

public class ReglagesEtProto
{
    [Fact]
    public void Reglages_enregistres_puis_relus()
    {
        // Deleting the settings file first makes Charger start from nothing, so it must create a
        // fresh nine-digit Id with no leading zero.
        File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BureauFacile", "reglages.json"));
        var reg = Reglages.Charger();
        Assert.Matches("^[1-9][0-9]{8}$", reg.Id);
        // Adds 100000000 to 100000009, then 100000000 and 100000001 again. Repeats move to the
        // front instead of being added twice. Adding 100000005 then gives the order
        // 5,1,0,9,8,7,6,4,3,2, newest first.
        for (int i = 0; i < 12; i++) reg.AjouterRecent("10000000" + (i % 10));
        reg.AjouterRecent("100000005");
        reg.DefinirMdpPermanent("permanent1");

        var relu = Reglages.Charger();
        Assert.Equal(reg.Id, relu.Id);
        Assert.Equal(["100000005", "100000001", "100000000", "100000009", "100000008", "100000007", "100000006", "100000004", "100000003", "100000002"], relu.Recents);
        // The file stores the derived key from Proto.Cle, keyed by password and Id, rather than
        // the password itself.
        Assert.Equal(Proto.Cle("permanent1", reg.Id), relu.CleMdpPermanent);
        relu.DefinirMdpPermanent(null);
        // Passing null clears the permanent key, and the cleared value is stored as an empty
        // string.
        Assert.Equal("", Reglages.Charger().CleMdpPermanent);
    }

    [Fact]
    public void Numero_formate_et_chiffres_seuls()
    {
        Assert.Equal("123 456 789", Reglages.Formater("123456789"));
        // Spaces, dashes and the non-ASCII digit are all dropped, leaving only the nine ASCII
        // digits.
        Assert.Equal("123456789", Reglages.Chiffres(" 123-456 78٣9 "));
    }

    [Fact]
    public void Message_emballe_puis_lu_et_rebut_nul()
    {
        var o = Proto.Lire(Proto.Emballer(new JsonObject { ["t"] = "touche", ["vk"] = 65, ["ext"] = true }))!;
        Assert.Equal(("touche", 65, true), (Proto.Texte(o, "t"), Proto.Entier(o, "vk"), Proto.Vrai(o, "ext")));
        // A field of the wrong type, or a missing one, reads as its default: empty text, zero or
        // false.
        Assert.Equal(("", 0, false), (Proto.Texte(o, "vk"), Proto.Entier(o, "t"), Proto.Vrai(o, "absent")));
        // Lire returns null for truncated JSON, for a JSON array instead of an object, and for a
        // packet whose first byte is 1, which marks an image.
        Assert.Null(Proto.Lire([0, (byte)'{']));
        Assert.Null(Proto.Lire([0, (byte)'[', (byte)']']));
        Assert.Null(Proto.Lire([1, (byte)'{', (byte)'}']));
    }

    [Fact]
    public void Preuve_valable_pour_le_bon_mot_de_passe_et_le_bon_numero()
    {
        // The proof changes with the password, the host number and the nonce, so a change to any
        // one of them makes the check fail.
        string preuve = Proto.Preuve(Proto.Cle("motdepasse", "123456789"), "nonce");
        Assert.Equal(preuve, Proto.Preuve(Proto.Cle("motdepasse", "123456789"), "nonce"));
        Assert.NotEqual(preuve, Proto.Preuve(Proto.Cle("motdepassf", "123456789"), "nonce"));
        Assert.NotEqual(preuve, Proto.Preuve(Proto.Cle("motdepasse", "123456780"), "nonce"));
        Assert.NotEqual(preuve, Proto.Preuve(Proto.Cle("motdepasse", "123456789"), "autre"));
    }
}

public class Visites
{
    /// <summary>
    /// The relay address can be overridden by environment variable; otherwise a local relay is
    /// used.
    /// </summary>
    static readonly string Relais = Environment.GetEnvironmentVariable("BUREAUFACILE_RELAIS") ?? "ws://127.0.0.1:8766";

    internal static void Attendre(Func<bool> condition)
    {
        // Polls at 50 ms intervals, at most 200 times (about 10 s). The final Assert reports a
        // timeout as a test failure.
        for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(50);
        Assert.True(condition());
    }

    // Un hôte neuf, en ligne au relais de test.
    internal static Hote EnLigne(out Reglages reg, string id = "")
    {
        reg = new Reglages { AdresseRelais = Relais, Id = id };
        // An empty id makes the host ask for a newly generated number.
        if (id.Length == 0) reg.NouvelId();
        var hote = new Hote(reg);
        hote.Demarrer();
        Attendre(() => hote.EnLigne);
        return hote;
    }

    /// <summary>
    /// Blocks on the async open. It yields a null link with an HTTP-style status code when the
    /// relay refuses.
    /// </summary>
    static (Lien? lien, int code) Ouvrir(string id) => Lien.Ouvrir(Relais + "/client?id=" + id).Result;

    // Le côté contrôleur, joué par le test sur une vraie liaison.
    sealed class Controleur
    {
        public readonly Lien Lien;
        /// <summary>
        /// Packets raised by the Donnees event on the link's own thread are queued here. Paquet
        /// then takes them in arrival order, with a 10 s timeout.
        /// </summary>
        readonly BlockingCollection<byte[]> recus = [];

        public Controleur(string id)
        {
            Lien = Ouvrir(id).lien!;
            // The handler is attached before Demarrer, so the host's first message is already
            // queued.
            Lien.Donnees += recus.Add;
            Lien.Demarrer();
        }

        public byte[] Paquet()
        {
            Assert.True(recus.TryTake(out var b, 10000));
            return b!;
        }

        public JsonObject Message(string t)
        {
            var o = Proto.Lire(Paquet())!;
            Assert.Equal(t, Proto.Texte(o, "t"));
            return o;
        }

        public int EnAttente => recus.Count;

        public void Envoyer(JsonObject o) => Lien.Envoyer(Proto.Emballer(o));

        public void EnvoyerMdp(string mdp, string id, string nonce) =>
            Envoyer(new JsonObject { ["t"] = "mdp", ["preuve"] = Proto.Preuve(Proto.Cle(mdp, id), nonce) });

        // bonjour, demande, puis le mot de passe pour cette fois.
        public static Controleur Session(Hote hote, Reglages reg)
        {
            var c = new Controleur(reg.Id);
            // The nonce from bonjour feeds the proof. The proof also depends on the host number,
            // so a proof for one host is not valid for another.
            string nonce = Proto.Texte(c.Message("bonjour"), "nonce");
            c.Envoyer(new JsonObject { ["t"] = "demande", ["nom"] = "Test" });
            c.EnvoyerMdp(hote.MdpTemporaire, reg.Id, nonce);
            c.Message("accepte");
            // Right after accepte, the host starts streaming: the next packet is an image, flagged
            // by first byte 1.
            Assert.Equal(1, c.Paquet()[0]);
            return c;
        }
    }

    [Fact]
    public void Visite_refusee()
    {
        var hote = EnLigne(out var reg);
        string? demande = null;
        hote.DemandeRecue += nom => demande = nom;
        var c = new Controleur(reg.Id);
        // The host introduces itself in bonjour with the machine name.
        Assert.Equal(Environment.MachineName, Proto.Texte(c.Message("bonjour"), "nom"));
        c.Envoyer(new JsonObject { ["t"] = "demande", ["nom"] = "Aidant" });
        Attendre(() => demande == "Aidant");
        hote.Refuser();
        // A manual refusal carries an empty reason, unlike the "mdp" and "trop" cases.
        Assert.Equal("", Proto.Texte(c.Message("refus"), "raison"));
    }

    [Fact]
    public void Visite_acceptee_par_mot_de_passe_permanent_puis_images()
    {
        var hote = EnLigne(out var reg);
        // The permanent password is set after the host is already online and is still honoured for
        // the next visit.
        reg.DefinirMdpPermanent("permanent1");
        string? session = null;
        hote.SessionChange += nom => session = nom;
        var c = new Controleur(reg.Id);
        string nonce = Proto.Texte(c.Message("bonjour"), "nonce");
        c.Envoyer(new JsonObject { ["t"] = "demande", ["nom"] = "Aidant" });
        c.EnvoyerMdp("permanent1", reg.Id, nonce);
        var ecrans = (JsonArray)c.Message("accepte")["ecrans"]!;
        // accepte lists one entry per local screen.
        Assert.Equal(Screen.AllScreens.Length, ecrans.Count);
        Attendre(() => session == "Aidant");
        var image = c.Paquet();
        Assert.Equal(1, image[0]);
        // Skipping the leading flag byte, the rest decodes as a bitmap the size of the primary
        // screen.
        using (var b = new Bitmap(new MemoryStream(image, 1, image.Length - 1)))
            Assert.Equal(Screen.PrimaryScreen.Bounds.Size, b.Size);
        // Acknowledging an image is followed by another image.
        c.Envoyer(new JsonObject { ["t"] = "ack" });
        Assert.Equal(1, c.Paquet()[0]);
    }

    [Fact]
    public void Mot_de_passe_perime_ou_faux_puis_trop_d_essais()
    {
        var hote = EnLigne(out var reg);
        string ancien = hote.MdpTemporaire;
        // Renewing the temporary password makes the old one fail with reason "mdp".
        hote.NouveauMdp();
        var c = new Controleur(reg.Id);
        string nonce = Proto.Texte(c.Message("bonjour"), "nonce");
        c.EnvoyerMdp(ancien, reg.Id, nonce);
        // The old password plus faux0 to faux2 give four "mdp" refusals. faux3, the fifth failure,
        // gets "trop".
        for (int i = 0; i < 4; i++)
        {
            Assert.Equal("mdp", Proto.Texte(c.Message("refus"), "raison"));
            c.EnvoyerMdp("faux" + i, reg.Id, nonce);
        }
        Assert.Equal("trop", Proto.Texte(c.Message("refus"), "raison"));
        // La visite est close : même le bon mot de passe n'ouvre plus rien.
        c.EnvoyerMdp(hote.MdpTemporaire, reg.Id, nonce);
        // The host no longer answers, so after a second the controller's queue is still empty.
        Thread.Sleep(1000);
        Assert.Equal(0, c.EnAttente);
    }

    [Fact]
    public void Relais_refuse_numero_invalide_absent_ou_deja_controle()
    {
        var hote = EnLigne(out var reg);
        // The relay answers 400 for a malformed number, 404 for a valid number with no host, and
        // 423 when a controller is already attached.
        Assert.Equal((null, 400), Ouvrir("12"));
        Assert.Equal((null, 404), Ouvrir("100000000"));
        var c = new Controleur(reg.Id);
        Assert.Equal((null, 423), Ouvrir(reg.Id));
    }

    [Fact]
    public void Souris_et_clavier_rejoues_par_SendInput()
    {
        var hote = EnLigne(out var reg);
        var c = Controleur.Session(hote, reg);
        // The file named by BUREAUFACILE_ENTREES receives one line per input the host injects.
        string fichier = Environment.GetEnvironmentVariable("BUREAUFACILE_ENTREES")!;
        File.Delete(fichier);
        c.Envoyer(new JsonObject { ["t"] = "bouton", ["b"] = "droit", ["bas"] = true, ["x"] = 100, ["y"] = 50 });
        c.Envoyer(new JsonObject { ["t"] = "molette", ["d"] = -120 });
        c.Envoyer(new JsonObject { ["t"] = "touche", ["vk"] = 65, ["sc"] = 30, ["ext"] = false, ["bas"] = false });
        var v = SystemInformation.VirtualScreen;
        var p = Screen.PrimaryScreen.Bounds;
        // Coordinates are relative to the primary screen and are scaled across the virtual screen
        // to 0–65535. For a 1920×1080 virtual screen at the origin, (100,50) gives
        // x=6553500/1919=3415 and y=3276750/1079=3036. The button event is preceded by this
        // absolute move.
        string[] attendu =
        [
            $"souris x={(p.X + 100 - v.X) * 65535 / (v.Width - 1)} y={(p.Y + 50 - v.Y) * 65535 / (v.Height - 1)}",
            "bouton droit bas", "molette -120", "touche vk=65 sc=30 haut"
        ];
        // The four lines are written asynchronously, so the test waits for all of them before
        // comparing.
        Attendre(() => File.Exists(fichier) && File.ReadAllLines(fichier).Length == 4);
        Assert.Equal(attendu, File.ReadAllLines(fichier));
    }

    [Fact]
    public void Presse_papiers_dans_les_deux_sens()
    {
        var hote = EnLigne(out var reg);
        string? recu = null;
        hote.PressePapiersRecu += t => recu = t;
        var c = Controleur.Session(hote, reg);
        c.Envoyer(new JsonObject { ["t"] = "presse", ["texte"] = "de l'aidant" });
        // Text from the controller reaches the host through the PressePapiersRecu event.
        Attendre(() => recu == "de l'aidant");
        hote.EnvoyerPressePapiers("de l'hôte");
        Assert.Equal("de l'hôte", Proto.Texte(c.Message("presse"), "texte"));
    }

    [Fact]
    public void Session_finie_par_Deconnecter_ou_par_le_depart_du_controleur()
    {
        var hote = EnLigne(out var reg);
        var sessions = new ConcurrentQueue<string?>();
        hote.SessionChange += sessions.Enqueue;
        // The host hears of the departure once the relay has let the controller go.
        Controleur.Session(hote, reg).Lien.Fermer("");
        // SessionChange reports the controller's name at the start of a session and null at its
        // end.
        Attendre(() => sessions.SequenceEqual(["Test", null]));

        var c = Controleur.Session(hote, reg);
        hote.Deconnecter();
        // An image may still be on its way before fin.
        byte[] b;
        // Images already in flight are skipped until the first non-image packet, which must be
        // fin.
        do b = c.Paquet(); while (b[0] == 1);
        Assert.Equal("fin", Proto.Texte(Proto.Lire(b)!, "t"));
        Assert.True(sessions.SequenceEqual(["Test", null, "Test", null]));
    }

    [Fact]
    public void Numero_deja_en_ligne_remplace()
    {
        EnLigne(out var premier);
        bool change = false;
        // A second host claims the number already held by the first.
        var reg = new Reglages { AdresseRelais = Relais, Id = premier.Id };
        var hote = new Hote(reg);
        hote.IdChange += () => change = true;
        hote.Demarrer();
        Attendre(() => hote.EnLigne);
        Assert.True(change);
        // The relay makes it take a new number, raises IdChange and saves the new number to the
        // settings file.
        Assert.NotEqual(premier.Id, reg.Id);
        Assert.Equal(reg.Id, Reglages.Charger().Id);
    }
}

public class Controle
{
    // Sous Mono, tout ce qui est posté au fil d'affichage va au premier fil qui a créé un
    // contrôle : les fenêtres des tests vivent donc toutes sur ce fil-ci.
    static readonly Lazy<Control> Ui = new(() =>
    {
        // The thread creates the control, signals readiness, then runs its message loop. Waiting
        // on pret ensures the handle exists before anyone calls Invoke.
        Control? c = null;
        using var pret = new ManualResetEventSlim();
        var fil = new Thread(() => { c = new Control(); c.CreateControl(); pret.Set(); Application.Run(); }) { IsBackground = true };
        fil.SetApartmentState(ApartmentState.STA);
        fil.Start();
        pret.Wait();
        return c!;
    });

    /// <summary>
    /// Runs f on the UI thread and returns its result, so controls are created and read on the
    /// thread that owns them.
    /// </summary>
    static T Sur<T>(Func<T> f) => (T)Ui.Value.Invoke(f);

    [Fact]
    public void Fenetre_de_controle_jusqu_a_l_ecran_de_l_hote()
    {
        var hote = Visites.EnLigne(out var regHote);
        // The host accepts every request, so the window can go all the way to the image.
        hote.DemandeRecue += _ => hote.Accepter();
        var reg = new Reglages { AdresseRelais = regHote.AdresseRelais };
        var f = Sur(() => new FenetreControle(reg, regHote.Id));
        Ui.Value.Invoke(() => f.Show());
        // The controller's settings record the host number in Recents once the connection
        // succeeds.
        Visites.Attendre(() => reg.Recents.FirstOrDefault() == regHote.Id);
        var ecran = Sur(() => Tous(f).OfType<EcranDistant>().Single());
        // At real size the control takes the size of the image received from the host.
        Sur(() => ecran.Ajuster = false);
        Visites.Attendre(() => Sur(() => ecran.Size) == Screen.PrimaryScreen.Bounds.Size);
        Ui.Value.Invoke(() => f.Close());
    }

    /// <summary>
    /// Lists the control and all its descendants in depth-first order, parent first.
    /// </summary>
    static IEnumerable<Control> Tous(Control c) => c.Controls.Cast<Control>().SelectMany(Tous).Prepend(c);

    [Fact]
    public void Image_illisible_refusee() =>
        Assert.False(Sur(() => new EcranDistant().AppliquerImage([1, 0xFF, 0xD8, 0xFF, 0x00])));
}
