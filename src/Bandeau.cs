namespace BureauFacile;

// Petite bande toujours visible en haut de l'écran du poste contrôlé, pendant la session.
internal sealed class Bandeau : Form
{
    public Bandeau(string nom, Action deconnecter)
    {
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(460, 40);
        BackColor = Theme.Bleu;
        Font = Theme.Police(10);

        var texte = new Label
        {
            Text = "« " + nom + " » contrôle cet ordinateur", ForeColor = Color.White,
            AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft,
            Bounds = new Rectangle(12, 0, 320, 40)
        };
        var bouton = Theme.Bouton("Déconnecter");
        bouton.SetBounds(340, 5, 110, 30);
        bouton.Click += (_, _) => deconnecter();
        Controls.AddRange([texte, bouton]);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        Theme.Echelle(this);
        // Centrée en haut de l'écran principal, une fois mise à l'échelle.
        var ecran = Screen.PrimaryScreen.WorkingArea;
        Location = new Point(ecran.Left + (ecran.Width - Width) / 2, ecran.Top);
    }
}
