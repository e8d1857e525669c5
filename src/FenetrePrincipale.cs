/*
 * Builds the main window, which shows this computer's number and its one-time password and starts
 * control of another computer from a nine-digit number. The constructor connects the hote events
 * to the window through Ui and calls hote.Demarrer only at the end. While someone controls this
 * computer, a one-second timer compares the clipboard with dernierPresse and sends new text to the
 * host. Text received from the host is stored in that same field, so it is not sent back. When the
 * user closes the window, it is only hidden to the notification area, and Quitter sets quitter so
 * that a close can go through.
 */
namespace BureauFacile;

using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

// La fenêtre d'allumage : le PC se rend joignable dès qu'elle s'ouvre, elle reste
// dans la barre des tâches quand on la ferme.
internal sealed class FenetrePrincipale : Form
{
    readonly Reglages reg;
    readonly Hote hote;
    readonly Label lblId, lblMdp, lblEtat;
    readonly Panel pastille;
    readonly TextBox txtAutre;
    readonly ListBox recents;
    readonly NotifyIcon tray;
    FenetreDemande? demande;
    Bandeau? bandeau;
    /// <summary>
    /// This starts false when the window is launched hidden. SetVisibleCore keeps the form
    /// invisible until Montrer sets it to true, so any earlier Show shows nothing.
    /// </summary>
    bool permettreAffichage;
    /// <summary>
    /// Only Quitter sets this. It lets OnFormClosing close the window on a user request instead of
    /// hiding it.
    /// </summary>
    bool quitter;
    /// <summary>
    /// Holds the last clipboard text seen or applied. SurveillerPresse sends only text that differs
    /// from it, so text received from the host is not echoed back.
    /// </summary>
    string dernierPresse = "";

    /// <summary>
    /// Session starts and stops this timer, so the clipboard is polled only while a remote session
    /// is active.
    /// </summary>
    readonly System.Windows.Forms.Timer minuteurPresse = new() { Interval = 1000 };

    public FenetrePrincipale(Reglages reg, bool cache)
    {
        this.reg = reg;
        this.permettreAffichage = !cache;
        hote = new Hote(reg);

        Text = "Bureau Facile";
        Icon = Theme.Icone;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(820, 480);
        BackColor = Theme.Fond;
        Font = Theme.Police(10);

        var entete = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = Theme.Bleu };
        entete.Controls.Add(new Label
        {
            Text = "Bureau Facile",
            Font = Theme.Police(18, FontStyle.Bold),
            ForeColor = Color.White, AutoSize = true, Location = new Point(20, 8)
        });
        entete.Controls.Add(new Label
        {
            Text = "Prenez le contrôle d'un ordinateur à distance, ou laissez quelqu'un vous aider.",
            Font = Theme.Police(9.5f),
            ForeColor = Color.FromArgb(0xD6, 0xE4, 0xF8), AutoSize = true, Location = new Point(22, 42)
        });

        var carteHote = Carte(new Rectangle(20, 90, 380, 370), "CE POSTE");
        carteHote.Controls.Add(Petit("Votre numéro (à donner à la personne qui vous aide)", 20, 46));
        lblId = new Label { AutoSize = false, Font = Theme.Police(24, FontStyle.Bold), ForeColor = Theme.Bleu };
        lblId.SetBounds(16, 66, 260, 46);
        carteHote.Controls.Add(lblId);
        var copier = Theme.Bouton("Copier");
        copier.SetBounds(282, 74, 80, 32);
        // If the clipboard fails, the exception is swallowed and the button keeps its label.
        copier.Click += (_, _) => { try { Clipboard.SetText(reg.Id); copier.Text = "Copié !"; } catch { } };
        carteHote.Controls.Add(copier);

        carteHote.Controls.Add(Petit("Mot de passe pour cette fois", 20, 124));
        lblMdp = new Label { AutoSize = false, Font = new Font("Consolas", 17, FontStyle.Bold), ForeColor = Theme.Texte };
        lblMdp.SetBounds(18, 144, 250, 36);
        carteHote.Controls.Add(lblMdp);
        var nouveau = Theme.Bouton("Nouveau");
        nouveau.SetBounds(282, 146, 80, 32);
        // Afficher reads hote.MdpTemporaire again, so the label shows the new password straight
        // after NouveauMdp.
        nouveau.Click += (_, _) => { hote.NouveauMdp(); Afficher(); };
        carteHote.Controls.Add(nouveau);

        carteHote.Controls.Add(new Label
        {
            Text = "Sans mot de passe, une fenêtre vous demandera d'accepter chaque connexion.",
            Font = Theme.Police(9), ForeColor = Theme.Gris,
            AutoSize = false, Location = new Point(20, 186), Size = new Size(344, 36)
        });

        pastille = new Panel { Size = new Size(10, 10), Location = new Point(22, 239) };
        pastille.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The colour is chosen at paint time from hote.EnLigne. The EtatChange handler calls
            // Invalidate so that a change of state is redrawn.
            using var b = new SolidBrush(hote.EnLigne ? Theme.Vert : Theme.Gris);
            e.Graphics.FillEllipse(b, 0, 0, 9, 9);
        };
        carteHote.Controls.Add(pastille);
        lblEtat = new Label
        {
            AutoSize = false, Font = Theme.Police(9.5f), ForeColor = Theme.Gris, AutoEllipsis = true,
            Location = new Point(38, 232), Size = new Size(330, 24), Text = "Connexion au relais…"
        };
        carteHote.Controls.Add(lblEtat);

        var motPermanent = new LinkLabel
        {
            Text = "Mot de passe permanent (accès sans surveillance)…",
            AutoSize = true, Location = new Point(18, 280), LinkColor = Theme.Bleu,
            Font = Theme.Police(9.5f)
        };
        motPermanent.LinkClicked += (_, _) => MotDePassePermanent();
        carteHote.Controls.Add(motPermanent);

        var demarrage = new CheckBox
        {
            Text = "Démarrer avec Windows (dans la barre des tâches)",
            AutoSize = true, Location = new Point(20, 312),
            Font = Theme.Police(9.5f), ForeColor = Theme.Texte
        };
        // Reading the Windows startup setting may throw; the box then stays unchecked. A change that
        // can't be written is told, and the box goes back to what is saved.
        try { demarrage.Checked = Reglages.DemarreAvecWindows; } catch { }
        // Setting Checked inside the catch raises CheckedChanged again. This flag makes that
        // second call return at once, instead of trying to write the setting a second time.
        bool retour = false;
        demarrage.CheckedChanged += (_, _) =>
        {
            if (retour) return;
            try { Reglages.DemarreAvecWindows = demarrage.Checked; }
            catch (Exception ex)
            {
                retour = true; demarrage.Checked = !demarrage.Checked; retour = false;
                MessageBox.Show(this, "Le démarrage avec Windows n'a pas pu être changé : " + ex.Message, "Bureau Facile", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
        carteHote.Controls.Add(demarrage);

        var carteClient = Carte(new Rectangle(420, 90, 380, 370), "CONTRÔLER UN AUTRE POSTE");
        carteClient.Controls.Add(Petit("Numéro de l'autre poste", 20, 46));
        txtAutre = new TextBox
        {
            Font = Theme.Police(17), TextAlign = HorizontalAlignment.Center,
            MaxLength = 15, PlaceholderText = "123 456 789"
        };
        txtAutre.SetBounds(20, 68, 340, 40);
        // SuppressKeyPress stops the Enter key from going on to the text box once it has started
        // the connection.
        txtAutre.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Connecter(txtAutre.Text); } };
        carteClient.Controls.Add(txtAutre);

        var connecter = Theme.Bouton("Se connecter", vert: true);
        connecter.SetBounds(20, 118, 340, 40);
        connecter.Click += (_, _) => Connecter(txtAutre.Text);
        carteClient.Controls.Add(connecter);

        carteClient.Controls.Add(Petit("Récents (double-clic pour se connecter)", 20, 176));
        recents = new ListBox
        {
            Font = Theme.Police(10.5f), BorderStyle = BorderStyle.None, IntegralHeight = false
        };
        recents.SetBounds(20, 198, 340, 150);
        // The items hold formatted numbers from Afficher. Connecter passes them through
        // Reglages.Chiffres before it checks them.
        recents.DoubleClick += (_, _) => { if (recents.SelectedItem is string s) Connecter(s); };
        carteClient.Controls.Add(recents);

        Controls.Add(carteHote);
        Controls.Add(carteClient);
        Controls.Add(entete);

        // Icône dans la zone de notification.
        tray = new NotifyIcon
        {
            Icon = Theme.Icone,
            Text = "Bureau Facile",
            Visible = true
        };
        var menu = new ContextMenuStrip();
        menu.Items.Add("Ouvrir Bureau Facile", null, (_, _) => Montrer());
        menu.Items.Add("Quitter", null, (_, _) => Quitter());
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += (_, _) => Montrer();

        hote.EtatChange += (enLigne, texte) => Ui(() =>
        {
            lblEtat.Text = texte;
            lblEtat.ForeColor = enLigne ? Theme.Vert : Theme.Gris;
            pastille.Invalidate();
        });
        hote.IdChange += () => Ui(Afficher);
        hote.DemandeRecue += nom => Ui(() => MontrerDemande(nom));
        // The pending request window is closed without an answer and the field is cleared. A later
        // MontrerDemande then has nothing left to close.
        hote.DemandeTerminee += () => Ui(() => { demande?.FermerSansReponse(); demande = null; });
        hote.SessionChange += nom => Ui(() => Session(nom));
        hote.PressePapiersRecu += t => Ui(() =>
        {
            // Empty text is ignored so the local clipboard is not cleared. Other text is stored in
            // dernierPresse before it is set, so the next tick treats it as already known.
            if (t.Length == 0) return;
            dernierPresse = t;
            try { Clipboard.SetText(t); } catch { }
        });
        minuteurPresse.Tick += (_, _) => SurveillerPresse();

        Afficher();
        // Créé ici pour que BeginInvoke fonctionne avant même l'affichage.
        if (!IsHandleCreated) CreateHandle();
        // The host starts last, once the labels and handlers are in place and the handle exists.
        // Its first events posted through Ui then have a window to run on.
        hote.Demarrer();
    }

    static Panel Carte(Rectangle r, string titre)
    {
        var p = new Panel { Bounds = r, BackColor = Theme.Carte };
        // The border is drawn at Width - 1 and Height - 1 because a one-pixel pen rectangle covers
        // one pixel more than its given size, so it stays inside the panel.
        p.Paint += (_, e) => { using var pen = new Pen(Color.FromArgb(0xDE, 0xE3, 0xEA)); e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1); };
        p.Controls.Add(new Label { Text = titre, Font = Theme.Police(9, FontStyle.Bold), ForeColor = Theme.Bleu, AutoSize = true, Location = new Point(18, 16) });
        return p;
    }

    static Label Petit(string texte, int x, int y) => new()
    {
        Text = texte, Font = Theme.Police(9.5f), ForeColor = Theme.Gris,
        AutoSize = true, Location = new Point(x, y)
    };

    // Les événements du hôte n'arrivent pas toujours sur le fil d'affichage.
    void Ui(Action a)
    {
        // Posting is skipped once the form is disposed. Any other BeginInvoke failure is swallowed
        // and that update is lost.
        if (IsDisposed) return;
        try { BeginInvoke(a); } catch { }
    }

    void Afficher()
    {
        // The recent list is also rebuilt from reg.Recents on each call. That is why it runs again
        // after a control window closes.
        lblId.Text = Reglages.Formater(reg.Id);
        lblMdp.Text = hote.MdpTemporaire;
        tray.Text = "Bureau Facile — " + Reglages.Formater(reg.Id);
        recents.Items.Clear();
        foreach (var r in reg.Recents) recents.Items.Add(Reglages.Formater(r));
    }

    void Connecter(string texte)
    {
        var id = Reglages.Chiffres(texte);
        // Any input that Reglages.Chiffres does not turn into exactly nine characters is refused
        // with a message, and focus goes back to the field.
        if (id.Length != 9)
        {
            MessageBox.Show(this, "Le numéro d'un poste a 9 chiffres.", "Bureau Facile", MessageBoxButtons.OK, MessageBoxIcon.Information);
            txtAutre.Focus();
            return;
        }
        // This comparison stops a control window from being opened on this computer's own number.
        if (id == reg.Id)
        {
            MessageBox.Show(this, "C'est le numéro de cet ordinateur-ci. Entrez celui de l'autre ordinateur.", "Bureau Facile", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Each call opens its own control window. Nothing here prevents two windows for the same
        // number.
        var f = new FenetreControle(reg, id);
        f.FormClosed += (_, _) => Afficher();   // rafraîchir « Récents »
        f.Show();
    }

    void MontrerDemande(string nom)
    {
        // Only one request window is kept. One that is still open is closed without an answer
        // before the new one takes its place.
        demande?.FermerSansReponse();
        demande = new FenetreDemande(nom, hote.Accepter, hote.Refuser);
        // The sender is compared with the current field. When a window that has been replaced
        // closes, it then leaves the reference to its successor alone.
        demande.FormClosed += (s, _) => { if (ReferenceEquals(demande, s)) demande = null; };
        demande.Show();
    }

    void Session(string? nom)
    {
        // Any earlier banner is closed first. A null name means the session ended, and then
        // clipboard polling stops too.
        bandeau?.Close();
        bandeau = null;
        if (nom != null)
        {
            bandeau = new Bandeau(nom, hote.Deconnecter);
            bandeau.Show();
            tray.ShowBalloonTip(4000, "Bureau Facile", $"« {nom} » contrôle maintenant cet ordinateur.", ToolTipIcon.Info);
            // The clipboard as it is now becomes the baseline, so text already there is not sent
            // on the first tick.
            try { dernierPresse = Clipboard.ContainsText() ? Clipboard.GetText() : ""; } catch { }
            minuteurPresse.Start();
        }
        else minuteurPresse.Stop();
    }

    void SurveillerPresse()
    {
        // Clipboard calls can throw while another program holds the clipboard. The exception is
        // swallowed and the next tick tries again.
        try
        {
            if (!Clipboard.ContainsText()) return;
            var t = Clipboard.GetText();
            // Unchanged text is not sent, and neither is text over 1,000,000 characters. Oversized
            // text is also not recorded, so it is checked and skipped again on each tick.
            if (t == dernierPresse || t.Length > 1_000_000) return;
            dernierPresse = t;
            hote.EnvoyerPressePapiers(t);
        }
        catch { }
    }

    void MotDePassePermanent()
    {
        using var f = new Form
        {
            Text = "Mot de passe permanent", Icon = Theme.Icone,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent, AutoScaleMode = AutoScaleMode.None,
            ClientSize = new Size(420, 250), BackColor = Theme.Carte, Font = Theme.Police(10)
        };
        var aide = new Label
        {
            Text = "Avec ce mot de passe, vous pourrez vous connecter à cet ordinateur sans que personne n'accepte devant l'écran (par exemple, votre propre ordinateur quand vous êtes ailleurs).\nLaissez vide pour l'enlever.",
            AutoSize = false, Location = new Point(20, 14), Size = new Size(380, 82), ForeColor = Theme.Gris
        };
        // A non-empty reg.CleMdpPermanent is taken to mean that a permanent password is set.
        var état = new Label
        {
            Location = new Point(20, 98), AutoSize = true,
            ForeColor = reg.CleMdpPermanent.Length > 0 ? Theme.Vert : Theme.Gris,
            Text = reg.CleMdpPermanent.Length > 0 ? "Un mot de passe permanent est en place." : "Aucun mot de passe permanent."
        };
        var p1 = new TextBox { UseSystemPasswordChar = true, Location = new Point(20, 122), Width = 380, PlaceholderText = "Mot de passe (8 caractères ou plus)" };
        var p2 = new TextBox { UseSystemPasswordChar = true, Location = new Point(20, 156), Width = 380, PlaceholderText = "Retapez le mot de passe" };
        var ok = Theme.Bouton("Enregistrer", vert: true);
        ok.SetBounds(196, 200, 110, 34);
        var annuler = Theme.Bouton("Annuler"); annuler.SetBounds(312, 200, 88, 34); annuler.DialogResult = DialogResult.Cancel;
        ok.Click += (_, _) =>
        {
            // Both fields must match. Two empty fields pass this check and remove the password.
            if (p1.Text != p2.Text)
            { MessageBox.Show(f, "Les deux mots de passe ne sont pas pareils.", "Bureau Facile"); return; }
            // Only trimmed length counts toward the minimum. For example, "  abc   " is eight
            // characters in all but three once trimmed, so it is refused.
            if (p1.Text.Length > 0 && p1.Text.Trim().Length < 8)
            { MessageBox.Show(f, "Choisissez au moins 8 caractères.", "Bureau Facile"); return; }
            // Empty input is passed as null, which removes the password. Otherwise the text is
            // passed untrimmed.
            reg.DefinirMdpPermanent(p1.Text.Length > 0 ? p1.Text : null);
            // Setting DialogResult on a modal form closes it, and ShowDialog returns OK.
            f.DialogResult = DialogResult.OK;
        };
        f.Controls.AddRange([aide, état, p1, p2, ok, annuler]);
        f.Load += (_, _) => Theme.Echelle(f, gere: false);
        f.AcceptButton = ok; f.CancelButton = annuler;
        // The confirmation is chosen from reg.CleMdpPermanent, read after DefinirMdpPermanent has
        // run.
        if (f.ShowDialog(this) == DialogResult.OK)
            MessageBox.Show(this, reg.CleMdpPermanent.Length > 0 ? "Mot de passe permanent enregistré." : "Mot de passe permanent enlevé.", "Bureau Facile");
    }

    public void Montrer()
    {
        // The hidden-start block is lifted before Show, because SetVisibleCore would otherwise
        // keep the window invisible.
        permettreAffichage = true;
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    void Quitter()
    {
        quitter = true;
        // The host session is disconnected and the tray icon is hidden before the message loop
        // ends, so the icon does not linger.
        hote.Deconnecter();
        tray.Visible = false;
        Application.Exit();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        Theme.Echelle(this);
    }

    protected override void SetVisibleCore(bool value)
    {
        if (!permettreAffichage)
        {
            value = false;
            // The handle is still created while the form stays hidden, so BeginInvoke from the
            // host events keeps working.
            if (!IsHandleCreated) CreateHandle();
        }
        base.SetVisibleCore(value);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a close started by the user becomes a hide. Other close reasons, or a close after
        // Quitter, hide the tray icon and close normally.
        if (!quitter && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            // The balloon that explains how to quit is shown once. AvisBarreDesTaches is saved so
            // that later launches skip it.
            if (!reg.AvisBarreDesTaches)
            {
                tray.ShowBalloonTip(5000, "Bureau Facile reste ouvert",
                    "On peut encore se connecter à cet ordinateur. Pour quitter : clic droit sur l'icône près de l'horloge, puis Quitter.",
                    ToolTipIcon.Info);
                reg.AvisBarreDesTaches = true;
                reg.Enregistrer();
            }
            return;
        }
        tray.Visible = false;
        base.OnFormClosing(e);
    }
}
