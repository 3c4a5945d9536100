/*
 * Paints the small square icon that heads each card: a terminal prompt for the Codex CLI, three
 * linked nodes for the tailnet, and a folder for the project folder. The icon is drawn from lines
 * and shapes, so it needs no image resource and scales with the control.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CodeRemoteManager.SetupApp;

public enum IconKind
{
    Codex,
    Tailnet,
    Folder
}

public sealed class IconBadge : Control
{
    private readonly IconKind kind;

    public IconBadge(IconKind kind)
    {
        this.kind = kind;
        DoubleBuffered = true;
        ResizeRedraw = true;
        SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
    }

    protected override Size DefaultSize => new(56, 56);

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The badge is the largest square that fits, against the top-left corner.
        var side = Math.Min(Math.Min(Width, Height), 56);
        var badge = new Rectangle(0, 0, side - 1, side - 1);
        var (tint, ink) = kind switch
        {
            IconKind.Codex => (Color.FromArgb(232, 240, 252), Color.FromArgb(0, 103, 192)),
            IconKind.Tailnet => (Color.FromArgb(233, 246, 238), Color.FromArgb(18, 135, 62)),
            _ => (Color.FromArgb(253, 243, 224), Color.FromArgb(196, 128, 16))
        };
        using (var path = RoundedPanel.RoundedRectangle(badge, side / 4))
        using (var fill = new SolidBrush(tint))
            graphics.FillPath(fill, path);
        using var pen = new Pen(ink, Math.Max(2F, side / 16F)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using var brush = new SolidBrush(ink);
        float unit = side / 8F;
        switch (kind)
        {
            case IconKind.Codex:
                graphics.DrawLines(pen, [new PointF(2.2F * unit, 2.8F * unit), new PointF(3.6F * unit, 4F * unit), new PointF(2.2F * unit, 5.2F * unit)]);
                graphics.DrawLine(pen, 4.3F * unit, 5.4F * unit, 5.9F * unit, 5.4F * unit);
                break;
            case IconKind.Tailnet:
                PointF[] nodes = [new(4F * unit, 2.3F * unit), new(2.4F * unit, 5.4F * unit), new(5.6F * unit, 5.4F * unit)];
                graphics.DrawPolygon(pen, nodes);
                foreach (var node in nodes) graphics.FillEllipse(brush, node.X - 0.7F * unit, node.Y - 0.7F * unit, 1.4F * unit, 1.4F * unit);
                break;
            default:
                graphics.DrawLines(pen, [new PointF(1.9F * unit, 2.6F * unit), new PointF(3.4F * unit, 2.6F * unit), new PointF(4F * unit, 3.2F * unit), new PointF(6.1F * unit, 3.2F * unit), new PointF(6.1F * unit, 5.6F * unit), new PointF(1.9F * unit, 5.6F * unit), new PointF(1.9F * unit, 2.6F * unit)]);
                break;
        }
    }
}
