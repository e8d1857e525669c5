using System.Drawing.Drawing2D;
using System.Text.Json.Nodes;

namespace BureauFacile;

// L'écran de l'autre poste, côté contrôleur : la dernière image reçue, et la souris et le
// clavier renvoyés en pixels de cette image.
internal sealed class EcranDistant : Control
{
    Bitmap? image;
    bool ajuster = true;

    /// <summary>
    /// Where the mouse and keyboard messages go; null sends nothing.
    /// </summary>
    public Action<JsonObject>? Envoyer { get; set; }

    /// <summary>
    /// True: the image is scaled to fit, centred. False: the control takes the image's size and
    /// the parent scrolls.
    /// </summary>
    public bool Ajuster
    {
        get => ajuster;
        set { ajuster = value; Placer(); }
    }

    public EcranDistant()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
    }

    // Appelé sur le fil de réception avec le paquet entier (l'octet 1, puis le JPEG).
    public bool AppliquerImage(byte[] paquet)
    {
        Bitmap nouvelle;
        try { nouvelle = new Bitmap(new MemoryStream(paquet, 1, paquet.Length - 1)); }
        catch { return false; }
        try
        {
            BeginInvoke(() =>
            {
                image?.Dispose();
                image = nouvelle;
                Placer();
            });
            return true;
        }
        catch
        {
            nouvelle.Dispose();
            return false;
        }
    }

    void Placer()
    {
        Dock = ajuster ? DockStyle.Fill : DockStyle.None;
        if (!ajuster && image != null) Size = image.Size;
        Invalidate();
    }

    // Où l'image est dessinée dans le contrôle.
    Rectangle Zone()
    {
        if (image == null || !ajuster) return new Rectangle(Point.Empty, image?.Size ?? Size);
        float k = Math.Min((float)Width / image.Width, (float)Height / image.Height);
        int l = (int)(image.Width * k), h = (int)(image.Height * k);
        return new Rectangle((Width - l) / 2, (Height - h) / 2, l, h);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        if (image == null) return;
        e.Graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
        e.Graphics.DrawImage(image, Zone());
    }

    // Un message de souris, à la position p ramenée en pixels de l'image.
    JsonObject Position(string t, Point p)
    {
        var z = Zone();
        int l = image?.Width ?? 1, h = image?.Height ?? 1;
        int x = (p.X - z.X) * l / Math.Max(1, z.Width), y = (p.Y - z.Y) * h / Math.Max(1, z.Height);
        return new JsonObject { ["t"] = t, ["x"] = Math.Max(0, Math.Min(l - 1, x)), ["y"] = Math.Max(0, Math.Min(h - 1, y)) };
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (image != null) Envoyer?.Invoke(Position("souris", e.Location));
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        Bouton(e, true);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        Bouton(e, false);
    }

    void Bouton(MouseEventArgs e, bool bas)
    {
        string? b = e.Button switch { MouseButtons.Left => "gauche", MouseButtons.Right => "droit", MouseButtons.Middle => "milieu", _ => null };
        if (b == null || image == null) return;
        var o = Position("bouton", e.Location);
        o["b"] = b;
        o["bas"] = bas;
        Envoyer?.Invoke(o);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        Envoyer?.Invoke(new JsonObject { ["t"] = "molette", ["d"] = e.Delta });
    }

    // Toutes les touches vont à l'autre poste : ni Tab ni les flèches ne déplacent le focus.
    protected override bool IsInputKey(Keys keyData) => true;

    protected override void WndProc(ref Message m)
    {
        // WM_KEYDOWN, WM_KEYUP, WM_SYSKEYDOWN, WM_SYSKEYUP: the scan code is in bits 16-23 of
        // lParam, the extended bit in bit 24. Alt never reaches the window's menu.
        if (m.Msg is 0x100 or 0x101 or 0x104 or 0x105)
        {
            long l = m.LParam.ToInt64();
            Touche((int)m.WParam.ToInt64(), (int)(l >> 16) & 0xFF, (l >> 24 & 1) == 1, m.Msg is 0x100 or 0x104);
            return;
        }
        base.WndProc(ref m);
    }

    // Une touche enfoncée puis relâchée.
    public void Appuyer(int vk, int sc, bool ext)
    {
        Touche(vk, sc, ext, true);
        Touche(vk, sc, ext, false);
    }

    void Touche(int vk, int sc, bool ext, bool bas) =>
        Envoyer?.Invoke(new JsonObject { ["t"] = "touche", ["vk"] = vk, ["sc"] = sc, ["ext"] = ext, ["bas"] = bas });
}
