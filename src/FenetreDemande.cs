/*
 * Shows a topmost consent dialog on the controlled machine and calls one of its two callbacks.
 * Each button sets repondu and then calls accepter or refuser. Any other close calls refuser,
 * unless the dialog was closed with FermerSansReponse, which calls neither callback.
 */
namespace BureauFacile;

// Boîte d'alerte affichée au premier plan sur le poste contrôlé.
internal sealed class FenetreDemande : Form
{
    /// <summary>
    /// Stops the FormClosed handler from calling refuser after a button has already answered.
    /// </summary>
    bool repondu;

    public FenetreDemande(string nom, Action accepter, Action refuser)
    {
        Text = "Bureau Facile — Demande de connexion";
        Icon = Theme.Icone;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        ShowInTaskbar = true;
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(460, 210);
        BackColor = Theme.Carte;
        Font = Theme.Police(10);

        var titre = new Label
        {
            Text = "« " + nom + " » veut se connecter",
            Font = Theme.Police(14, FontStyle.Bold),
            ForeColor = Theme.Texte,
            AutoSize = false,
            Location = new Point(24, 20),
            Size = new Size(412, 32),
            AutoEllipsis = true,
        };
        var texte = new Label
        {
            Text = "Si vous acceptez, cette personne verra votre écran et pourra utiliser votre " +
                   "souris et votre clavier.\n\nN'acceptez que si vous la connaissez.",
            ForeColor = Theme.Gris,
            AutoSize = false,
            Location = new Point(24, 58),
            Size = new Size(412, 86),
        };

        var ok = Theme.Bouton("Accepter", primaire: true);
        ok.SetBounds(220, 154, 110, 36);
        var non = Theme.Bouton("Refuser", primaire: false);
        non.SetBounds(338, 154, 98, 36);
        ok.Click += (_, _) => { repondu = true; accepter(); Close(); };
        non.Click += (_, _) => { repondu = true; refuser(); Close(); };
        // Closing the window without clicking a button counts as a refusal.
        FormClosed += (_, _) => { if (!repondu) refuser(); };

        Controls.AddRange(new Control[] { titre, texte, ok, non });
        // Escape clicks Refuser.
        CancelButton = non;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        Theme.Echelle(this, true);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Brings the dialog to the foreground and plays a system sound so the request is noticed.
        Activate();
        System.Media.SystemSounds.Asterisk.Play();
    }

    /// <summary>
    /// Marks the dialog as answered before closing, so neither callback runs.
    /// </summary>
    public void FermerSansReponse()
    {
        repondu = true;
        Close();
    }
}
