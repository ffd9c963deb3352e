using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// Um teste por tarefa da bandeja: cria a Bandeja do programa e mexe nela pelo menu do icone,
/// como a pessoa faz. A porta e fixa, entao os testes rodam um de cada vez (uma classe so)
/// e cada um desliga o seu companion.
public class BandejaTestes
{
    static readonly string Pasta = AppDomain.CurrentDomain.BaseDirectory;

    static ApplicationContext NovaBandeja()
    {
        return (ApplicationContext)Activator.CreateInstance(Type.GetType("Bandeja, Program", true));
    }

    // Nao tem caminho publico para o icone, o processo do companion nem os logs dele.
    static T Campo<T>(object dono, string nome)
    {
        return (T)dono.GetType().GetField(nome, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dono);
    }

    static ToolStripItem Item(ApplicationContext bandeja, string texto)
    {
        foreach (ToolStripItem item in Campo<NotifyIcon>(bandeja, "icone").ContextMenuStrip.Items)
            if (item.Text == texto) return item;
        throw new ArgumentException(texto);
    }

    // Roda o timer da bandeja (Application.DoEvents) ate a condicao valer ou o tempo acabar.
    static bool Esperar(Func<bool> condicao, int segundos)
    {
        DateTime fim = DateTime.Now.AddSeconds(segundos);
        while (!condicao() && DateTime.Now < fim)
        {
            Application.DoEvents();
            Thread.Sleep(50);
        }
        return condicao();
    }

    static string Log()
    {
        return File.ReadAllText(Path.Combine(Pasta, "painel", "saida.txt"));
    }

    static bool Responde()
    {
        try
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:8788/api/contas");
            req.Timeout = 2000;
            using (req.GetResponse()) return true;
        }
        catch { return false; }
    }

    static void Desligar(ApplicationContext bandeja)
    {
        Process p = Campo<Process>(bandeja, "companion");
        // Com prazo: WaitForExit() tambem espera a saida acabar, e o Exited da bandeja ja faz isso.
        if (p != null && !p.HasExited) { p.Kill(); p.WaitForExit(5000); }
        Assert.True(Esperar(() => !Responde(), 10));
    }

    [Fact]
    public void LigaOCompanionEAbreQuandoEleResponde()
    {
        File.Delete(Path.Combine(Pasta, "painel", "saida.txt"));
        ApplicationContext bandeja = NovaBandeja();
        try
        {
            // A espera desiste depois de uns 30 s; antes disso so para se o companion responder.
            NotifyIcon icone = Campo<NotifyIcon>(bandeja, "icone");
            Assert.True(Esperar(() => !icone.Text.Contains("ligando"), 20));
            Assert.True(Esperar(() => Log().Contains("GET /api/contas"), 5));
            Assert.Contains("ouvindo", Log());
        }
        finally { Desligar(bandeja); }
    }

    [Fact]
    public void CompanionParadoLigaDeNovo()
    {
        ApplicationContext bandeja = NovaBandeja();
        try
        {
            NotifyIcon icone = Campo<NotifyIcon>(bandeja, "icone");
            ToolStripItem ligar = Item(bandeja, "Ligar de novo");
            Assert.True(Esperar(Responde, 20));
            Assert.False(ligar.Enabled);

            // Linhas que ainda chegam depois que ele morre vao para o log, sem derrubar o programa:
            // segurar o log de saida atrasa a entrega como um disco lento.
            Process p = Campo<Process>(bandeja, "companion");
            object logSaida = Campo<Delegate>(p, "OutputDataReceived").Target;
            logSaida = logSaida.GetType().GetField("logSaida").GetValue(logSaida);
            int antes = Log().Split('\n').Length;
            lock (logSaida)
            {
                for (int i = 0; i < 20; i++) Responde();
                p.Kill();
                Thread.Sleep(1500);
            }
            Assert.True(Esperar(() => ligar.Enabled && icone.Text.Contains("parado"), 20));
            Assert.True(Log().Split('\n').Length >= antes + 20);

            ligar.PerformClick();
            Assert.True(Esperar(Responde, 20));
            Assert.False(ligar.Enabled);
        }
        finally { Desligar(bandeja); }
    }

    [Fact]
    public void AbreAPastaNoExplorer()
    {
        string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(temp);
        string explorer = Path.Combine(temp, "explorer.exe");
        File.WriteAllText(explorer, "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/chamou.txt\"\n");
        Process.Start("chmod", "+x " + explorer).WaitForExit();
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", temp + ":" + path);
        ApplicationContext bandeja = NovaBandeja();
        try
        {
            Item(bandeja, "Abrir a pasta").PerformClick();
            string chamou = Path.Combine(temp, "chamou.txt");
            Assert.True(Esperar(() => File.Exists(chamou) && File.ReadAllText(chamou).Trim() == Pasta, 10));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Desligar(bandeja);
        }
    }

    [Fact]
    public void SairAvisaOPainelEDesligaTudo()
    {
        ApplicationContext bandeja = NovaBandeja();
        try
        {
            NotifyIcon icone = Campo<NotifyIcon>(bandeja, "icone");
            Assert.True(Esperar(Responde, 20));

            Item(bandeja, "Sair (desliga o companion)").PerformClick();

            Assert.True(Esperar(() => Log().Contains("POST /api/kick-fechar (X-Companion)"), 5));
            Assert.True(Campo<Process>(bandeja, "companion").WaitForExit(5000));
            Assert.False(icone.Visible);
        }
        finally { Desligar(bandeja); }
    }

    [Fact]
    public void SemNodeNaoQuebra()
    {
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", Path.GetTempPath());
        try
        {
            ApplicationContext bandeja = NovaBandeja();
            Assert.Null(Campo<Process>(bandeja, "companion"));
            Assert.False(Esperar(Responde, 3));
            Assert.True(Item(bandeja, "Ligar de novo").Enabled);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
