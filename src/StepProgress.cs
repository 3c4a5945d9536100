/*
 * Draws the wizard's step bar: one numbered circle and name per step, joined by a line, with the
 * steps before CurrentStep marked done, the current one filled and bold, and the rest outlined.
 * MainForm sets CurrentStep and, when the language changes, Labels, then invalidates the control;
 * it holds no other state, so a repaint is all a change needs.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CodeRemoteManager.SetupApp;

public sealed class StepProgress : Control
{
    private static readonly Color Accent = Color.FromArgb(0, 103, 192);
    private static readonly Color Pending = Color.FromArgb(160, 160, 160);

    public StepProgress()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    /// <summary>
    /// Step names in step order. They start in English because ApplyLanguage runs only when the
    /// language picker changes.
    /// </summary>
    public string[] Labels { get; set; } = ["Requirements", "Project folder", "Phone connection"];

    /// <summary>
    /// Index of the step being shown; earlier steps are drawn as done.
    /// </summary>
    public int CurrentStep { get; set; }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        const int diameter = 28;
        var top = (Height - diameter) / 2;
        var slot = Width / Math.Max(1, Labels.Length);
        using var bold = new Font(Font, FontStyle.Bold);
        using var number = new Font(Font.FontFamily, 9F, FontStyle.Bold);
        using var centred = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        for (var index = 0; index < Labels.Length; index++)
        {
            var left = index * slot;
            var colour = index <= CurrentStep ? Accent : Pending;
            var circle = new Rectangle(left, top, diameter, diameter);
            using (var pen = new Pen(colour, 2F)) graphics.DrawEllipse(pen, circle);
            if (index <= CurrentStep)
            {
                using var fill = new SolidBrush(colour);
                graphics.FillEllipse(fill, circle);
            }
            var mark = index < CurrentStep ? "✓" : (index + 1).ToString();
            using (var markBrush = new SolidBrush(index <= CurrentStep ? Color.White : colour))
                graphics.DrawString(mark, number, markBrush, circle, centred);
            var font = index == CurrentStep ? bold : Font;
            var textLeft = left + diameter + 10;
            var textSize = graphics.MeasureString(Labels[index], font);
            using (var textBrush = new SolidBrush(index <= CurrentStep ? Color.FromArgb(28, 28, 28) : Pending))
                graphics.DrawString(Labels[index], font, textBrush, textLeft, (Height - textSize.Height) / 2);
            if (index == Labels.Length - 1) continue;
            var lineStart = textLeft + (int)textSize.Width + 10;
            var lineEnd = left + slot - 10;
            using var line = new Pen(index < CurrentStep ? Accent : Color.FromArgb(215, 215, 215), 2F);
            if (lineEnd > lineStart) graphics.DrawLine(line, lineStart, Height / 2, lineEnd, Height / 2);
        }
    }
}
