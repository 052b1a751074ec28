/*
 * Tests CursorMenino, which swaps the system arrow and link-hand pointers for an animated or
 * static cursor. The cursor files are extracted into the GALLEVIK folder under local application
 * data. Most checks read the text from Apoio.Saida, whose SetSystemCursor lines give the cursor
 * id, file and size, and the registry values under Control Panel\Cursors. When loading a cursor
 * through the API fails, the app writes those registry values instead. It keeps the previous
 * values in CursorMenino_original.ini and puts them back on switch-off, on Sair and at the next
 * start.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace GALLEVIK
{
    public class CursorMeninoTestes
    {
        private const string CURSORES = @"Control Panel\Cursors";
        private static readonly string pasta = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALLEVIK");
        /// <summary>
        /// These full paths are compared with SetSystemCursor lines and registry values, while the
        /// failure balloon names only the bare file names.
        /// </summary>
        private static readonly string animado = Arq("menino_animado.ani"), parado = Arq("menino_parado.cur");

        private static string Arq(string nome)
        {
            return Path.Combine(pasta, nome);
        }

        private static string Ini()
        {
            return File.ReadAllText(Arq("CursorMenino.ini"));
        }

        // Do mesmo tamanho do recurso, para o Extrair nao regravar, mas sem ser cursor.
        private static void CursoresEstragados()
        {
            // Each placeholder is zero-filled and as long as the embedded resource of the same
            // name.
            Directory.CreateDirectory(pasta);
            foreach (string nome in new[] { "menino_animado.ani", "menino_parado.cur" })
                File.WriteAllBytes(Arq(nome), new byte[typeof(CursorMenino).Assembly.GetManifestResourceStream(nome).Length]);
        }

        [Fact]
        public void MainExtraiOsCursoresAplicaEMontaABandejaESairDevolveOPonteiro()
        {
            CursorMenino f;
            // As in the halo tests, the checks run on the form's thread, and Sair in finally lets
            // the Main thread end within the Join timeout.
            Thread t = Apoio.RodarMain(out f);
            f.Invoke((Action)(() =>
            {
                try
                {
                    Assert.True(Apoio.Bandeja(f).Visible);
                    Assert.True(Apoio.Item(f, "Ligado").Checked);
                    Assert.True(Apoio.Item(f, "Grande").Checked);
                }
                finally { Apoio.Item(f, "Sair").PerformClick(); }
            }));
            Assert.True(t.Join(10000));
            Assert.False(Apoio.Bandeja(f).Visible);
            string saida = Apoio.Saida();
            // 32512 is the normal arrow and 32649 the link hand; by default both get the animated
            // file at Grande, 64x64.
            Assert.Contains("SetSystemCursor 32512: " + animado + " 64x64", saida);
            Assert.Contains("SetSystemCursor 32649: " + animado + " 64x64", saida);
            Assert.Matches(@"RegisterHotKey 1 \(janela 0x\w+\): mod 0x4003 tecla M", saida);
            // The \n in the pattern requires the hotkey release to be followed directly by
            // SPI_SETCURSORS 0, which reloads the system's own cursors on exit.
            Assert.Matches(@"UnregisterHotKey 1 \(janela 0x\w+\): tecla M\nSystemParametersInfo SPI_SETCURSORS 0", saida);
            // The extracted files must start with the RIFF header of an animated cursor and the
            // header of a static cursor file, so the real resources were written.
            Assert.Equal("RIFF", new string(File.ReadAllText(animado).Take(4).ToArray()));
            Assert.Equal(new byte[] { 0, 0, 2, 0, 1, 0 }, File.ReadAllBytes(parado).Take(6).ToArray());
        }

        [Fact]
        public void LigadoDuploCliqueEAtalhoDesligamEReligam()
        {
            Apoio.Rodar<CursorMenino>(f =>
            {
                // Switching off must restore the system cursors, and switching back on by double
                // click reapplies the animated arrow.
                Apoio.Item(f, "Ligado").PerformClick();
                Assert.Contains("SystemParametersInfo SPI_SETCURSORS 0", Apoio.Saida());
                Assert.False(Apoio.Item(f, "Ligado").Checked);
                Assert.Equal("GALLEVIK Cursor Menino - desligado (Ctrl+Alt+M)", Apoio.Bandeja(f).Text);

                Apoio.DuploClique(f);
                Assert.Contains("SetSystemCursor 32512: " + animado, Apoio.Saida());
                Assert.Equal("GALLEVIK Cursor Menino - ligado (Ctrl+Alt+M)", Apoio.Bandeja(f).Text);

                Apoio.Atalho(f);
                Assert.Contains("SystemParametersInfo SPI_SETCURSORS 0", Apoio.Saida());
                Assert.False(Apoio.Item(f, "Ligado").Checked);
            });
        }

        [Fact]
        public void ParadoEAnimadoAplicamSeuArquivo()
        {
            Apoio.Rodar<CursorMenino>(f =>
            {
                // Each choice reapplies 32512 with its own file at the current 64x64 and saves
                // animado=0 or animado=1.
                Apoio.Item(f, "Parado").PerformClick();
                Assert.Contains("SetSystemCursor 32512: " + parado + " 64x64", Apoio.Saida());
                Assert.True(Apoio.Item(f, "Parado").Checked);
                Assert.False(Apoio.Item(f, "Animado").Checked);
                Assert.Contains("animado=0", Ini());

                Apoio.Item(f, "Animado").PerformClick();
                Assert.Contains("SetSystemCursor 32512: " + animado + " 64x64", Apoio.Saida());
                Assert.Contains("animado=1", Ini());
            });
        }

        [Fact]
        public void TamanhoAplicaNoTamanhoEscolhido()
        {
            Apoio.Rodar<CursorMenino>(f =>
            {
                // Gigante reapplies the cursor at 128x128 and saves tamanho=128.
                Apoio.Item(f, "Gigante").PerformClick();
                Assert.Contains("SetSystemCursor 32512: " + animado + " 128x128", Apoio.Saida());
                Assert.True(Apoio.Item(f, "Gigante").Checked);
                Assert.False(Apoio.Item(f, "Grande").Checked);
                Assert.Contains("tamanho=128", Ini());
            });
        }

        [Fact]
        public void LinksLevamOuDeixamAMaozinha()
        {
            Apoio.Rodar<CursorMenino>(f =>
            {
                // Reading once and discarding the text leaves the next read holding only what the
                // click produced; otherwise the hand set at start would break the DoesNotContain
                // check.
                Apoio.Saida();
                Apoio.Item(f, "Usar tambem nos links").PerformClick();
                string saida = Apoio.Saida();
                // Turning links off still reapplies the arrow but leaves the hand alone; turning
                // them back on sets the hand to the animated file again.
                Assert.Contains("SetSystemCursor 32512", saida);
                Assert.DoesNotContain("SetSystemCursor 32649", saida);
                Assert.False(Apoio.Item(f, "Usar tambem nos links").Checked);
                Assert.Contains("link=0", Ini());

                Apoio.Item(f, "Usar tambem nos links").PerformClick();
                Assert.Contains("SetSystemCursor 32649: " + animado, Apoio.Saida());
            });
        }

        [Fact]
        public void IniciarComOWindowsGravaEApagaORun()
        {
            Apoio.Rodar<CursorMenino>(f => Apoio.IniciarComOWindows(f, "GALLEVIK Cursor Menino"));
        }

        [Fact]
        public void SemCursorPelaApiUsaORegistroEDevolveOsOriginais()
        {
            Apoio.Rodar<CursorMenino>(() =>
            {
                // The corrupt files make both LoadImage and LoadCursorFromFile fail, forcing the
                // registry path. Arrow and a 32 px base size are seeded, and Hand is left absent.
                CursoresEstragados();
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(CURSORES))
                {
                    k.SetValue("Arrow", "seta.cur");
                    k.SetValue("CursorBaseSize", 32, RegistryValueKind.DWord);
                }
            }, f =>
            {
                string saida = Apoio.Saida();
                Assert.Contains("LoadImage " + animado + ": nao e um cursor", saida);
                Assert.Contains("LoadCursorFromFile " + parado + ": nao e um cursor", saida);
                // 3 is SPIF_UPDATEINIFILE | SPIF_SENDCHANGE. The registry now points Arrow and
                // Hand at the animated file with base size 64. The backup keeps the old values one
                // per line, and the empty origHand stands for the absent Hand.
                Assert.Contains("SystemParametersInfo SPI_SETCURSORS 3", saida);
                Assert.Equal(animado, Apoio.Valor(CURSORES, "Arrow"));
                Assert.Equal(animado, Apoio.Valor(CURSORES, "Hand"));
                Assert.Equal(64, Apoio.Valor(CURSORES, "CursorBaseSize"));
                Assert.Equal(new[] { "origArrow=seta.cur", "origHand=", "origBase=32" },
                    File.ReadAllLines(Arq("CursorMenino_original.ini")));

                // Desligar devolve os originais; religar os guarda de novo, e o Sair devolve.
                Apoio.Item(f, "Ligado").PerformClick();
                // After switching off, the seeded values are back and the backup is deleted;
                // switching on writes the registry and the backup again.
                Assert.Equal("seta.cur", Apoio.Valor(CURSORES, "Arrow"));
                Assert.Equal(32, Apoio.Valor(CURSORES, "CursorBaseSize"));
                Assert.False(File.Exists(Arq("CursorMenino_original.ini")));
                Apoio.Item(f, "Ligado").PerformClick();
                Assert.Equal(animado, Apoio.Valor(CURSORES, "Arrow"));
            });
            // Once Rodar returns, Arrow is seta.cur again, and Hand, absent at the start, is left
            // as an empty string.
            Assert.Equal("seta.cur", Apoio.Valor(CURSORES, "Arrow"));
            Assert.Equal("", Apoio.Valor(CURSORES, "Hand"));
            Assert.False(File.Exists(Arq("CursorMenino_original.ini")));
        }

        [Fact]
        public void InicioDevolveOQueUmaExecucaoAnteriorDeixouNoRegistro()
        {
            Apoio.Rodar<CursorMenino>(() =>
            {
                // This sets up a previous run that ended without restoring: the registry still
                // points at the app's cursor and a backup file remains.
                Directory.CreateDirectory(pasta);
                // Sem origHand e com origBase vazio: os valores nao existiam antes.
                File.WriteAllLines(Arq("CursorMenino_original.ini"), new[] { "origArrow=seta.cur", "origBase=" });
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(CURSORES))
                {
                    k.SetValue("Arrow", animado);
                    k.SetValue("Hand", animado);
                    k.SetValue("CursorBaseSize", 64, RegistryValueKind.DWord);
                }
            }, f =>
            {
                // At start the backup is applied and deleted. origArrow restores Arrow, the
                // missing origHand leaves Hand empty, and the empty origBase removes
                // CursorBaseSize, which Valor reports as null.
                Assert.Equal("seta.cur", Apoio.Valor(CURSORES, "Arrow"));
                Assert.Equal("", Apoio.Valor(CURSORES, "Hand"));
                Assert.Null(Apoio.Valor(CURSORES, "CursorBaseSize"));
                Assert.False(File.Exists(Arq("CursorMenino_original.ini")));
                string saida = Apoio.Saida();
                // The restore's SPI_SETCURSORS 3 must come before the new arrow is set, so startup
                // undoes the leftovers before applying its own cursor.
                Assert.True(saida.IndexOf("SPI_SETCURSORS 3") < saida.IndexOf("SetSystemCursor 32512"));
            });
        }

        [Fact]
        public void AvisaQuandoApiERegistroFalham()
        {
            Apoio.Rodar<CursorMenino>(() =>
            {
                // With corrupt files and a plain file where the registry keeps the control panel
                // key, every API attempt and the registry write fail.
                CursoresEstragados();
                // Um arquivo no lugar da chave "Control Panel": o registro nao consegue grava-la.
                File.WriteAllText(Path.Combine(Apoio.Casa, ".mono/registry/CurrentUser/control panel"), "");
            }, f =>
            {
                // The warning is the last open form whose type is named BalloonWindow. It lists
                // two failed calls per cursor file, each with error 13, then 'Registro: ', and
                // StartsWith leaves the registry error text unchecked. Closing it keeps it out of
                // later tests.
                Form aviso = Application.OpenForms.Cast<Form>().Last(a => a.GetType().Name == "BalloonWindow");
                Assert.StartsWith("Nao foi possivel trocar o cursor.\nLoadImage menino_animado.ani erro 13. " +
                    "LoadCursorFromFile erro 13. LoadImage menino_parado.cur erro 13. LoadCursorFromFile erro 13. Registro: ",
                    aviso.Text);
                aviso.Close();
            });
        }

        [Fact]
        public void EscolhasSobrevivemAoReinicioMenosOLigado()
        {
            Apoio.Rodar<CursorMenino>(f =>
            {
                Apoio.Item(f, "Parado").PerformClick();
                Apoio.Item(f, "Muito grande").PerformClick();
                Apoio.Item(f, "Usar tambem nos links").PerformClick();
                Apoio.Item(f, "Ligado").PerformClick();
                Apoio.Item(f, "Sair").PerformClick();
                // Discarding the text after Sair leaves the next read holding only the reopened
                // instance's start-up calls.
                Apoio.Saida();

                CursorMenino outro = Apoio.Abrir<CursorMenino>();
                try
                {
                    // The reopened instance applies the saved static file at Muito grande, 96x96,
                    // and starts switched on although it was off at Sair.
                    Assert.Contains("SetSystemCursor 32512: " + parado + " 96x96", Apoio.Saida());
                    Assert.True(Apoio.Item(outro, "Parado").Checked);
                    Assert.True(Apoio.Item(outro, "Muito grande").Checked);
                    Assert.False(Apoio.Item(outro, "Usar tambem nos links").Checked);
                    Assert.True(Apoio.Item(outro, "Ligado").Checked);
                }
                finally { Apoio.Item(outro, "Sair").PerformClick(); }
            });
        }

        [Fact]
        public void ConfigPulaLinhasInvalidas()
        {
            Apoio.Rodar<CursorMenino>(() =>
            {
                Directory.CreateDirectory(pasta);
                // Invalid lines are skipped, and ' tamanho = 96 ' is accepted after trimming,
                // which gives Muito grande at 96x96. animado=0=1 is ignored so Animado stays on,
                // and link=0 turns the links off.
                File.WriteAllLines(Arq("CursorMenino.ini"),
                    new[] { "tamanho", "tamanho=grande", "animado=0=1", "cor=5", " tamanho = 96 ", "link=0" });
            }, f =>
            {
                Assert.Contains("SetSystemCursor 32512: " + animado + " 96x96", Apoio.Saida());
                Assert.True(Apoio.Item(f, "Muito grande").Checked);
                Assert.True(Apoio.Item(f, "Animado").Checked);
                Assert.False(Apoio.Item(f, "Usar tambem nos links").Checked);
            });
        }
    }
}
