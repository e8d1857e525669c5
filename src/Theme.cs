namespace BureauFacile;

// Les couleurs, polices et boutons communs à toutes les fenêtres.
internal static class Theme
{
    public static readonly Color Fond = Color.FromArgb(0xF3, 0xF5, 0xF8);
    public static readonly Color Carte = Color.White;
    public static readonly Color Bleu = Color.FromArgb(0x1F, 0x6F, 0xD1);
    public static readonly Color Vert = Color.FromArgb(0x1E, 0x9E, 0x5A);
    public static readonly Color Rouge = Color.FromArgb(0xD1, 0x34, 0x38);
    public static readonly Color Gris = Color.FromArgb(0x6B, 0x72, 0x80);
    public static readonly Color Texte = Color.FromArgb(0x1F, 0x29, 0x37);

    // Une icône provisoire : un écran blanc sur fond bleu.
    public static readonly Icon Icone = Dessiner();

    static Icon Dessiner()
    {
        // The bitmap is kept alive: under Mono the icon still reads it after FromHandle.
        var b = new Bitmap(32, 32);
        using (var g = Graphics.FromImage(b))
        {
            g.Clear(Bleu);
            g.FillRectangle(Brushes.White, 5, 7, 22, 14);
            g.FillRectangle(Brushes.White, 11, 23, 10, 3);
        }
        return Icon.FromHandle(b.GetHicon());
    }

    public static Font Police(float taille, FontStyle style = FontStyle.Regular) => new("Segoe UI", taille, style);

    public static Button Bouton(string texte, bool vert = false, bool primaire = false)
    {
        bool couleur = vert || primaire;
        var b = new Button
        {
            Text = texte, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
            BackColor = vert ? Vert : primaire ? Bleu : Carte,
            ForeColor = couleur ? Color.White : Texte
        };
        b.FlatAppearance.BorderColor = couleur ? b.BackColor : Color.FromArgb(0xC8, 0xCF, 0xD8);
        return b;
    }

    /// <summary>
    /// Scales the form to the screen's DPI (nothing at 96). With gere, every control whose font
    /// was set on it gets a larger font; otherwise only the form's font, which its children inherit.
    /// </summary>
    public static void Echelle(Form f, bool gere = true)
    {
        float k;
        using (var g = f.CreateGraphics()) k = g.DpiX / 96f;
        if (k == 1f) return;
        f.Scale(new SizeF(k, k));
        // The list is made before any change: a child that inherits has the very font of its parent.
        var propres = gere ? Tous(f).Where(c => c.Parent == null || !ReferenceEquals(c.Font, c.Parent.Font)).ToList() : [f];
        foreach (var c in propres) c.Font = new Font(c.Font.FontFamily, c.Font.Size * k, c.Font.Style);
    }

    static IEnumerable<Control> Tous(Control c) => c.Controls.Cast<Control>().SelectMany(Tous).Prepend(c);

    // net48 n'a pas de texte d'invite : une étiquette grise, posée dans la boîte, en tient lieu
    // tant que la boîte est vide.
    extension(TextBox boite)
    {
        public string PlaceholderText
        {
            get => boite.Controls.OfType<Label>().FirstOrDefault()?.Text ?? "";
            set
            {
                var invite = new Label
                {
                    Text = value, ForeColor = Gris, BackColor = boite.BackColor, Dock = DockStyle.Fill, Cursor = Cursors.IBeam,
                    TextAlign = boite.TextAlign == HorizontalAlignment.Center ? ContentAlignment.MiddleCenter : ContentAlignment.MiddleLeft
                };
                invite.Click += (_, _) => boite.Focus();
                boite.TextChanged += (_, _) => invite.Visible = boite.TextLength == 0;
                boite.Controls.Add(invite);
            }
        }
    }
}
