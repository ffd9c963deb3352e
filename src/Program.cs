using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;

/// Programa principal (embrulho C#). Compilado em um .exe SEM terminal (target winexe).
/// Mostra o icone na bandeja (perto do relogio), liga o companion.mjs sozinho e abre
/// o painel em janela de app. O terminal CMD fica escondido; os logs vao para
/// painel\saida.txt e painel\erros.txt.
static class Programa
{
    [STAThread]
    static void Main()
    {
        bool criada;
        // The using keeps the named mutex held until Application.Run returns, so a second copy
        // sees criada false for as long as this one runs.
        using (new Mutex(true, "PokeCompanionVendaApp", out criada))
        {
            if (!criada)
            {
                // Ja tem um aberto: traz o painel dele, a msg deixa claro que e outro
                // (evita a pessoa nao achar o icone do novo perto do relogio).
                MessageBox.Show(
                    "O Poke Companion já está aberto (veja o ícone perto do relógio).\n\nVou abrir a janela dele. Se você acabou de baixar uma versão nova, feche a antiga primeiro: botão direito no ícone perto do relógio e \"Sair\". Depois abra a nova.",
                    "Poke Companion",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                // AbrirPainel is static so this copy can show the running dashboard without
                // starting its own service or tray icon.
                Bandeja.AbrirPainel();
                return;
            }
            Application.EnableVisualStyles();
            Application.Run(new Bandeja());
        }
    }
}

class Bandeja : ApplicationContext
{
    const string URL = "http://127.0.0.1:8788";
    // Pasta do app: a pasta base do .exe, que contem as subpastas painel e app.
    static readonly string Pasta = AppDomain.CurrentDomain.BaseDirectory;

    NotifyIcon icone;
    Process companion;
    bool saindo;
    ToolStripMenuItem itemLigar;

    public Bandeja()
    {
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("Abrir painel", null, (object s, EventArgs e) => AbrirPainel());
        itemLigar = new ToolStripMenuItem("Ligar de novo", null,
            (object s, EventArgs e) => Ligar());
        itemLigar.Enabled = false;
        menu.Items.Add(itemLigar);
        menu.Items.Add("Abrir a pasta", null, (object s, EventArgs e) =>
        {
            try { Process.Start("explorer.exe", "\"" + Pasta + "\""); } catch { }
        });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Sair (desliga o companion)", null, (object s, EventArgs e) => Sair());

        icone = new NotifyIcon();
        icone.Icon = CarregarIcone();
        icone.Text = "Poke Companion: ligando...";
        icone.ContextMenuStrip = menu;
        icone.Visible = true;
        icone.DoubleClick += (object s, EventArgs e) => AbrirPainel();

        Ligar();

        // Espera o companion responder (ou desiste depois de um tempo) e abre o painel sozinho.
        System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
        t.Interval = 1500;
        int tentativas = 0;
        t.Tick += (object s, EventArgs e) =>
        {
            tentativas++;
            // This polls at most 21 times, 1500 ms apart. Each check runs on the UI thread and can
            // block it for up to 3 s. The dashboard opens anyway after that, even if the service
            // never answered.
            if (PainelResponde() || tentativas > 20)
            {
                t.Stop(); t.Dispose();
                icone.Text = "Poke Companion";
                AbrirPainel();
            }
        };
        t.Start();
    }

    static Icon CarregarIcone()
    {
        // O icone fica em app\pokeidle.ico, dentro da pasta do .exe.
        try
        {
            String caminho = Path.Combine(Pasta, "app\\pokeidle.ico");
            if (File.Exists(caminho)) return new Icon(caminho);
        }
        catch { }
        return SystemIcons.Application;
    }

    static string Node()
    {
        string padrao = "C:\\Program Files\\nodejs\\node.exe";
        // This falls back to "node" on the PATH. If that isn't found, Start throws and the error
        // balloon below explains it.
        return File.Exists(padrao) ? padrao : "node";
    }

    void Ligar()
    {
        // Starting again while the service is still running does nothing, so the menu item can't
        // spawn a second service.
        if (companion != null && !companion.HasExited) return;
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo(Node(), Path.Combine("painel", "companion.mjs"));
            psi.WorkingDirectory = Pasta;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;

            // Os logs ficam abertos enquanto o companion roda; fecham quando ele sai ou se nem ligar.
            StreamWriter logSaida = new StreamWriter(Path.Combine(Pasta, "painel\\saida.txt"), false, new UTF8Encoding(false));
            logSaida.AutoFlush = true;
            StreamWriter logErros = new StreamWriter(Path.Combine(Pasta, "painel\\erros.txt"), false, new UTF8Encoding(false));
            logErros.AutoFlush = true;

            Process p = new Process();
            p.StartInfo = psi;
            p.EnableRaisingEvents = true;
            p.OutputDataReceived += (object s, DataReceivedEventArgs e) =>
            {
                // The output and error callbacks arrive on pool threads, so each writer is locked
                // before writing.
                if (e.Data != null) lock (logSaida) logSaida.WriteLine(e.Data);
            };
            p.ErrorDataReceived += (object s, DataReceivedEventArgs e) =>
            {
                if (e.Data != null) lock (logErros) logErros.WriteLine(e.Data);
            };
            p.Exited += (object s, EventArgs e) =>
            {
                // Exited can arrive before the last output lines: WaitForExit() waits for both
                // streams to end, so no callback writes to a closed log.
                try { p.WaitForExit(); logSaida.Dispose(); logErros.Dispose(); } catch { }
                // Sair sets saindo before Kill, so a shutdown the user asked for isn't reported as
                // a crash.
                if (saindo) return;
                // Morreu sozinho: avisa, oferece religar.
                try
                {
                    itemLigar.Enabled = true;
                    icone.Text = "Poke Companion: parado";
                    icone.ShowBalloonTip(6000, "Poke Companion",
                        "O companion parou. Use \"Ligar de novo\" no menu do icone.",
                        ToolTipIcon.Warning);
                }
                catch { }
            };
            try { p.Start(); }
            catch { logSaida.Dispose(); logErros.Dispose(); throw; }
            // Async reading may only begin after Start, and both streams must be read or the child
            // can stall on a full pipe.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // This is assigned only after a successful start. On failure, the old process stays as
            // it was and the catch enables the menu item, so the user can retry.
            companion = p;
            itemLigar.Enabled = false;
        }
        catch (Exception ex)
        {
            itemLigar.Enabled = true;
            icone.ShowBalloonTip(8000, "Poke Companion",
                "Nao consegui ligar o companion: " + ex.Message + "\nO Node.js esta instalado?",
                ToolTipIcon.Error);
        }
    }

    static bool PainelResponde()
    {
        try
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(URL + "/api/contas");
            req.Timeout = 3000;
            // GetResponse throws on 4xx/5xx or a timeout, so only a success status counts as
            // ready.
            using (req.GetResponse()) { return true; }
        }
        catch { return false; }
    }

    public static void AbrirPainel()
    {
        // Janela de app (sem barra do navegador) via Edge; fallback: navegador padrao.
        string[] edges = {
            "C:\\Program Files (x86)\\Microsoft\\Edge\\Application\\msedge.exe",
            "C:\\Program Files\\Microsoft\\Edge\\Application\\msedge.exe"
        };
        foreach (string edge in edges)
        {
            if (File.Exists(edge))
            {
                try
                {
                    Process.Start(edge, "--app=" + URL + " --window-size=1440,920");
                    return;
                }
                catch { }
            }
        }
        try { Process.Start(new ProcessStartInfo(URL) { UseShellExecute = true }); }
        catch { }
    }

    void Sair()
    {
        // This must be set before anything below can end the process.
        saindo = true;

        // Antes de matar o companion: avisa o painel pra fechar o Kick.
        try
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(URL + "/api/kick-fechar");
            req.Method = "POST";
            req.Timeout = 2500;
            req.ContentType = "application/json";
            req.Headers.Add("X-Companion", "1");
            byte[] corpo = Encoding.UTF8.GetBytes("{}");
            req.ContentLength = corpo.Length;
            using (Stream st = req.GetRequestStream()) { st.Write(corpo, 0, corpo.Length); }
            using (req.GetResponse()) { }
            // Da tempo pro painel fechar a janela do Kick.
            Thread.Sleep(3500);
        }
        catch { }

        try
        {
            if (companion != null && !companion.HasExited) companion.Kill();
        }
        catch { }
        icone.Visible = false;
        icone.Dispose();
        // Ending the message loop returns to Main, which then releases the mutex.
        ExitThread();
    }
}
