using System;
using System.Drawing;
using System.Windows.Forms;

namespace Ixnero
{
    /// <summary>Painelzinho do clique esquerdo na bandeja: memória, Boost e os dois atalhos.</summary>
    public class TrayPanel : Form
    {
        readonly MainWindow owner;
        readonly Label mem, boost;

        static readonly Color Card = Color.FromArgb(43, 30, 41), Border = Color.FromArgb(70, 48, 71), Fg = Color.FromArgb(248, 243, 245), Accent = Color.FromArgb(200, 163, 205);

        public TrayPanel(MainWindow owner)
        {
            this.owner = owner;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Card; ForeColor = Fg;
            Size = new Size(280, 170);
            Padding = new Padding(14);
            Font = new Font("Segoe UI", 9.5f);
            var title = new Label { Text = "Hippo Optimizer", Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = Accent, AutoSize = false, Bounds = new Rectangle(14, 10, 252, 24) };
            mem = new Label { AutoSize = false, Bounds = new Rectangle(14, 38, 252, 20) };
            boost = new Label { AutoSize = false, Bounds = new Rectangle(14, 60, 252, 20) };
            var free = Button("Liberar memória RAM", 88);
            free.Click += delegate
            {
                free.Enabled = false;
                Bg.Run(delegate
                {
                    long freed = Booster.PurgeStandby() + MemTools.FlushModified();
                    try { BeginInvoke(new Action(() => { free.Enabled = true; UpdateInfo(freed > 0 ? Fmt.Size(freed) + " liberados." : "A memória já estava livre."); })); } catch { }
                });
            };
            var open = Button("Abrir o Hippo", 126);
            open.Click += delegate { Hide(); owner.ShowFromTray(); };
            Controls.AddRange(new Control[] { title, mem, boost, free, open });
            Paint += (s, e) => { using (var p = new Pen(Border, 2)) e.Graphics.DrawRectangle(p, 1, 1, Width - 2, Height - 2); };
            Deactivate += delegate { Hide(); };
        }

        Button Button(string text, int top)
        {
            var b = new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = Border, ForeColor = Fg, Bounds = new Rectangle(14, top, 252, 32), Cursor = Cursors.Hand };
            b.FlatAppearance.BorderColor = Accent;
            return b;
        }

        void UpdateInfo(string note = null)
        {
            var s = MemTools.Get();
            mem.Text = "Memória: " + (s.Total > 0 ? s.Pct + "% em uso (" + s.Pressure + ")" : "sem leitura") + (note != null ? " · " + note : string.Empty);
            boost.Text = "Boost: " + (Booster.Active ? "ligado" : "desligado") + (Booster.AutoGame ? " · automático" : string.Empty);
        }

        public void Toggle()
        {
            if (Visible) { Hide(); return; }
            UpdateInfo();
            var wa = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(wa.Right - Width - 12, wa.Bottom - Height - 12);
            Show();
            Activate();
        }
    }
}
