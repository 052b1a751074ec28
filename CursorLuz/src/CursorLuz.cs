/*
 * Draws a translucent halo that follows the mouse pointer in a click-through, always-on-top
 * layered window, and shows an expanding coloured ring on each left (red) or right (blue) button
 * press. A 10 ms timer drives Atualizar, which polls the buttons and the cursor, drops expired
 * ripples, and then either repaints through Desenhar and AplicarBitmap or only moves the window. A
 * tray menu and the Ctrl+Alt+L hotkey turn the effect on and off and change its colour, size,
 * intensity and click display. Each menu change is written to an ini-style file in the user's
 * application data folder, and that file is read back before the window is first sized. A named
 * mutex keeps a single instance running.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections.Generic;
using Microsoft.Win32;

namespace GALLEVIK
{
    // ---------- Clique animado ----------
    internal class Ripple
    {
        /// <summary>
        /// Time of the button press. Atualizar drops the ripple DURACAO_MS after this, and Desenhar
        /// derives its animation progress from it.
        /// </summary>
        public DateTime Start;
        public Color Cor;
    }

    // Circulo luminoso que acompanha o mouse + cliques coloridos.
    // Janela transparente, sem borda, atalho Ctrl+Alt+L e icone na bandeja.
    internal class CursorLuz : Form
    {
        // ---------- API do Windows ----------
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            /// <summary>
            /// Sequential layout matching the Win32 POINT, so it can be passed by reference to
            /// GetCursorPos and UpdateLayeredWindow.
            /// </summary>
            public int X;
            public int Y;
            public POINT(int x, int y) { X = x; Y = y; }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SIZE
        {
            public int cx;
            public int cy;
            public SIZE(int x, int y) { cx = x; cy = y; }
        }

        /// <summary>
        /// Pack = 1 keeps the four bytes contiguous, matching the native BLENDFUNCTION that
        /// UpdateLayeredWindow reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct BLENDFUNCTION
        {
            public byte BlendOp;
            public byte BlendFlags;
            public byte SourceConstantAlpha;
            public byte AlphaFormat;
        }

        [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
        [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);
        [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint mod, uint vk);
        [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
        [DllImport("user32.dll")]
        private static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref POINT pptDst, ref SIZE psize,
            IntPtr hdcSrc, ref POINT pptSrc, int crKey, ref BLENDFUNCTION pblend, int dwFlags);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr hDC);
        [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr hdc);
        [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr hDC, IntPtr obj);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);

        /// <summary>
        /// Extended window styles OR-ed into CreateParams. Layered is required for
        /// UpdateLayeredWindow, and transparent together with layered lets mouse input fall through
        /// to the windows underneath.
        /// </summary>
        private const int WS_EX_LAYERED = 0x80000;
        private const int WS_EX_TRANSPARENT = 0x20;
        private const int WS_EX_TOPMOST = 0x8;
        private const int WS_EX_TOOLWINDOW = 0x80;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        private const int WM_HOTKEY = 0x0312;
        private const uint MOD_ALT = 0x1;
        private const uint MOD_CONTROL = 0x2;
        private const uint MOD_NOREPEAT = 0x4000;
        private const uint SWP_NOSIZE = 0x1;
        private const uint SWP_NOACTIVATE = 0x10;
        private const uint SWP_SHOWWINDOW = 0x40;

        private static readonly Color COR_ESQ = Color.FromArgb(255, 60, 60);   // vermelho
        private static readonly Color COR_DIR = Color.FromArgb(40, 140, 255);  // azul

        /// <summary>
        /// Lifetime of one click ripple, used both to expire it and as the denominator of its
        /// animation progress.
        /// </summary>
        private const int DURACAO_MS = 550;

        /// <summary>
        /// Side of the square window in pixels. It starts at 260 and is recomputed from raio by
        /// AjustarJanela.
        /// </summary>
        private int tamJanela = 260;
        /// <summary>
        /// A Windows Forms timer, so Atualizar runs on the UI thread and can touch the form and the
        /// ripple list without locking.
        /// </summary>
        private readonly Timer timer = new Timer();
        private readonly NotifyIcon tray = new NotifyIcon();
        /// <summary>
        /// Active click ripples. It is filled on button-down edges, pruned in Atualizar, and
        /// cleared when the effect is turned off.
        /// </summary>
        private readonly List<Ripple> ripples = new List<Ripple>();
        /// <summary>
        /// Button states from the previous tick. Comparing them with the current state detects the
        /// press edge, so holding a button creates only one ripple.
        /// </summary>
        private bool esqAntes;
        private bool dirAntes;
        private bool ligado = true;
        /// <summary>
        /// Set whenever the image must change. While it is false and the cursor moves, the window
        /// is only repositioned, which avoids rebuilding the bitmap each tick.
        /// </summary>
        private bool precisaDesenhar = true;
        /// <summary>
        /// int.MinValue guarantees that the first computed position differs from the last one.
        /// </summary>
        private int ultX = int.MinValue, ultY = int.MinValue;

        // ---------- Configuracoes ----------
        private Color corHalo = Color.FromArgb(255, 230, 0);
        /// <summary>
        /// Besides setting the ring radius, raio sets the window size through AjustarJanela and
        /// scales the pen widths in Desenhar.
        /// </summary>
        private int raio = 34;            // raio do nucleo; o brilho vai ate raio*1.35
        /// <summary>
        /// Alpha from 0 to 255 for the halo body. The ring uses this value plus 70, capped at 255.
        /// </summary>
        private int opacidade = 120;
        private bool mostrarCliques = true;

        private ToolStripMenuItem itemLigar, itemCliques, itemIniciar;
        private ToolStripMenuItem menuCor, menuTam, menuOpac;

        /// <summary>
        /// Settings path under the roaming application data folder. SalvarConfig creates the folder
        /// when it saves.
        /// </summary>
        private readonly string arquivoConfig = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GALLEVIK", "CursorLuz.ini");
        private const string CHAVE_RUN = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public CursorLuz()
        {
            // No border, no taskbar button, and manual positioning, because Atualizar places the
            // window itself around the cursor every tick.
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Size = new Size(tamJanela, tamJanela);
            Text = "GALLEVIK Cursor Luz";

            // Loading must come before AjustarJanela so tamJanela is sized from the saved raio.
            CarregarConfig();
            AjustarJanela();
            MontarBandeja();

            // With a 10 ms interval the pointer is polled far faster than a typical screen
            // refresh, so the halo keeps up with the cursor.
            timer.Interval = 10;
            timer.Tick += delegate { Atualizar(); };
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Toolwindow keeps the window out of Alt+Tab, and noactivate plus
                // ShowWithoutActivation stop it from taking focus from the application under the
                // cursor.
                cp.ExStyle |= WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_TOPMOST;
                return cp;
            }
        }

        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Registered once the handle exists, because WM_HOTKEY is delivered to this window.
            // MOD_NOREPEAT stops a held key combination from toggling repeatedly.
            RegisterHotKey(Handle, 1, MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, (uint)Keys.L);
            // The timer starts only after the handle exists, since Atualizar passes Handle to the
            // Win32 window calls.
            timer.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Releases hotkey id 1 and hides the tray icon, so no stale icon remains in the
            // notification area after exit.
            UnregisterHotKey(Handle, 1);
            tray.Visible = false;
            base.OnFormClosed(e);
        }

        protected override void WndProc(ref Message m)
        {
            // Any WM_HOTKEY is treated as the toggle, because id 1 is the only hotkey registered.
            // The message is still passed to the base handler.
            if (m.Msg == WM_HOTKEY)
                Alternar();
            base.WndProc(ref m);
        }

        private void Atualizar()
        {
            // When the effect is off, the timer keeps ticking but does nothing. Button edges are
            // therefore not tracked, and a stale state is corrected on the first tick after
            // re-enabling.
            if (!ligado)
                return;

            // Bit 0x8000 of GetAsyncKeyState is set while the key is down; virtual keys 0x01 and
            // 0x02 are the left and right mouse buttons.
            bool esq = (GetAsyncKeyState(0x01) & 0x8000) != 0;
            bool dir = (GetAsyncKeyState(0x02) & 0x8000) != 0;

            if (mostrarCliques)
            {
                if (esq && !esqAntes) NovoRipple(COR_ESQ);
                if (dir && !dirAntes) NovoRipple(COR_DIR);
                // A release also forces a redraw, so the coloured centre fill from Desenhar
                // disappears as soon as the button goes up.
                if (esq != esqAntes || dir != dirAntes) precisaDesenhar = true;
            }
            // The previous states are updated even when clicks are hidden. Turning clicks back on
            // while a button is held therefore does not produce a ripple.
            esqAntes = esq;
            dirAntes = dir;

            DateTime agora = DateTime.Now;
            ripples.RemoveAll(delegate(Ripple r) { return (agora - r.Start).TotalMilliseconds > DURACAO_MS; });
            // While any ripple is alive, every tick redraws to advance the animation.
            if (ripples.Count > 0) precisaDesenhar = true;

            POINT p;
            GetCursorPos(out p);
            // The window is centred on the cursor. With the cursor at (500,400) and tamJanela 260 it
            // goes to (370,270).
            int x = p.X - tamJanela / 2;
            int y = p.Y - tamJanela / 2;

            if (precisaDesenhar)
            {
                Desenhar(x, y, esq && mostrarCliques, dir && mostrarCliques);
                // Redrawing continues on the following ticks only while ripples remain. Once the
                // last ripple expires and is removed, the loop falls back to move-only updates.
                precisaDesenhar = ripples.Count > 0;
                ultX = x; ultY = y;
            }
            else if (x != ultX || y != ultY)
            {
                // so move a janela, sem redesenhar
                SetWindowPos(Handle, HWND_TOPMOST, x, y, 0, 0, SWP_NOSIZE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
                ultX = x; ultY = y;
            }
        }

        private void AjustarJanela()
        {
            // Grows the window with the radius, but never below 260. Examples: raio 24 gives 200,
            // so 260; raio 34 gives 275; raio 120 gives 920.
            tamJanela = Math.Max(260, (int)(raio * 7.5f) + 20);
            Size = new Size(tamJanela, tamJanela);
        }

        private void NovoRipple(Color c)
        {
            // Records the current time as the animation start. Overlapping ripples are allowed,
            // and each fades on its own.
            ripples.Add(new Ripple { Start = DateTime.Now, Cor = c });
        }

        private void Desenhar(int x, int y, bool esq, bool dir)
        {
            // Premultiplied ARGB with a transparent clear, so every pixel outside the drawn shapes
            // stays fully transparent in the layered window.
            using (Bitmap bmp = new Bitmap(tamJanela, tamJanela, PixelFormat.Format32bppPArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);

                    // Centre of the bitmap, which lines up with the cursor because Atualizar
                    // places the window at the cursor minus half of tamJanela.
                    float c = tamJanela / 2.0f;

                    // Brilho suave atras (gradiente radial)
                    float rOut = raio * 1.35f;
                    using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath())
                    {
                        path.AddEllipse(c - rOut, c - rOut, rOut * 2, rOut * 2);
                        using (System.Drawing.Drawing2D.PathGradientBrush pg = new System.Drawing.Drawing2D.PathGradientBrush(path))
                        {
                            pg.CenterColor = Color.FromArgb(opacidade, corHalo);
                            pg.SurroundColors = new Color[] { Color.FromArgb(0, corHalo) };
                            System.Drawing.Drawing2D.ColorBlend cb = new System.Drawing.Drawing2D.ColorBlend(3);
                            // In a path gradient, blend position 0 is the outer edge and 1 is the
                            // centre. The halo is transparent at the rim, reaches the opacidade
                            // alpha 35% of the way in, and stays solid to the middle.
                            cb.Colors = new Color[] { Color.FromArgb(0, corHalo), Color.FromArgb(opacidade, corHalo), Color.FromArgb(opacidade, corHalo) };
                            cb.Positions = new float[] { 0.0f, 0.35f, 1.0f };
                            pg.InterpolationColors = cb;
                            g.FillEllipse(pg, c - rOut, c - rOut, rOut * 2, rOut * 2);
                        }
                    }

                    // Anel nitido em volta (ajuda a enxergar sobre fundos parecidos)
                    using (Pen pen = new Pen(Color.FromArgb(Math.Min(255, opacidade + 70), corHalo), Math.Max(2f, raio / 17f)))
                    {
                        g.DrawEllipse(pen, c - raio, c - raio, raio * 2, raio * 2);
                    }

                    // Brilho vermelho/azul enquanto aperta o botao
                    if (esq || dir)
                    {
                        // If both buttons are held, the left button's red takes precedence.
                        Color bc = esq ? COR_ESQ : COR_DIR;
                        float rb = raio * 0.55f;
                        using (SolidBrush sb = new SolidBrush(Color.FromArgb(110, bc)))
                        {
                            g.FillEllipse(sb, c - rb, c - rb, rb * 2, rb * 2);
                        }
                    }

                    // Ondas do clique
                    DateTime agora = DateTime.Now;
                    foreach (Ripple r in ripples)
                    {
                        // Progress from 0 to 1. It is clamped because a ripple can be slightly
                        // past DURACAO_MS between the prune in Atualizar and this draw.
                        float t = (float)((agora - r.Start).TotalMilliseconds / DURACAO_MS);
                        if (t > 1) t = 1;
                        // Ease-out curve: fast at first and slowing near the end. At t = 0.5 it
                        // gives 0.75.
                        float te = 1 - (1 - t) * (1 - t); // ease out
                        // The ripple grows from raio*0.6 to 8 px inside the window edge. With raio
                        // 34 and tamJanela 275 that is 20.4 to 129.5, and about 102 at t = 0.5.
                        float rr = raio * 0.6f + (tamJanela / 2f - 8f - raio * 0.6f) * te;
                        // Fades linearly with t, not with the eased value: alpha 230 at the start,
                        // 115 halfway, 0 at the end.
                        int alpha = (int)(230 * (1 - t));
                        // Scales the stroke to the radius, with no thinning below raio 34. The
                        // width goes from 6.5*esp at t = 0 to 1.5*esp at t = 1.
                        float esp = Math.Max(1f, raio / 34f);
                        using (Pen pen = new Pen(Color.FromArgb(alpha, r.Cor), (5f * (1 - t) + 1.5f) * esp))
                        {
                            g.DrawEllipse(pen, c - rr, c - rr, rr * 2, rr * 2);
                        }
                    }
                }
                AplicarBitmap(bmp, x, y);
            }
        }

        // Aplica o bitmap com alfa na janela camada (UpdateLayeredWindow)
        private void AplicarBitmap(Bitmap bmp, int x, int y)
        {
            // Screen DC as the destination, plus a memory DC to hold the bitmap that
            // UpdateLayeredWindow copies from.
            IntPtr hdcTela = GetDC(IntPtr.Zero);
            IntPtr mem = CreateCompatibleDC(hdcTela);
            IntPtr hBmp = IntPtr.Zero;
            IntPtr antes = IntPtr.Zero;
            try
            {
                hBmp = bmp.GetHbitmap(Color.FromArgb(0));
                antes = SelectObject(mem, hBmp);
                SIZE sz = new SIZE(bmp.Width, bmp.Height);
                POINT origem = new POINT(0, 0);
                POINT destino = new POINT(x, y);
                BLENDFUNCTION bf = new BLENDFUNCTION();
                bf.BlendOp = 0;        // AC_SRC_OVER
                bf.BlendFlags = 0;
                bf.SourceConstantAlpha = 255;
                // AC_SRC_ALPHA uses the bitmap's premultiplied per-pixel alpha.
                // SourceConstantAlpha 255 adds no extra global fading.
                bf.AlphaFormat = 1;    // AC_SRC_ALPHA
                // ULW_ALPHA (2) blends with the bitmap's per-pixel alpha, and crKey is unused.
                // Passing the size as well as the position makes a new tamJanela from AjustarJanela
                // take effect on the next draw.
                UpdateLayeredWindow(Handle, hdcTela, ref destino, ref sz, mem, ref origem, 0, ref bf, 2); // ULW_ALPHA
                // Re-asserts topmost order and shows the window after each repaint, without
                // activating it.
                SetWindowPos(Handle, HWND_TOPMOST, x, y, 0, 0, SWP_NOSIZE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
            }
            finally
            {
                ReleaseDC(IntPtr.Zero, hdcTela);
                if (hBmp != IntPtr.Zero)
                {
                    // The original object is selected back into the memory DC before the bitmap is
                    // deleted, because a GDI bitmap still selected into a DC should not be
                    // deleted.
                    SelectObject(mem, antes);
                    DeleteObject(hBmp);
                }
                DeleteDC(mem);
            }
        }

        private void Alternar()
        {
            // The on/off state is held only in memory and is not saved by SalvarConfig, so each
            // launch starts switched on.
            ligado = !ligado;
            if (ligado)
            {
                Show();
                // Forces a repaint on the next tick, since no image is pushed to the window while
                // it is hidden.
                precisaDesenhar = true;
            }
            else
            {
                Hide();
                // Clearing the ripples stops old click rings from reappearing mid-animation when
                // the effect is turned back on.
                ripples.Clear();
            }
            tray.Text = ligado ? "GALLEVIK Cursor Luz - ligado (Ctrl+Alt+L)" : "GALLEVIK Cursor Luz - desligado (Ctrl+Alt+L)";
            AtualizarMenu();
        }

        // ---------- Bandeja ----------
        private void MontarBandeja()
        {
            tray.Icon = CriarIcone();
            tray.Text = "GALLEVIK Cursor Luz - ligado (Ctrl+Alt+L)";

            ContextMenuStrip menu = new ContextMenuStrip();

            ToolStripMenuItem titulo = new ToolStripMenuItem("GALLEVIK Cursor Luz  -  Prof. Fulano");
            titulo.Enabled = false;
            menu.Items.Add(titulo);
            menu.Items.Add(new ToolStripSeparator());

            // The menu item, the tray double-click and the hotkey all go through Alternar, so the
            // checkmark and tooltip stay in step.
            itemLigar = new ToolStripMenuItem("Ligado   (Ctrl+Alt+L)", null, delegate { Alternar(); });
            menu.Items.Add(itemLigar);

            itemCliques = new ToolStripMenuItem("Mostrar cliques", null, delegate
            {
                mostrarCliques = !mostrarCliques;
                // Every option change is saved immediately, the checkmarks are refreshed, and a
                // redraw is requested so the new look appears on the next tick.
                SalvarConfig(); AtualizarMenu(); precisaDesenhar = true;
            });
            menu.Items.Add(itemCliques);

            menuCor = new ToolStripMenuItem("Cor da luz");
            AddCor("Amarelo", Color.FromArgb(255, 230, 0));
            AddCor("Verde-limao", Color.FromArgb(120, 255, 40));
            AddCor("Ciano", Color.FromArgb(0, 230, 255));
            AddCor("Rosa", Color.FromArgb(255, 60, 200));
            AddCor("Laranja", Color.FromArgb(255, 140, 0));
            AddCor("Branco", Color.White);
            menu.Items.Add(menuCor);

            menuTam = new ToolStripMenuItem("Tamanho");
            AddTam("Pequeno", 24);
            AddTam("Medio", 34);
            AddTam("Grande", 48);
            AddTam("Gigante", 64);
            AddTam("Enorme (cursor grande)", 90);
            AddTam("Maximo (cursor no maximo)", 120);
            menu.Items.Add(menuTam);

            menuOpac = new ToolStripMenuItem("Intensidade");
            AddOpac("Suave", 80);
            AddOpac("Normal", 120);
            AddOpac("Forte", 170);
            menu.Items.Add(menuOpac);

            itemIniciar = new ToolStripMenuItem("Iniciar com o Windows", null, delegate
            {
                DefinirInicio(!IniciaComWindows());
                AtualizarMenu();
            });
            menu.Items.Add(itemIniciar);

            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("Sair", null, delegate { Close(); }));

            tray.ContextMenuStrip = menu;
            tray.DoubleClick += delegate { Alternar(); };
            tray.Visible = true;

            AtualizarMenu();
        }

        /// <summary>
        /// Builds a 16 px colour swatch with a grey border for the menu item. The Tag stores the
        /// colour as an ARGB integer for AtualizarMenu to compare.
        /// </summary>
        private void AddCor(string nome, Color cor)
        {
            Bitmap bmp = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(cor);
                g.DrawRectangle(Pens.Gray, 0, 0, 15, 15);
            }
            ToolStripMenuItem item = new ToolStripMenuItem(nome, bmp, delegate
            {
                corHalo = cor; SalvarConfig(); AtualizarMenu(); precisaDesenhar = true;
            });
            item.Tag = cor.ToArgb();
            menuCor.DropDownItems.Add(item);
        }

        private void AddTam(string nome, int r)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(nome, null, delegate
            {
                // The window is resized before saving and redrawing, so the next Desenhar builds a
                // bitmap of the new tamJanela.
                raio = r; AjustarJanela(); SalvarConfig(); AtualizarMenu(); precisaDesenhar = true;
            });
            item.Tag = r;
            menuTam.DropDownItems.Add(item);
        }

        private void AddOpac(string nome, int o)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(nome, null, delegate
            {
                opacidade = o; SalvarConfig(); AtualizarMenu(); precisaDesenhar = true;
            });
            item.Tag = o;
            menuOpac.DropDownItems.Add(item);
        }

        private void AtualizarMenu()
        {
            itemLigar.Checked = ligado;
            itemCliques.Checked = mostrarCliques;
            itemIniciar.Checked = IniciaComWindows();
            foreach (ToolStripMenuItem it in menuCor.DropDownItems)
                it.Checked = (int)it.Tag == corHalo.ToArgb();
            foreach (ToolStripMenuItem it in menuTam.DropDownItems)
                it.Checked = (int)it.Tag == raio;
            foreach (ToolStripMenuItem it in menuOpac.DropDownItems)
                it.Checked = (int)it.Tag == opacidade;
        }

        private bool IniciaComWindows()
        {
            try
            {
                // Start-with-Windows is on when the value exists in the current user's Run key.
                // Any registry error counts as off.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(CHAVE_RUN))
                    return k != null && k.GetValue("GALLEVIK Cursor Luz") != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Stores the quoted executable path so paths containing spaces run correctly. Deleting
        /// passes false, so a missing value raises no error. Failures are ignored, and the next
        /// AtualizarMenu shows the real registry state.
        /// </summary>
        private void DefinirInicio(bool ativar)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(CHAVE_RUN))
                {
                    if (ativar)
                        k.SetValue("GALLEVIK Cursor Luz", "\"" + Application.ExecutablePath + "\"");
                    else
                        k.DeleteValue("GALLEVIK Cursor Luz", false);
                }
            }
            catch { }
        }

        private Icon CriarIcone()
        {
            // Draws the tray icon at runtime: a semi-transparent yellow disc with a white,
            // black-outlined arrow pointer on top.
            Bitmap bmp = new Bitmap(32, 32);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                using (SolidBrush sb = new SolidBrush(Color.FromArgb(200, 255, 220, 0)))
                    g.FillEllipse(sb, 2, 2, 28, 28);
                Point[] seta = new Point[]
                {
                    new Point(11, 7), new Point(11, 25), new Point(15, 21),
                    new Point(18, 27), new Point(21, 26), new Point(18, 20), new Point(23, 20)
                };
                g.FillPolygon(Brushes.White, seta);
                using (Pen pen = new Pen(Color.Black, 1.5f))
                    g.DrawPolygon(pen, seta);
            }
            return Icon.FromHandle(bmp.GetHicon());
        }

        // ---------- Arquivo de configuracao ----------
        private void CarregarConfig()
        {
            // Lines have the form key=value with an integer value. Lines without exactly one '=',
            // lines with a non-numeric value, and unknown keys are skipped. Values are applied as
            // read, with no range check. Any I/O error keeps the values already set.
            try
            {
                if (!File.Exists(arquivoConfig)) return;
                foreach (string linha in File.ReadAllLines(arquivoConfig))
                {
                    string[] par = linha.Split('=');
                    if (par.Length != 2) continue;
                    int v;
                    if (!int.TryParse(par[1].Trim(), out v)) continue;
                    switch (par[0].Trim())
                    {
                        // The colour round-trips through ToArgb, so the value written by
                        // SalvarConfig restores the same colour.
                        case "cor": corHalo = Color.FromArgb(v); break;
                        case "raio": raio = v; break;
                        case "opacidade": opacidade = v; break;
                        case "cliques": mostrarCliques = v != 0; break;
                    }
                }
            }
            catch { }
        }

        private void SalvarConfig()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(arquivoConfig));
                // All four settings are rewritten in full on every change. Example: the defaults
                // give raio=34, opacidade=120, cliques=1.
                File.WriteAllLines(arquivoConfig, new string[]
                {
                    "cor=" + corHalo.ToArgb(),
                    "raio=" + raio,
                    "opacidade=" + opacidade,
                    "cliques=" + (mostrarCliques ? 1 : 0)
                });
            }
            catch { }
        }

        [STAThread]
        private static void Main()
        {
            bool novo;
            // Named mutex for single-instance detection. novo is false when another process
            // already owns it, and the using block holds it for the whole message loop.
            using (System.Threading.Mutex mutex = new System.Threading.Mutex(true, "GALLEVIK_CursorLuz_Unico", out novo))
            {
                if (!novo)
                {
                    MessageBox.Show("O GALLEVIK Cursor Luz ja esta aberto.\nProcure o icone perto do relogio.", "GALLEVIK Cursor Luz", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // DPI awareness makes GetCursorPos and the window coordinates use physical pixels,
                // so the halo stays centred on scaled displays. Any exception from the call is
                // ignored.
                try { SetProcessDPIAware(); } catch { }
                Application.EnableVisualStyles();
                Application.Run(new CursorLuz());
            }
        }
    }
}
