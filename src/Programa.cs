/*
 * Entry point. It reads command-line switches into static fields the rest of the program shares
 * and derives the data folder from them. It then either installs one game headlessly or opens the
 * WPF window. Base and Casa must be set here before anything touches Jogo paths, caches or the
 * config file. Unhandled interface exceptions and failures while building the window are appended
 * to erro.txt and shown in a message box.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Threading;

/// <summary>
/// VELNOVIO Launcher 2.0.
/// </summary>
static class Programa
{
    /// <summary>
    /// Compared against the catalog's launcher version with Util.Comparar, and sent in the HTTP
    /// user agent.
    /// </summary>
    public const string Versao = "2.0";
    public const string CatalogoPadrao = "https://jogos.example/launcher/catalogo.json";
    public const string Site = "https://jogos.example";
    public const string NomeExe = "VELNOVIO Launcher.exe";

    public static string Base;
    public static string Casa;
    public static string JogoInicial;
    public static string UrlCatalogo = CatalogoPadrao;
    /// <summary>
    /// Kept raw so that AutoInstalacao.Atualizar can relaunch the new exe with the same switches.
    /// </summary>
    public static string[] Argumentos;

    [STAThread]
    static int Main(string[] args)
    {
        Argumentos = args;
        Base = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
        string instalarESair = null;

        for (int i = 0; i < args.Length; i++)
        {
            // Each switch consumes the next argument as its value. A switch at the very end with
            // no value is ignored, unknown arguments are skipped, and a repeated switch keeps its
            // last value.
            if (args[i] == "--jogo" && i + 1 < args.Length) JogoInicial = args[++i];
            else if (args[i] == "--catalogo" && i + 1 < args.Length) UrlCatalogo = args[++i];
            else if (args[i] == "--base" && i + 1 < args.Length) Base = args[++i];
            else if (args[i] == "--instalar-e-sair" && i + 1 < args.Length) instalarESair = args[++i];
        }

        Casa = Path.Combine(Base, "VELNOVIO");
        // Creating the cache folder also creates Casa, which the config, error log and cache
        // writes assume already exists.
        Directory.CreateDirectory(Path.Combine(Casa, "cache"));
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

        // The headless path returns before any Application exists, so no window is ever created.
        if (instalarESair != null)
            return Silencioso(instalarESair);

        // With explicit shutdown, the app ends only when the window's Closed handler calls
        // Shutdown.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.DispatcherUnhandledException += (s, e) =>
        {
            // Marking the exception handled keeps the app running after it is logged and shown.
            e.Handled = true;
            Falha(e.Exception);
        };

        Janela janela;
        try
        {
            janela = new Janela();
        }
        catch (Exception ex)
        {
            Falha(ex);
            return 1;
        }
        janela.Window.Closed += (s, e) => app.Shutdown();
        app.Run(janela.Window);
        return 0;
    }

    static void Falha(Exception e)
    {
        try
        {
            File.AppendAllText(Path.Combine(Casa, "erro.txt"), DateTime.Now + " " + Versao + "\r\n" + e + "\r\n\r\n");
        }
        catch { }
        MessageBox.Show(
            "O VELNOVIO Launcher teve um problema:\n\n" + e.Message +
            "\n\nSe continuar, baixe de novo em " + Site + ".",
            "VELNOVIO Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// Uso: VELNOVIO Launcher.exe --instalar-e-sair sumido-abc123
    /// Instala (ou atualiza) o jogo e sai, sem abrir janela.
    /// </summary>
    static int Silencioso(string id)
    {
        Catalogo cat = Catalogo.Carregar();
        if (cat == null) { Console.WriteLine("Sem catalogo."); return 2; }
        Jogo jogo = cat.Jogos.FirstOrDefault(j => j.Id == id);
        if (jogo == null) { Console.WriteLine("Jogo nao esta no catalogo: " + id); return 2; }
        // Result blocks until the background task finishes. Messages go to the console and
        // fractions are discarded. Exit codes are 0 on success, 1 when the install failed, and 2
        // when the catalog or the game is missing.
        var ok = Instalador.ConferirEAtualizar(jogo, false, new Progresso(Console.WriteLine, p => { })).Result;
        return ok ? 0 : 1;
    }
}
