/*
 * Runs the controlling side of a remote session. OnShown opens a link to the relay for the given
 * id. A "bonjour" packet then brings a nonce, and access is requested either by waiting for the
 * other side to accept or by sending a password proof. On "accepte", Demarrer swaps the waiting
 * panel for the toolbar and the remote screen, hooks input sending, and starts a one-second
 * clipboard poll. Donnees handles image packets directly and marshals every other message to
 * Message on the UI thread with BeginInvoke. Terminer ends the session once and shows its reason
 * on the waiting panel without closing the window.
 */
using System.Text.Json.Nodes;

namespace BureauFacile;

// Fenêtre du contrôleur : affiche l'écran de l'autre poste et transmet le clavier et la souris.
internal sealed class FenetreControle : Form
{
    readonly Reglages reg;
    readonly string id;
    Lien? lien;
    /// <summary>
    /// Empty until "bonjour" arrives, and EnvoyerMdp sends nothing while it is empty.
    /// </summary>
    string nonce = "";
    /// <summary>
    /// Set by Demarrer and cleared by Terminer; image packets and clipboard polling are ignored
    /// while it is false.
    /// </summary>
    bool actif;
    /// <summary>
    /// Makes Terminer run only once, and OnFormClosed sets it so that late callbacks do nothing.
    /// </summary>
    bool termine;
    /// <summary>
    /// Last clipboard text sent or received, so unchanged text is not resent and text just received
    /// is not echoed back.
    /// </summary>
    string dernierPresse = "";

    // Attente
    readonly Panel attente = new() { Dock = DockStyle.Fill, BackColor = Theme.Fond };
    readonly Label message = new();
    readonly Label erreur = new();
    readonly TextBox mdp = new();
    readonly Button ok = Theme.Bouton("Entrer", primaire: true);
    readonly Panel zoneMdp = new();

    // Session
    readonly ToolStrip barre = new();
    readonly Panel cadre = new() { Dock = DockStyle.Fill };
    readonly EcranDistant ecran = new() { Dock = DockStyle.Fill };
    readonly ToolStripDropDownButton btnEcrans = new("Écran");
    readonly ToolStripButton btnAjuster = new("Ajuster à la fenêtre");
    readonly ToolStripButton btnPresse = new("Presse-papiers partagé");
    readonly ToolStripButton btnPleinEcran = new("Plein écran");
    readonly System.Windows.Forms.Timer minuteurPresse;

    /// <summary>
    /// Window state saved when entering full screen and restored when leaving it.
    /// </summary>
    FormWindowState etatAvant;

    public FenetreControle(Reglages reg, string id)
    {
        this.reg = reg; this.id = id;
        Text = "Bureau Facile — " + Reglages.Formater(id);
        Icon = Theme.Icone;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1100, 720);
        MinimumSize = new Size(560, 400);
        BackColor = Theme.Fond;
        KeyPreview = false;

        // --- attente ---------------------------------------------------
        message.AutoSize = false;
        message.Dock = DockStyle.Fill;
        message.TextAlign = ContentAlignment.MiddleCenter;
        message.Font = Theme.Police(12);
        message.ForeColor = Theme.Texte;

        erreur.AutoSize = false;
        erreur.Dock = DockStyle.Fill;
        erreur.TextAlign = ContentAlignment.MiddleCenter;
        erreur.Font = Theme.Police(10);
        erreur.ForeColor = Theme.Rouge;

        mdp.Font = Theme.Police(13);
        mdp.UseSystemPasswordChar = true;
        mdp.Width = 240;
        mdp.TextAlign = HorizontalAlignment.Center;
        ok.Size = new Size(90, 34);
        // The button sits at x=250, right of the 240-wide box; 250+90=340 fits inside the 342-wide
        // panel.
        ok.Location = new Point(250, 4);
        ok.Click += (_, _) => EnvoyerMdp();
        // SuppressKeyPress keeps the Enter key from also reaching the text box.
        mdp.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; EnvoyerMdp(); } };
        zoneMdp.Size = new Size(342, 44);
        mdp.Location = new Point(0, 6);
        zoneMdp.Controls.Add(mdp);
        zoneMdp.Controls.Add(ok);
        // With no anchor, the panel stays centred in its table cell.
        zoneMdp.Anchor = AnchorStyles.None;
        zoneMdp.Visible = false;

        // --- session ---------------------------------------------------
        barre.GripStyle = ToolStripGripStyle.Hidden;
        barre.Font = Theme.Police(9.5f);
        barre.Padding = new Padding(6, 2, 6, 2);
        barre.Visible = false;
        barre.RenderMode = ToolStripRenderMode.System;

        btnAjuster.Checked = true;
        btnAjuster.CheckOnClick = true;
        btnPresse.Checked = true;
        btnPresse.CheckOnClick = true;

        // Qualité
        var qualite = new ToolStripDropDownButton("Qualité");
        // Each entry sends its number as "q"; 60 ("Normale") starts checked, and clicking one
        // unchecks the others.
        foreach (var (libelle, q) in new[] { ("Nette", 80), ("Normale", 60), ("Rapide (connexion lente)", 35) })
        {
            var item = new ToolStripMenuItem(libelle) { Checked = q == 60, Tag = q };
            item.Click += (_, _) =>
            {
                foreach (ToolStripMenuItem s in qualite.DropDownItems) s.Checked = s == item;
                Envoyer(new JsonObject { ["t"] = "qualite", ["q"] = q });
            };
            qualite.DropDownItems.Add(item);
        }

        // Touches spéciales (pas atteignables directement)
        var speciales = new ToolStripDropDownButton("Touches");
        speciales.DropDownItems.Add("Touche Windows", null, (_, _) => ecran.Appuyer(0x5B, 0x5B, true));
        // Tuples are (vk, sc, ext); Alt+Tab sends Alt down, Tab down, Tab up, Alt up.
        speciales.DropDownItems.Add("Alt + Tab", null, (_, _) => Combinaison((0x12, 0x38, false), (0x09, 0x0F, false)));
        speciales.DropDownItems.Add("Ctrl + Maj + Échap (Gestionnaire des tâches)", null,
            (_, _) => Combinaison((0x11, 0x1D, false), (0x10, 0x2A, false), (0x1B, 0x01, false)));
        speciales.DropDownItems.Add("Impr. écran", null, (_, _) => ecran.Appuyer(0x2C, 0x37, true));

        barre.Items.Add(btnEcrans);
        barre.Items.Add(btnAjuster);
        barre.Items.Add(qualite);
        barre.Items.Add(speciales);
        barre.Items.Add(btnPresse);
        barre.Items.Add(btnPleinEcran);
        var btnStop = new ToolStripButton("Déconnecter") { Alignment = ToolStripItemAlignment.Right, ForeColor = Theme.Rouge };
        btnStop.Click += (_, _) => Close();
        barre.Items.Add(btnStop);

        btnAjuster.CheckedChanged += (_, _) => ecran.Ajuster = btnAjuster.Checked;
        // A borderless window is used as the "currently full screen" flag, so each click toggles.
        btnPleinEcran.Click += (_, _) => PleinEcran(FormBorderStyle != FormBorderStyle.None);

        cadre.AutoScroll = true;
        cadre.BackColor = Color.FromArgb(30, 32, 38);
        cadre.Visible = false;
        cadre.Controls.Add(ecran);

        // Two 50% rows around fixed rows of 110, 50 and 34 pixels keep the message, password zone
        // and error vertically centred.
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5 };
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 110));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        table.Controls.Add(new Panel(), 0, 0);
        table.Controls.Add(message, 0, 1);
        table.Controls.Add(zoneMdp, 0, 2);
        table.Controls.Add(erreur, 0, 3);
        attente.Controls.Add(table);
        message.Text = "Connexion au poste " + Reglages.Formater(id) + "…";

        // Docking follows reverse add order, so the toolbar added last takes the top strip before
        // the two Fill panels share the rest.
        Controls.Add(cadre);
        Controls.Add(attente);
        Controls.Add(barre);

        minuteurPresse = new System.Windows.Forms.Timer { Interval = 1000 };
        minuteurPresse.Tick += (_, _) => SurveillerPresse();
        // No input goes out until Demarrer assigns Envoyer.
        ecran.Envoyer = null;
    }

    // envoie une combinaison de touches (enfoncées puis relâchées)
    void Combinaison(params (int vk, int sc, bool ext)[] touches)
    {
        foreach (var (vk, sc, ext) in touches)
            Envoyer(new JsonObject { ["t"] = "touche", ["vk"] = vk, ["sc"] = sc, ["ext"] = ext, ["bas"] = true });
        foreach (var (vk, sc, ext) in Enumerable.Reverse(touches))
            Envoyer(new JsonObject { ["t"] = "touche", ["vk"] = vk, ["sc"] = sc, ["ext"] = ext, ["bas"] = false });
    }

    // --- plein écran ---------------------------------------------------

    void PleinEcran(bool oui)
    {
        if (oui)
        {
            etatAvant = WindowState;
            FormBorderStyle = FormBorderStyle.None;
            // Passing through Normal first makes a window that was already maximized maximize
            // again with the borderless style; setting Maximized twice would do nothing.
            WindowState = FormWindowState.Normal;
            WindowState = FormWindowState.Maximized;
            btnPleinEcran.Text = "Quitter le plein écran";
        }
        else
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            WindowState = etatAvant;
            btnPleinEcran.Text = "Plein écran";
        }
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        Theme.Echelle(this, true);
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // connexion au relais
        var (lien, code) = await Lien.Ouvrir(reg.AdresseRelais + "/client?id=" + id);
        // The form may have closed during the await; a link that opened anyway is closed and
        // dropped.
        if (IsDisposed) { lien?.Fermer(""); return; }

        if (lien == null)
        {
            // The relay's status code selects the message; any other code, including a failed
            // connection, falls to the default text.
            string texte = code switch
            {
                404 => "Ce poste n'est pas en ligne.\nVérifiez le numéro, et que Bureau Facile est ouvert sur l'autre ordinateur.",
                423 => "Quelqu'un contrôle déjà ce poste.\nRéessayez plus tard.",
                400 => "Ce numéro n'est pas valide.",
                _ => "Impossible de joindre le relais de Bureau Facile.\nVérifiez votre connexion Internet.",
            };
            Terminer(texte);
            return;
        }
        this.lien = lien;
        lien.Donnees += Donnees;
        // The close event is marshalled to the UI thread; if Terminer already ran, the earlier
        // message stays.
        lien.Ferme += _ => { if (!IsDisposed) BeginInvoke(() => Terminer("La connexion est terminée.")); };
        lien.Demarrer();
        message.Text = "Connexion établie, en attente de l'autre poste…";
    }

    /// <summary>
    /// Does nothing while no link is set, before the connection or after it failed.
    /// </summary>
    void Envoyer(JsonObject o) => lien?.Envoyer(Proto.Emballer(o));

    // un paquet reçu : image (binaire) ou message protocole
    void Donnees(byte[] b)
    {
        // Packets under 2 bytes are dropped. A first byte of 1 marks an image, which is used only
        // during an active session and acknowledged only when AppliquerImage returns true.
        if (b.Length < 2) return;
        if (b[0] == 1)
        {
            if (!actif) return;
            if (ecran.AppliquerImage(b)) Envoyer(new JsonObject { ["t"] = "ack" });
            return;
        }
        var o = Proto.Lire(b);
        // Anything Proto.Lire cannot parse is dropped; the rest is handled on the UI thread
        // because it touches controls.
        if (o is { } && !IsDisposed) BeginInvoke(() => Message(o));
    }

    void Message(JsonObject o)
    {
        // Unknown message types are ignored.
        switch (Proto.Texte(o, "t"))
        {
            case "bonjour":
                nonce = Proto.Texte(o, "nonce");
                string nomHote = Proto.Texte(o, "nom");
                // The title changes only when the other side sends a non-empty name.
                if (nomHote.Length > 0)
                    Text = "Bureau Facile — " + nomHote + " (" + Reglages.Formater(id) + ")";
                // Asks for access using this machine's name while the password zone is offered as
                // an alternative.
                Envoyer(new JsonObject { ["t"] = "demande", ["nom"] = Environment.MachineName });
                message.Text = "En attente que la personne accepte sur l'autre poste…\n\n" +
                               "Ou entrez le mot de passe de ce poste :";
                zoneMdp.Visible = true;
                mdp.Focus();
                break;

            case "accepte":
                Demarrer(o);
                break;

            case "refus":
                switch (Proto.Texte(o, "raison"))
                {
                    // A wrong password re-enables the button that EnvoyerMdp disabled; "trop" and
                    // any other reason end the session.
                    case "mdp":
                        erreur.Text = "Mot de passe incorrect.";
                        mdp.SelectAll();
                        mdp.Focus();
                        ok.Enabled = true;
                        break;
                    case "trop":
                        Terminer("Trop d'essais de mot de passe. Réessayez plus tard.");
                        break;
                    default:
                        Terminer("La personne a refusé la connexion.");
                        break;
                }
                break;

            case "fin":
                Terminer("L'autre poste a mis fin à la session.");
                break;

            case "presse":
                string texte = Proto.Texte(o, "texte");
                if (btnPresse.Checked && texte.Length > 0)
                {
                    // Stored before the clipboard is set so the next poll sees the same text and
                    // does not send it back; clipboard errors are ignored.
                    dernierPresse = texte;
                    try { Clipboard.SetText(texte); } catch { }
                }
                break;
        }
    }

    void EnvoyerMdp()
    {
        // Needs a nonce and a non-blank password. Trim is used only for this check; the key is
        // derived from the text as typed.
        if (nonce.Length == 0 || mdp.Text.Trim().Length == 0) return;
        erreur.Text = "";
        ok.Enabled = false;
        var cle = Proto.Cle(mdp.Text, id);
        // Only a proof built from the key and the nonce is sent, not the password itself.
        Envoyer(new JsonObject { ["t"] = "mdp", ["preuve"] = Proto.Preuve(cle, nonce) });
    }

    void Demarrer(JsonObject o)
    {
        actif = true;
        // The id is recorded in the recent list before the screen switches.
        reg.AjouterRecent(id);

        attente.Visible = false;
        barre.Visible = true;
        cadre.Visible = true;

        ecran.Envoyer = Envoyer;
        // Cleared first so a repeated "accepte" does not duplicate entries.
        btnEcrans.DropDownItems.Clear();
        // The screen menu appears only when more than one screen is reported. "Tous les écrans"
        // sends n=-1. An entry n=0, principal, l=1920, h=1080 reads "Écran 1 (principal) — 1920 ×
        // 1080" and starts checked.
        if (o["ecrans"] is JsonArray ecrans && ecrans.Count > 1)
        {
            void Ajouter(string nom, int n, bool coche)
            {
                var item = new ToolStripMenuItem(nom) { Checked = coche };
                item.Click += (_, _) =>
                {
                    foreach (ToolStripMenuItem s in btnEcrans.DropDownItems) s.Checked = s == item;
                    Envoyer(new JsonObject { ["t"] = "ecran", ["n"] = n });
                };
                btnEcrans.DropDownItems.Add(item);
            }
            Ajouter("Tous les écrans", -1, false);
            foreach (var ecranInfo in ecrans.OfType<JsonObject>())
            {
                int n = Proto.Entier(ecranInfo, "n");
                string libelle =
                    "Écran " + (n + 1) +
                    (Proto.Vrai(ecranInfo, "principal") ? " (principal)" : "") +
                    " — " + Proto.Entier(ecranInfo, "l") + " × " + Proto.Entier(ecranInfo, "h");
                Ajouter(libelle, n, Proto.Vrai(ecranInfo, "principal"));
            }
            btnEcrans.Visible = true;
        }
        else btnEcrans.Visible = false;

        // Seeds the last clipboard text with the current clipboard so existing local text is not
        // sent at the start.
        try { dernierPresse = Clipboard.ContainsText() ? Clipboard.GetText() : ""; } catch { }
        minuteurPresse.Start();
        ecran.Focus();
    }

    void SurveillerPresse()
    {
        if (!actif || !btnPresse.Checked) return;
        try
        {
            if (!Clipboard.ContainsText()) return;
            string texte = Clipboard.GetText();
            // Sends only changed text of at most 1,000,000 characters; a busy clipboard throws,
            // and the next tick retries.
            if (texte == dernierPresse || texte.Length > 1_000_000) return;
            dernierPresse = texte;
            Envoyer(new JsonObject { ["t"] = "presse", ["texte"] = texte });
        }
        catch { }
    }

    /// <summary>
    /// Input, the poll and the link stop; full screen is left so the reason shows in a normal
    /// window, which stays open.
    /// </summary>
    void Terminer(string texte)
    {
        if (termine) return;
        termine = true;
        actif = false;
        ecran.Envoyer = null;
        minuteurPresse.Stop();
        lien?.Fermer("");
        if (FormBorderStyle == FormBorderStyle.None) PleinEcran(false);
        barre.Visible = false;
        cadre.Visible = false;
        attente.Visible = true;
        zoneMdp.Visible = false;
        erreur.Text = "";
        message.Text = texte;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        termine = true;
        minuteurPresse.Dispose();
        lien?.Fermer("");
        base.OnFormClosed(e);
    }
}
