/*
 * Runs a hidden tray application that replaces the system arrow cursor, and optionally the link
 * hand cursor, with cursor files embedded in the executable. On startup it extracts the cursor
 * files to a per-user folder, loads saved settings and builds the tray menu, then applies the
 * cursor. It applies the cursor with SetSystemCursor and falls back to writing HKCU\Control
 * Panel\Cursors. A small backup file records the registry values it overwrote, so that Restaurar
 * can undo the change on exit, on toggle, or at the next launch after a crash. Menu clicks and the
 * Ctrl+Alt+M hotkey change shared fields, save them and reapply.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GALLEVIK
{
    /// <summary>
    /// The form is never shown; it exists to own a window handle for hotkey messages and to hold
    /// the tray icon and menu state.
    /// </summary>
    internal class CursorMenino : Form
    {
        /// <summary>
        /// Win32 values for LoadImage, SetSystemCursor target ids, SystemParametersInfo and
        /// RegisterHotKey.
        /// </summary>
        private const uint IMAGE_CURSOR = 2, LR_LOADFROMFILE = 0x10;
        private const uint OCR_NORMAL = 32512, OCR_HAND = 32649, SPI_SETCURSORS = 0x57;
        private const int WM_HOTKEY = 0x312;
        private const uint MOD_ALT = 1, MOD_CONTROL = 2, MOD_NOREPEAT = 0x4000;

        /// <summary>
        /// Full paths under pasta, filled in by the constructor because they depend on the pasta
        /// field.
        /// </summary>
        private string arqConfig;
        private string arqAnimado;
        private string arqParado;
        private const string CHAVE_CURSORES = "Control Panel\\Cursors";
        /// <summary>
        /// Kept as fields so AtualizarMenu can refresh their check marks after any change.
        /// </summary>
        private ToolStripMenuItem itemLigar, itemAnimado, itemParado, itemLink, itemIniciar;
        private ToolStripMenuItem menuTam;
        private const string CHAVE_RUN = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadImage(IntPtr hInst, string name, uint type,
            int cx, int cy, uint flags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetSystemCursor(IntPtr hcur, uint id);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadCursorFromFile(string name);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SystemParametersInfo(uint action, uint param,
            IntPtr vparam, uint winIni);

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint mod, uint vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        private NotifyIcon tray = new NotifyIcon();
        /// <summary>
        /// ligado is not persisted, so every launch starts switched on; the other three settings
        /// come from arqConfig.
        /// </summary>
        private bool ligado = true;
        private bool animado = true;
        private bool tambemLink = true;
        /// <summary>
        /// Cursor width and height in pixels; the menu offers 48, 64, 96 and 128.
        /// </summary>
        private int tamanho = 64;
        private string pasta = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALLEVIK");
        /// <summary>
        /// Collects failure text from each attempt within one Aplicar call, for the warning
        /// balloon.
        /// </summary>
        private string ultimoErro = string.Empty;

        /// <summary>
        /// The order matters: the files must exist before Aplicar loads them, the settings must be
        /// loaded before the menu shows check marks, and the tray must be visible before Aplicar
        /// can show a failure balloon.
        /// </summary>
        public CursorMenino()
        {
            this.Text = "GALLEVIK Cursor Menino";
            this.ShowInTaskbar = false;
            arqConfig = Path.Combine(pasta, "CursorMenino.ini");
            arqAnimado = Path.Combine(pasta, "menino_animado.ani");
            arqParado = Path.Combine(pasta, "menino_parado.cur");

            ExtrairArquivos();
            CarregarConfig();
            MontarBandeja();
            // Se restou alteracao de uma execucao anterior (queda, suspensao),
            // volta o cursor original antes de aplicar de novo.
            if (LerConfigExtra("origArrow") != null) Restaurar();
            if (ligado) Aplicar();
        }

        /// <summary>
        /// Application.Run makes the form visible; the first call creates the handle (needed for
        /// the hotkey) and forces the form to stay hidden.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (!this.IsHandleCreated) { this.CreateHandle(); value = false; }
            base.SetVisibleCore(value);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Ctrl+Alt+M liga/desliga.
            RegisterHotKey(this.Handle, 1, MOD_NOREPEAT | MOD_CONTROL | MOD_ALT, 'M');
        }

        protected override void WndProc(ref Message m)
        {
            // Only one hotkey id is registered, so any WM_HOTKEY toggles the cursor.
            if (m.Msg == WM_HOTKEY) Alternar();
            base.WndProc(ref m);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Restaurar runs before the tray is hidden, so the normal cursor returns before the
            // icon disappears.
            UnregisterHotKey(this.Handle, 1);
            Restaurar();
            tray.Visible = false;
            base.OnFormClosed(e);
        }

        /// <summary>
        /// A failure here is only reported; startup continues, and Aplicar will then report its own
        /// failure through the balloon.
        /// </summary>
        private void ExtrairArquivos()
        {
            try
            {
                Directory.CreateDirectory(pasta);
                Extrair("menino_animado.ani", arqAnimado);
                Extrair("menino_parado.cur", arqParado);
            }
            catch (Exception erro)
            {
                MessageBox.Show("Nao consegui preparar os arquivos do cursor:\n" + erro.Message,
                    "GALLEVIK Cursor Menino");
            }
        }

        private void Extrair(string recurso, string destino)
        {
            using (Stream orig = System.Reflection.Assembly.GetExecutingAssembly()
                                     .GetManifestResourceStream(recurso))
            {
                // GetManifestResourceStream returns null for an unknown name, which is turned into
                // an exception so that ExtrairArquivos reports it.
                if (orig == null) throw new Exception("Recurso ausente: " + recurso);
                byte[] dados = new byte[orig.Length];
                int lidos = 0;
                while (lidos < dados.Length)
                    lidos += orig.Read(dados, lidos, dados.Length - lidos);
                // So reescreve se mudou (evita falha se estiver aberto).
                if (File.Exists(destino) && new FileInfo(destino).Length == dados.Length) return;
                File.WriteAllBytes(destino, dados);
            }
        }

        /// <summary>
        /// Example: with animado on, if the .ani fails then ok is false, arqLink becomes arqParado
        /// and the arrow is retried with the .cur; if that succeeds, the hand also gets the .cur.
        /// If both fail, the registry path is tried with the animated file.
        /// </summary>
        private void Aplicar()
        {
            ultimoErro = string.Empty;
            string arq = animado ? arqAnimado : arqParado;
            bool ok = TrocarCursor(arq, OCR_NORMAL);
            // arqLink is chosen before the retry, so it holds the file that actually loaded, or
            // the still cursor if the first attempt failed.
            string arqLink = ok ? arq : arqParado;
            if (!ok && animado) // Windows antigo: tenta o cursor parado
                ok = TrocarCursor(arqParado, OCR_NORMAL);
            // The link cursor is replaced only when the arrow succeeded, with the file that worked
            // for the arrow, and its own failure does not change ok.
            if (ok && tambemLink) TrocarCursor(arqLink, OCR_HAND);

            // Caminho alternativo: registro + aviso as aplicacoes.
            if (!ok) ok = AplicarViaRegistro(arq);

            if (!ok)
                tray.ShowBalloonTip(6000, "GALLEVIK Cursor Menino",
                    "Nao foi possivel trocar o cursor.\n" + ultimoErro, ToolTipIcon.Warning);
        }

        private bool TrocarCursor(string arq, uint id)
        {
            // The same tamanho is used for width and height, for example 96 gives a 96x96 cursor.
            IntPtr cur = LoadImage(IntPtr.Zero, arq, IMAGE_CURSOR,
                               tamanho, tamanho, LR_LOADFROMFILE);
            if (cur == IntPtr.Zero)
            {
                ultimoErro += "LoadImage " + Path.GetFileName(arq) + " erro " +
                              Marshal.GetLastWin32Error() + ". ";
                // The fallback does not take tamanho, so the cursor keeps the size stored in the
                // file.
                cur = LoadCursorFromFile(arq);
            }
            if (cur == IntPtr.Zero)
            {
                ultimoErro += "LoadCursorFromFile erro " + Marshal.GetLastWin32Error() + ". ";
                return false;
            }
            // On failure the loaded handle is left unused; each error message appends to
            // ultimoErro rather than replacing it.
            if (!SetSystemCursor(cur, id))
            {
                ultimoErro += "SetSystemCursor erro " + Marshal.GetLastWin32Error() + ". ";
                return false;
            }
            return true;
        }

        // Caminho alternativo via registro: grava os caminhos em
        // HKCU\Control Panel\Cursors e avisa as aplicacoes com
        // SystemParametersInfo(SPI_SETCURSORS). Guarda os valores
        // originais para restaurar ao sair.
        private bool AplicarViaRegistro(string arq)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(CHAVE_CURSORES))
                {
                    // The originals are saved only while no backup exists, so a second application
                    // never records this program's own paths as the originals.
                    if (LerConfigExtra("origArrow") == null)
                    {
                        // Primeira aplicacao: guarda os valores atuais (mesmo
                        // vazios).
                        GravarConfigExtra("origArrow", Convert.ToString(k.GetValue("Arrow", string.Empty)));
                        GravarConfigExtra("origHand", Convert.ToString(k.GetValue("Hand", string.Empty)));
                        object bs = k.GetValue("CursorBaseSize");
                        GravarConfigExtra("origBase", bs == null ? string.Empty : bs.ToString());
                    }
                    // Hand is written only when tambemLink is set, and CursorBaseSize is always
                    // set to tamanho as a DWORD.
                    k.SetValue("Arrow", arq);
                    if (tambemLink) k.SetValue("Hand", arq);
                    k.SetValue("CursorBaseSize", tamanho, RegistryValueKind.DWord);
                }
                // The result of the registry path is the success of this notification; a failed
                // write is caught and returns false.
                bool avisou = SystemParametersInfo(SPI_SETCURSORS, 0, IntPtr.Zero, 3);
                if (!avisou) ultimoErro += "Registro: SPI erro " + Marshal.GetLastWin32Error() + ". ";
                return avisou;
            }
            catch (Exception erro)
            {
                ultimoErro += "Registro: " + erro.Message;
                return false;
            }
        }

        /// <summary>
        /// With no backup, the flag 0 makes SystemParametersInfo reload the cursors from the
        /// current registry settings, which undoes earlier SetSystemCursor calls. With a backup,
        /// the registry is rewritten first and the change is also announced.
        /// </summary>
        private void Restaurar()
        {
            // Se assumiu o cursor via registro, restaura os valores originais
            // (apagando so os valores que nao existiam antes) e avisa as aplicacoes.
            string orig = LerConfigExtra("origArrow");
            if (orig != null)
            {
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(CHAVE_CURSORES))
                    {
                        k.SetValue("Arrow", orig);
                        k.SetValue("Hand", LerConfigExtra("origHand") ?? string.Empty);
                        string bs = LerConfigExtra("origBase");
                        int bsOrig;
                        // Example: an empty origBase means CursorBaseSize did not exist before, so
                        // it is deleted; "48" is written back as the DWORD 48.
                        if (!string.IsNullOrEmpty(bs) && int.TryParse(bs, out bsOrig))
                            k.SetValue("CursorBaseSize", bsOrig, RegistryValueKind.DWord);
                        else
                            k.DeleteValue("CursorBaseSize", false);
                    }
                }
                catch { }
                // The backup is deleted even if the registry restore threw, so a failed restore is
                // not retried.
                ApagarConfigExtra();
            }
            SystemParametersInfo(SPI_SETCURSORS, 0, IntPtr.Zero, orig != null ? 3u : 0u);
        }

        /// <summary>
        /// A file separate from arqConfig; its origArrow line is what marks a registry change that
        /// still has to be undone.
        /// </summary>
        private string ArqExtra
        {
            get { return Path.Combine(pasta, "CursorMenino_original.ini"); }
        }

        /// <summary>
        /// Returns the value after the first '=' for the first line whose key matches, or null if
        /// the file, the key or the read is missing. An empty value is returned as "", which
        /// differs from null.
        /// </summary>
        private string LerConfigExtra(string chave)
        {
            try
            {
                if (!File.Exists(ArqExtra)) return null;
                foreach (string l in File.ReadAllLines(ArqExtra))
                {
                    int i = l.IndexOf('=');
                    if (i > 0 && l.Substring(0, i) == chave) return l.Substring(i + 1);
                }
            }
            catch { }
            return null;
        }

        private void GravarConfigExtra(string chave, string valor)
        {
            // There is no try here, so I/O errors reach the catch in AplicarViaRegistro.
            Directory.CreateDirectory(pasta);
            // Keys are appended, not replaced, and LerConfigExtra reads the first occurrence, so a
            // repeated key never overrides an earlier one.
            File.AppendAllText(ArqExtra, chave + "=" + valor + Environment.NewLine);
        }

        private void ApagarConfigExtra()
        {
            try { File.Delete(ArqExtra); } catch { }
        }

        /// <summary>
        /// The settings are saved before anything else, so a change made while switched off still
        /// persists. Restaurar runs before Aplicar so that a registry-path change is undone before
        /// the new size or file is applied.
        /// </summary>
        private void Reaplicar()
        {
            SalvarConfig();
            if (!ligado) { AtualizarMenu(); return; }
            Restaurar();
            Aplicar();
            AtualizarMenu();
        }

        /// <summary>
        /// Unlike Reaplicar, this saves after acting; ligado itself is not written by SalvarConfig.
        /// </summary>
        private void Alternar()
        {
            ligado = !ligado;
            if (ligado) Aplicar(); else Restaurar();
            SalvarConfig();
            AtualizarMenu();
        }

        private void MontarBandeja()
        {
            // If extracting the executable's icon throws, the generic application icon is used
            // instead.
            try { tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { tray.Icon = SystemIcons.Application; }

            ContextMenuStrip menu = new ContextMenuStrip();

            ToolStripMenuItem titulo = new ToolStripMenuItem("GALLEVIK Cursor Menino  -  Prof. Bruno");
            titulo.Enabled = false;
            menu.Items.Add(titulo);
            menu.Items.Add(new ToolStripSeparator());

            itemLigar = new ToolStripMenuItem("Ligado   (Ctrl+Alt+M)", null,
                (object s, EventArgs ev) => { Alternar(); });
            menu.Items.Add(itemLigar);

            itemAnimado = new ToolStripMenuItem("Animado (luz e brilhos)", null,
                (object s, EventArgs ev) => { animado = true; Reaplicar(); });
            itemParado = new ToolStripMenuItem("Parado", null,
                (object s, EventArgs ev) => { animado = false; Reaplicar(); });
            menu.Items.Add(itemAnimado);
            menu.Items.Add(itemParado);

            // The sizes are 48 (Normal), 64 (Grande), 96 (Muito grande) and 128 (Gigante); AddTam
            // needs menuTam to exist first.
            menuTam = new ToolStripMenuItem("Tamanho");
            AddTam("Normal", 48);
            AddTam("Grande", 64);
            AddTam("Muito grande", 96);
            AddTam("Gigante", 128);
            menu.Items.Add(menuTam);

            itemLink = new ToolStripMenuItem("Usar tambem nos links (maozinha)", null,
                (object s, EventArgs ev) => { tambemLink = !tambemLink; Reaplicar(); });
            menu.Items.Add(itemLink);

            itemIniciar = new ToolStripMenuItem("Iniciar com o Windows", null,
                (object s, EventArgs ev) => { DefinirInicio(!IniciaComWindows()); AtualizarMenu(); });
            menu.Items.Add(itemIniciar);

            menu.Items.Add(new ToolStripSeparator());
            // Closing the form leads to OnFormClosed, which restores the cursor; Application.Run
            // then returns.
            menu.Items.Add(new ToolStripMenuItem("Sair (volta o cursor normal)", null,
                (object s, EventArgs ev) => { this.Close(); }));

            tray.ContextMenuStrip = menu;
            tray.DoubleClick += (object s, EventArgs ev) => { Alternar(); };
            tray.Visible = true;
            AtualizarMenu();
        }

        private void AddTam(string nome, int px)
        {
            ToolStripMenuItem it = new ToolStripMenuItem(nome, null,
                (object s, EventArgs ev) => { tamanho = px; Reaplicar(); });
            // The Tag holds the pixel size so that AtualizarMenu can check the item matching
            // tamanho; px is captured by the click handler.
            it.Tag = px;
            menuTam.DropDownItems.Add(it);
        }

        private void AtualizarMenu()
        {
            itemLigar.Checked = ligado;
            itemAnimado.Checked = animado;
            itemParado.Checked = !animado;
            itemLink.Checked = tambemLink;
            itemIniciar.Checked = IniciaComWindows();
            // If the config holds a size not in the menu, for example 80, no size item is checked.
            foreach (ToolStripMenuItem it in menuTam.DropDownItems)
                it.Checked = ((int)it.Tag == tamanho);
            tray.Text = ligado ? "GALLEVIK Cursor Menino - ligado (Ctrl+Alt+M)"
                               : "GALLEVIK Cursor Menino - desligado (Ctrl+Alt+M)";
        }

        private bool IniciaComWindows()
        {
            try
            {
                // OpenSubKey returns null when the Run key does not exist, which counts as not
                // starting with Windows.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(CHAVE_RUN))
                    return k != null && k.GetValue("GALLEVIK Cursor Menino") != null;
            }
            catch { return false; }
        }

        private void DefinirInicio(bool ativar)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(CHAVE_RUN))
                {
                    if (ativar)
                        k.SetValue("GALLEVIK Cursor Menino", "\"" + Application.ExecutablePath + "\"");
                    else
                        k.DeleteValue("GALLEVIK Cursor Menino", false);
                }
            }
            catch { }
        }

        private void CarregarConfig()
        {
            try
            {
                if (!File.Exists(arqConfig)) return;
                foreach (string l in File.ReadAllLines(arqConfig))
                {
                    // Only lines with exactly one '=' and an integer value are used; for example
                    // "tamanho=96" sets 96, and "animado=yes" is skipped.
                    string[] p = l.Split('=');
                    if (p.Length != 2) continue;
                    int v;
                    if (!int.TryParse(p[1].Trim(), out v)) continue;
                    switch (p[0].Trim())
                    {
                        case "animado": animado = (v != 0); break;
                        case "tamanho": tamanho = v; break;
                        case "link": tambemLink = (v != 0); break;
                    }
                }
            }
            catch { }
        }

        private void SalvarConfig()
        {
            try
            {
                Directory.CreateDirectory(pasta);
                // The whole file is rewritten each time with the three persisted settings.
                File.WriteAllLines(arqConfig, new string[] {
                    "animado=" + (animado ? 1 : 0),
                    "tamanho=" + tamanho,
                    "link=" + (tambemLink ? 1 : 0) });
            }
            catch { }
        }

        [STAThread]
        private static void Main()
        {
            bool criado;
            // Only the instance that creates the named mutex continues; a second launch sees
            // criado false, shows a notice and exits.
            using (Mutex unico = new Mutex(true, "GALLEVIK_CursorMenino_Unico", out criado))
            {
                if (!criado)
                {
                    MessageBox.Show("O GALLEVIK Cursor Menino ja esta aberto.\n" +
                        "Procure o icone perto do relogio.",
                        "GALLEVIK Cursor Menino", MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }
                // Any exception from the DPI call is ignored, and startup continues.
                try { SetProcessDPIAware(); } catch { }
                Application.EnableVisualStyles();
                Application.Run(new CursorMenino());
            }
        }
    }
}
