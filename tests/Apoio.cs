using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// Os programas dividem o registro, as pastas e o display: um teste de cada vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GALLEVIK
{
    // Apoio dos testes: abre cada programa como o Application.Run o abre, mexe nele pelo proprio
    // menu da bandeja, e le o que ele entregou ao substituto do Windows (linhas em stderr).
    internal static class Apoio
    {
        public const string CHAVE_RUN = @"Software\Microsoft\Windows\CurrentVersion\Run";
        public static readonly string Casa = Environment.GetEnvironmentVariable("HOME");
        private static readonly string log = Path.Combine(Casa, "substituto.log");
        private static long lido;

        [DllImport("libc")] private static extern int open(string caminho, int flags, int modo);
        [DllImport("libc")] private static extern int dup2(int de, int para);

        static Apoio()
        {
            // O registro do Mono fica em $HOME/.mono/registry: nada de tocar o do usuario.
            if (!Casa.StartsWith(Path.GetTempPath()))
                throw new InvalidOperationException("Rode os testes com -e HOME=$(mktemp -d)");
            dup2(open(log, 0x641 /* O_WRONLY|O_CREAT|O_APPEND|O_TRUNC */, 420), 2);
        }

        /// <summary>O que o substituto do Windows escreveu desde a ultima leitura; sem consumir, so espia.</summary>
        public static string Saida(bool consumir = true)
        {
            using (FileStream fs = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fs.Seek(lido, SeekOrigin.Begin);
                string texto = new StreamReader(fs).ReadToEnd();
                if (consumir) lido = fs.Position;
                return texto;
            }
        }

        public static void Limpar()
        {
            foreach (Environment.SpecialFolder p in new[] {
                Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData })
            {
                string pasta = Path.Combine(Environment.GetFolderPath(p), "GALLEVIK");
                if (Directory.Exists(pasta)) Directory.Delete(pasta, true);
            }
            string bloqueio = Path.Combine(Casa, ".mono/registry/CurrentUser/control panel");
            if (File.Exists(bloqueio)) File.Delete(bloqueio);
            Registry.CurrentUser.DeleteSubKeyTree("Control Panel", false);
            Registry.CurrentUser.DeleteSubKeyTree(CHAVE_RUN, false);
        }

        /// <summary>
        /// Roda o teste numa thread propria (a fila de mensagens do form e dela): estado limpo,
        /// antes(), o form criado e mostrado, o teste, e no fim o "Sair" do menu.
        /// </summary>
        public static void Rodar<T>(Action antes, Action<T> teste) where T : Form, new()
        {
            Exception erro = null;
            Thread t = new Thread(() =>
            {
                try
                {
                    Limpar();
                    if (antes != null) antes();
                    Saida();
                    T f = Abrir<T>();
                    try { teste(f); }
                    finally { if (!f.IsDisposed) Item(f, "Sair").PerformClick(); }
                }
                catch (Exception e) { erro = e; }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            if (erro != null) ExceptionDispatchInfo.Capture(erro).Throw();
        }

        public static void Rodar<T>(Action<T> teste) where T : Form, new()
        {
            Rodar(null, teste);
        }

        /// <summary>Como o Application.Run: cria o form e o mostra.</summary>
        public static T Abrir<T>() where T : Form, new()
        {
            T f = new T();
            f.Show();
            return f;
        }

        /// <summary>
        /// Roda o Main do programa numa thread e devolve o form, achado pela janela que ele
        /// entregou ao RegisterHotKey.
        /// </summary>
        public static Thread RodarMain<T>(out T form) where T : Form
        {
            Limpar();
            Saida();
            Thread t = new Thread(() => typeof(T).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
            t.IsBackground = true;   // um Main que nao sai nao prende o processo de teste
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            Match janela = Match.Empty;
            for (int i = 0; i < 300 && !janela.Success; i++)
            {
                Thread.Sleep(50);
                janela = Regex.Match(Saida(false), @"RegisterHotKey 1 \(janela 0x([0-9a-f]+)\)");
            }
            form = (T)Control.FromHandle((IntPtr)Convert.ToInt64(janela.Groups[1].Value, 16));
            return t;
        }

        public static TCampo Campo<TCampo>(object o, string nome)
        {
            return (TCampo)o.GetType().GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static NotifyIcon Bandeja(Form f)
        {
            return Campo<NotifyIcon>(f, "tray");
        }

        /// <summary>O item do menu da bandeja (ou de um submenu) cujo texto comeca assim.</summary>
        public static ToolStripMenuItem Item(Form f, string texto)
        {
            return Itens(Bandeja(f).ContextMenuStrip.Items).First(i => i.Text.StartsWith(texto));
        }

        private static IEnumerable<ToolStripMenuItem> Itens(ToolStripItemCollection itens)
        {
            return itens.OfType<ToolStripMenuItem>().SelectMany(i => new[] { i }.Concat(Itens(i.DropDownItems)));
        }

        public static void DuploClique(Form f)
        {
            typeof(NotifyIcon).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Bandeja(f), new object[] { EventArgs.Empty });
        }

        /// <summary>O WM_HOTKEY que o Windows mandaria pelo Ctrl+Alt+tecla.</summary>
        public static void Atalho(Form f)
        {
            Message m = Message.Create(f.Handle, 0x312, (IntPtr)1, IntPtr.Zero);
            f.GetType().GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { m });
        }

        /// <summary>O item "Iniciar com o Windows" grava o valor Run com o exe, e apaga no segundo clique.</summary>
        public static void IniciarComOWindows(Form f, string nome)
        {
            Item(f, "Iniciar com o Windows").PerformClick();
            Assert.Equal("\"" + Application.ExecutablePath + "\"", Valor(CHAVE_RUN, nome));
            Assert.True(Item(f, "Iniciar com o Windows").Checked);

            Item(f, "Iniciar com o Windows").PerformClick();
            Assert.Null(Valor(CHAVE_RUN, nome));
            Assert.False(Item(f, "Iniciar com o Windows").Checked);
        }

        public static object Valor(string chave, string nome)
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(chave))
                return k == null ? null : k.GetValue(nome);
        }

        /// <summary>Deixa o form rodar (timer, eventos do X) ate a condicao valer, por 3 s no maximo; diz se valeu.</summary>
        public static bool Esperar(Func<bool> pronto)
        {
            DateTime fim = DateTime.Now.AddSeconds(3);
            bool valeu;
            while (!(valeu = pronto()) && DateTime.Now < fim) { Application.DoEvents(); Thread.Sleep(5); }
            return valeu;
        }

        /// <summary>A cor que esta na tela neste ponto.</summary>
        public static Color Tela(int x, int y)
        {
            using (Bitmap b = new Bitmap(1, 1))
            {
                using (Graphics g = Graphics.FromImage(b)) g.CopyFromScreen(x, y, 0, 0, new Size(1, 1));
                return b.GetPixel(0, 0);
            }
        }
    }
}
