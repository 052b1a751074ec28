/*
 * Exercises the CursorLuz halo window end to end on a live display. Each test starts the form
 * through Apoio and drives it with tray menu clicks, real pointer moves and xdotool button
 * presses. It then checks screen pixels, the form's size and location, menu check marks and the
 * settings file. Pixel checks always poll through Apoio.Esperar, because drawing reaches the
 * screen a little after the state changes, and they compare through Parecida's tolerance. Every
 * test shares the one CursorLuz.ini, and several read it right after a click to see what was
 * saved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace GALLEVIK
{
    public class CursorLuzTestes
    {
        /// <summary>
        /// The same file is read back after clicks and, in ConfigPulaLinhasInvalidas, written
        /// before the form starts; settings are stored as name=value lines.
        /// </summary>
        private static readonly string ini = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GALLEVIK", "CursorLuz.ini");
        // O centro do halo, pre-multiplicado sobre o preto do Xvfb: amarelo a 120, e com o botao
        // apertado o vermelho ou o azul a 110 por cima.
        private static readonly Color amarelo = Color.FromArgb(120, 108, 0);
        /// <summary>
        /// These are the expected centre colours while button 1 or button 3 is held; the click test
        /// checks ondas[0].Cor separately against (255,60,60) and (40,140,255).
        /// </summary>
        private static readonly Color vermelho = Color.FromArgb(178, 87, 26), azul = Color.FromArgb(86, 122, 110);

        /// <summary>
        /// Each channel must differ by less than 16, so (120,108,0) matches (130,100,5) but not
        /// (136,108,0). Alpha is ignored, which lets a colour read from the screen compare with a
        /// Color.FromArgb value.
        /// </summary>
        private static bool Parecida(Color esperada, Color vista)
        {
            return Math.Abs(esperada.R - vista.R) < 16 && Math.Abs(esperada.G - vista.G) < 16 &&
                   Math.Abs(esperada.B - vista.B) < 16;
        }

        /// <summary>Espera a cor chegar a tela no centro do halo (400, 400), e confere.</summary>
        private static void Centro(Color esperada)
        {
            // vista is assigned inside the predicate, and the message argument is built only after
            // Esperar returns. A failure therefore reports the last colour actually sampled.
            Color vista = Color.Empty;
            Assert.True(Apoio.Esperar(() => Parecida(esperada, vista = Apoio.Tela(400, 400))),
                "esperada " + esperada + ", vista " + vista);
        }

        // Aperta ou solta um botao do mouse de verdade no display (xdotool mousedown 1, mouseup 3...).
        private static void Botao(string acao)
        {
            // Waiting for xdotool to exit puts the button state on the display before the next
            // assertion starts polling.
            Process.Start(new ProcessStartInfo("xdotool", acao) { UseShellExecute = false }).WaitForExit();
        }

        /// <summary>
        /// Moves the real pointer and waits until the form is centred on it, using integer halves:
        /// a 275 px form at (300,300) lands at (163,163). The wait's result is not asserted here,
        /// so callers check Location themselves.
        /// </summary>
        private static void Apontar(Form f, int x, int y)
        {
            Cursor.Position = new Point(x, y);
            Apoio.Esperar(() => f.Location == new Point(x - f.Width / 2, y - f.Height / 2));
        }

        [Fact]
        public void MainDimensionaAJanelaMontaABandejaELigaOTimerESairFecha()
        {
            CursorLuz f;
            Thread t = Apoio.RodarMain(out f);
            // The checks run on the form's own thread through Invoke. Sair sits in finally so the
            // message loop ends and the Join below does not hang when an assertion fails.
            f.Invoke((Action)(() =>
            {
                try
                {
                    Assert.Equal(new Size(275, 275), f.Size);
                    Assert.True(Apoio.Bandeja(f).Visible);
                    Assert.Equal(new Size(32, 32), Apoio.Bandeja(f).Icon.Size);
                    Assert.True(Apoio.Campo<System.Windows.Forms.Timer>(f, "timer").Enabled);
                    Assert.True(Apoio.Item(f, "Medio").Checked);
                    Assert.True(Apoio.Item(f, "Amarelo").Checked);
                }
                finally { Apoio.Item(f, "Sair").PerformClick(); }
            }));
            // Main gets ten seconds to return after Sair; afterwards the form must be disposed and
            // the tray icon hidden.
            Assert.True(t.Join(10000));
            Assert.True(f.IsDisposed);
            Assert.False(Apoio.Bandeja(f).Visible);
            string saida = Apoio.Saida();
            // 0x4003 is MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, matching the Ctrl+Alt+L in the tray
            // text; the second pattern checks that Sair released the same hotkey id.
            Assert.Matches(@"RegisterHotKey 1 \(janela 0x\w+\): mod 0x4003 tecla L", saida);
            Assert.Matches(@"UnregisterHotKey 1 \(janela 0x\w+\): tecla L", saida);
        }

        [Fact]
        public void HaloSegueOPonteiroCentrado()
        {
            Apoio.Rodar<CursorLuz>(f =>
            {
                Apontar(f, 300, 300);
                // 275 / 2 is 137 in integer arithmetic, hence the 137 offset.
                Assert.Equal(new Point(300 - 137, 300 - 137), f.Location);
                // O menu da bandeja aberto continua aberto enquanto o halo segue o ponteiro.
                ContextMenuStrip menu = Apoio.Bandeja(f).ContextMenuStrip;
                // The menu opens away from the halo, so its staying visible during the move shows
                // that following the pointer does not close it.
                menu.Show(600, 100);
                Apontar(f, 400, 400);
                Assert.True(menu.Visible);
                menu.Close();
                Assert.Equal(new Point(400 - 137, 400 - 137), f.Location);
                // The colour must appear at the new centre and be gone from the old one, so the
                // halo moves rather than leaving a trail.
                Centro(amarelo);
                Assert.False(Parecida(amarelo, Apoio.Tela(300, 300)));
            });
        }

        [Fact]
        public void CliquesDaoOndaVermelhaOuAzulSoComMostrarCliques()
        {
            Apoio.Rodar<CursorLuz>(f =>
            {
                // This is a live reference to the form's ripple list, so its Count can be polled
                // while clicks are processed.
                List<Ripple> ondas = Apoio.Campo<List<Ripple>>(f, "ripples");
                Apontar(f, 400, 400);

                // Each press is released in finally, so a failed check cannot leave a button held
                // for later steps or tests.
                Botao("mousedown 1");
                try { Centro(vermelho); Assert.Equal(Color.FromArgb(255, 60, 60), ondas[0].Cor); }
                finally { Botao("mouseup 1"); }
                // Waiting for an empty list makes ondas[0] after the next press refer to that
                // click's ripple.
                Apoio.Esperar(() => ondas.Count == 0);

                Botao("mousedown 3");
                try { Centro(azul); Assert.Equal(Color.FromArgb(40, 140, 255), ondas[0].Cor); }
                finally { Botao("mouseup 3"); }
                Apoio.Esperar(() => ondas.Count == 0);

                Apoio.Item(f, "Mostrar cliques").PerformClick();
                Assert.False(Apoio.Item(f, "Mostrar cliques").Checked);
                Assert.Contains("cliques=0", File.ReadAllText(ini));
                Botao("mousedown 1");
                try
                {
                    // The 200 ms pause gives a ripple time to appear if one were made; the centre
                    // must then still be plain yellow and the list empty.
                    DateTime depois = DateTime.Now.AddMilliseconds(200);
                    Apoio.Esperar(() => DateTime.Now > depois);
                    Centro(amarelo);
                    Assert.Empty(ondas);
                }
                finally { Botao("mouseup 1"); }
            });
        }

        [Fact]
        public void LigadoDuploCliqueEAtalhoEscondemEMostramOHalo()
        {
            Apoio.Rodar<CursorLuz>(f =>
            {
                Apontar(f, 400, 400);
                // Visible changes at once, but the pixel has to be polled until the yellow leaves
                // the screen.
                Apoio.Item(f, "Ligado").PerformClick();
                Assert.False(f.Visible);
                Assert.True(Apoio.Esperar(() => !Parecida(amarelo, Apoio.Tela(400, 400))));
                Assert.False(Apoio.Item(f, "Ligado").Checked);
                Assert.Equal("GALLEVIK Cursor Luz - desligado (Ctrl+Alt+L)", Apoio.Bandeja(f).Text);

                // The tray double click and the hotkey toggle the same state as the Ligado item,
                // including its check mark and the tray text.
                Apoio.DuploClique(f);
                Assert.True(f.Visible);
                Centro(amarelo);
                Assert.Equal("GALLEVIK Cursor Luz - ligado (Ctrl+Alt+L)", Apoio.Bandeja(f).Text);

                Apoio.Atalho(f);
                Assert.False(f.Visible);
                Assert.False(Apoio.Item(f, "Ligado").Checked);
            });
        }

        [Fact]
        public void CorDaLuzEIntensidadeVaoParaODesenho()
        {
            Apoio.Rodar<CursorLuz>(f =>
            {
                Apontar(f, 400, 400);
                // At Normal, Ciano draws (0,108,120), the saved (0,230,255) scaled by 120/255;
                // Forte scales it by 170/255 to about (0,153,170).
                Apoio.Item(f, "Ciano").PerformClick();
                Centro(Color.FromArgb(0, 108, 120));
                Assert.True(Apoio.Item(f, "Ciano").Checked);
                Assert.False(Apoio.Item(f, "Amarelo").Checked);

                Apoio.Item(f, "Forte").PerformClick();
                Centro(Color.FromArgb(0, 153, 170));
                Assert.True(Apoio.Item(f, "Forte").Checked);
                Assert.False(Apoio.Item(f, "Normal").Checked);
                // The keys must appear in this order, joined by a bare \n, with the colour saved
                // as its ToArgb integer.
                Assert.Contains("cor=" + Color.FromArgb(0, 230, 255).ToArgb() + "\nraio=34\nopacidade=170",
                    File.ReadAllText(ini));
            });
        }

        [Fact]
        public void TamanhoAumentaOAnelEAJanela()
        {
            Apoio.Rodar<CursorLuz>(f =>
            {
                Apontar(f, 400, 400);
                // Gigante saves raio=64 and makes the form 500 px; centred at (400,400), 400 -
                // 500/2 gives (150,150).
                Apoio.Item(f, "Gigante").PerformClick();
                Assert.Equal(new Size(500, 500), f.Size);
                Apontar(f, 400, 400);
                Assert.Equal(new Point(150, 150), f.Location);
                // O anel agora passa a 64 px do centro.
                Assert.True(Apoio.Esperar(() => Apoio.Tela(464, 400).R > 100), "anel em raio 64? " + Apoio.Tela(464, 400));
                Assert.True(Apoio.Item(f, "Gigante").Checked);
                Assert.False(Apoio.Item(f, "Medio").Checked);
                Assert.Contains("raio=64", File.ReadAllText(ini));
            });
        }

        [Fact]
        public void IniciarComOWindowsGravaEApagaORun()
        {
            Apoio.Rodar<CursorLuz>(f => Apoio.IniciarComOWindows(f, "GALLEVIK Cursor Luz"));
        }

        [Fact]
        public void EscolhasSobrevivemAoReinicioMenosOLigado()
        {
            Apoio.Rodar<CursorLuz>(f =>
            {
                Apoio.Item(f, "Rosa").PerformClick();
                Apoio.Item(f, "Enorme").PerformClick();
                Apoio.Item(f, "Suave").PerformClick();
                Apoio.Item(f, "Mostrar cliques").PerformClick();
                // Ligado is switched off before Sair, yet the reopened form starts on: colour,
                // size, strength and the click setting come back from the ini, but the on/off
                // state does not.
                Apoio.Item(f, "Ligado").PerformClick();
                Apoio.Item(f, "Sair").PerformClick();

                // A second instance opens inside the same test; Sair in finally closes it even
                // when a check fails.
                CursorLuz outro = Apoio.Abrir<CursorLuz>();
                try
                {
                    Assert.True(Apoio.Item(outro, "Rosa").Checked);
                    Assert.True(Apoio.Item(outro, "Enorme").Checked);
                    Assert.Equal(new Size(695, 695), outro.Size);
                    Assert.True(Apoio.Item(outro, "Suave").Checked);
                    Assert.False(Apoio.Item(outro, "Mostrar cliques").Checked);
                    Assert.True(Apoio.Item(outro, "Ligado").Checked);
                }
                finally { Apoio.Item(outro, "Sair").PerformClick(); }
            });
        }

        [Fact]
        public void ConfigPulaLinhasInvalidas()
        {
            Apoio.Rodar<CursorLuz>(() =>
            {
                // The ini is written before the form starts. Lines with no '=', a non-numeric
                // value, two '=' signs or an unexpected key are skipped. ' raio = 48 ' is accepted
                // after trimming, which gives Grande and a 380 px form, and cliques=0 turns clicks
                // off; Normal stays checked because no strength is given.
                Directory.CreateDirectory(Path.GetDirectoryName(ini));
                File.WriteAllLines(ini, new[] { "raio", "raio=grande", "raio=1=2", "brilho=3", " raio = 48 ", "cliques=0" });
            }, f =>
            {
                Assert.Equal(new Size(380, 380), f.Size);
                Assert.True(Apoio.Item(f, "Grande").Checked);
                Assert.True(Apoio.Item(f, "Normal").Checked);
                Assert.False(Apoio.Item(f, "Mostrar cliques").Checked);
            });
        }
    }
}
