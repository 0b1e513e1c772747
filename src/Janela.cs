/*
 * Creates the launcher window and runs its startup. The constructor reads the embedded XAML,
 * parses it into a Window, loads the title font into its resources, binds each named element to a
 * field and wires the events. The Loaded event triggers Iniciar, which fetches the catalog off the
 * UI thread, may close the window for a launcher self-update, selects the game to show and reads
 * manifests and notes. Iniciar then updates games when auto-update is on or the user asked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

/// <summary>
/// A janela principal do launcher, montada a partir do recurso Interface.xaml.
/// </summary>
partial class Janela
{
    /// <summary>
    /// The window parsed from the embedded XAML; all element lookups, resources and dispatcher
    /// calls go through it.
    /// </summary>
    public readonly Window Window;

    /// <summary>
    /// Null until Iniciar loads it, and the page builders return early while it is null.
    /// </summary>
    Catalogo catalogo;
    /// <summary>
    /// The game on display; Iniciar finds it again by Id whenever the catalog reloads.
    /// </summary>
    Jogo atual;
    /// <summary>
    /// True while AtualizarAsync runs; it blocks other operations and disables the action buttons.
    /// </summary>
    bool ocupado;

    readonly ScrollViewer paginaJogo;
    readonly ScrollViewer paginaBiblioteca;
    readonly ScrollViewer paginaNovidades;
    readonly ScrollViewer paginaConfig;
    readonly RadioButton menuInicio;
    readonly RadioButton menuBiblioteca;
    readonly RadioButton menuNovidades;
    readonly RadioButton menuConfig;
    readonly Image logo;
    readonly ImageBrush banner;
    readonly TextBlock status;
    readonly TextBlock jogoNome;
    readonly TextBlock jogoSubtitulo;
    readonly TextBlock jogoStatus;
    readonly TextBlock jogoDescricao;
    readonly TextBlock verTodas;
    readonly TextBlock linkSite;
    readonly TextBlock versaoLauncher;
    readonly TextBlock pastaJogosTexto;
    readonly TextBlock sobreTexto;
    readonly TextBlock avisoLauncherTexto;
    readonly Button botaoJogar;
    readonly Button botaoPasta;
    readonly Button botaoVerificar;
    readonly Button botaoDesinstalar;
    readonly Button botaoProcurar;
    readonly Button botaoSite;
    readonly Button botaoAbrirPastaJogos;
    readonly Grid barraFundo;
    readonly Border barraCheia;
    readonly Border avisoLauncher;
    readonly StackPanel jogoNotas;
    readonly StackPanel jogoInfo;
    readonly StackPanel jogoCapturas;
    readonly StackPanel listaNovidades;
    readonly WrapPanel listaJogos;
    readonly CheckBox opcaoAuto;
    readonly CheckBox opcaoFechar;

    /// <summary>
    /// Loaded as a field initializer, so it exists before the constructor body runs.
    /// </summary>
    readonly Config config = Config.Carregar();

    /// <summary>
    /// Returns null when no element has that name or the element is not of type T.
    /// </summary>
    T Achar<T>(string nome) where T : class => Window.FindName(nome) as T;

    public Janela()
    {
        string xaml;
        using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Interface.xaml"))
        using (var r = new StreamReader(s, Encoding.UTF8))
            xaml = r.ReadToEnd();
        // The element lookups below work only once this tree exists.
        Window = (Window)XamlReader.Parse(xaml);

        // Must run after the parse, because it writes into Window.Resources.
        CarregarFonte();

        paginaJogo = Achar<ScrollViewer>("PaginaJogo");
        paginaBiblioteca = Achar<ScrollViewer>("PaginaBiblioteca");
        paginaNovidades = Achar<ScrollViewer>("PaginaNovidades");
        paginaConfig = Achar<ScrollViewer>("PaginaConfig");
        menuInicio = Achar<RadioButton>("MenuInicio");
        menuBiblioteca = Achar<RadioButton>("MenuBiblioteca");
        menuNovidades = Achar<RadioButton>("MenuNovidades");
        menuConfig = Achar<RadioButton>("MenuConfig");
        logo = Achar<Image>("Logo");
        banner = Achar<ImageBrush>("Banner");
        status = Achar<TextBlock>("Status");
        jogoNome = Achar<TextBlock>("JogoNome");
        jogoSubtitulo = Achar<TextBlock>("JogoSubtitulo");
        jogoStatus = Achar<TextBlock>("JogoStatus");
        jogoDescricao = Achar<TextBlock>("JogoDescricao");
        verTodas = Achar<TextBlock>("VerTodasNovidades");
        linkSite = Achar<TextBlock>("LinkSite");
        versaoLauncher = Achar<TextBlock>("VersaoLauncher");
        pastaJogosTexto = Achar<TextBlock>("PastaJogosTexto");
        sobreTexto = Achar<TextBlock>("SobreTexto");
        avisoLauncher = Achar<Border>("AvisoLauncher");
        avisoLauncherTexto = Achar<TextBlock>("AvisoLauncherTexto");
        botaoJogar = Achar<Button>("BotaoJogar");
        botaoPasta = Achar<Button>("BotaoPasta");
        botaoVerificar = Achar<Button>("BotaoVerificar");
        botaoDesinstalar = Achar<Button>("BotaoDesinstalar");
        botaoProcurar = Achar<Button>("BotaoProcurar");
        botaoSite = Achar<Button>("BotaoSite");
        botaoAbrirPastaJogos = Achar<Button>("BotaoAbrirPastaJogos");
        barraFundo = Achar<Grid>("BarraFundo");
        barraCheia = Achar<Border>("BarraCheia");
        jogoNotas = Achar<StackPanel>("JogoNotas");
        jogoInfo = Achar<StackPanel>("JogoInfo");
        jogoCapturas = Achar<StackPanel>("JogoCapturas");
        listaNovidades = Achar<StackPanel>("ListaNovidades");
        listaJogos = Achar<WrapPanel>("ListaJogos");
        opcaoAuto = Achar<CheckBox>("OpcaoAutoAtualizar");
        opcaoFechar = Achar<CheckBox>("OpcaoFecharAoJogar");

        Window.Icon = Recurso("icone.png");
        logo.Source = Recurso("logo_velnovio.png");
        versaoLauncher.Text = "VELNOVIO Launcher " + Programa.Versao;
        pastaJogosTexto.Text = Programa.Base;
        sobreTexto.Text = "VELNOVIO Launcher " + Programa.Versao + "\nInstala, atualiza e abre os jogos da VELNOVIO Games. Os jogos ficam em " + Programa.Base + "; o launcher, em " + Programa.Casa + ".";
        opcaoAuto.IsChecked = config.AutoAtualizar;
        opcaoFechar.IsChecked = config.FecharAoJogar;

        Achar<FrameworkElement>("Arrastar1").MouseLeftButtonDown += (s, e) =>
        {
            // DragMove throws when the left button is no longer pressed, so that error is ignored.
            if (e.ChangedButton == MouseButton.Left) try { Window.DragMove(); } catch { }
        };
        Achar<FrameworkElement>("Arrastar2").MouseLeftButtonDown += (s, e) =>
        {
            if (e.ChangedButton == MouseButton.Left) try { Window.DragMove(); } catch { }
        };
        Achar<Button>("BotaoMinimizar").Click += (s, e) => Window.WindowState = WindowState.Minimized;
        Achar<Button>("BotaoFechar").Click += (s, e) => Window.Close();

        // The menu items are radio buttons, so checking one unchecks the rest, and its handler
        // shows the matching page.
        menuInicio.Checked += (s, e) => Mostrar(paginaJogo);
        menuBiblioteca.Checked += (s, e) => Mostrar(paginaBiblioteca);
        menuNovidades.Checked += (s, e) => Mostrar(paginaNovidades);
        menuConfig.Checked += (s, e) => Mostrar(paginaConfig);
        verTodas.MouseLeftButtonUp += (s, e) => menuNovidades.IsChecked = true;
        linkSite.MouseLeftButtonUp += (s, e) => Util.Abrir("https://jogos-do-estudio.example");
        botaoSite.Click += (s, e) => Util.Abrir("https://jogos-do-estudio.example");
        botaoAbrirPastaJogos.Click += (s, e) => Util.Abrir(Programa.Base);
        // A manual search reloads the catalog and then updates every game that has an update,
        // whatever the auto-update setting.
        botaoProcurar.Click += (s, e) => Iniciar(true);
        // Each option is saved as soon as it is toggled.
        opcaoAuto.Click += (s, e) => { config.AutoAtualizar = opcaoAuto.IsChecked == true; config.Salvar(); };
        opcaoFechar.Click += (s, e) => { config.FecharAoJogar = opcaoFechar.IsChecked == true; config.Salvar(); };
        botaoJogar.Click += (s, e) => Principal();
        botaoPasta.Click += (s, e) => { if (atual != null && Directory.Exists(atual.PastaJogo)) Util.Abrir(atual.PastaJogo); };
        botaoVerificar.Click += (s, e) => { if (atual != null) Atualizar(atual, true); };
        botaoDesinstalar.Click += (s, e) => Desinstalar();

        // Startup work waits for Loaded so the window is on screen while the catalog loads.
        Window.Loaded += (s, e) => Iniciar(false);
    }

    /// <summary>
    /// Runs at load and for the manual search. A null or empty catalog ends in an offline message
    /// with the play button disabled, and a cached catalog is used but flagged in the footer.
    /// </summary>
    async void Iniciar(bool manual)
    {
        status.Text = "Conectando...";
        catalogo = await Task.Run(() => Catalogo.Carregar());
        if (catalogo == null || catalogo.Jogos.Count == 0)
        {
            status.Text = "Sem conexão com o servidor. Tente de novo quando tiver internet.";
            jogoStatus.Text = "Sem conexão com o servidor.";
            botaoJogar.IsEnabled = false;
            return;
        }

        status.Text = catalogo.DoCache ? "Sem conexão: mostrando a última lista de jogos." : "";

        // When the launcher itself was updated, this window closes and nothing else runs.
        var launcherAtualizado = await Task.Run(() => AutoInstalacao.Atualizar(catalogo));
        if (launcherAtualizado)
        {
            Window.Close();
            return;
        }

        await Task.Run(() => AutoInstalacao.Instalar(catalogo));
        // On first run the game is the one requested by Programa.JogoInicial, else the last one
        // saved, else the first in the catalog. On a reload, the shown game is found again by Id
        // in the new list.
        if (atual == null)
        {
            var preferido = Programa.JogoInicial ?? config.UltimoJogo;
            atual = catalogo.Jogos.FirstOrDefault(j => j.Id == preferido) ?? catalogo.Jogos[0];
        }
        else
            atual = catalogo.Jogos.FirstOrDefault(j => j.Id == atual.Id) ?? catalogo.Jogos[0];

        // Views are built twice: once right away with what is known, and again after manifests and
        // notes have been read for every game in the background.
        MostrarJogo(atual);
        MontarBiblioteca();
        await Task.Run(() => { foreach (var j in catalogo.Jogos) { Instalador.LerManifesto(j); Instalador.LerNotas(j); } });
        MostrarJogo(atual);
        MontarBiblioteca();
        MontarNovidades();

        // The notice appears only when the server reports a strictly newer launcher than this one. A
        // missing version shows nothing.
        if (catalogo.LauncherVersao != null && Util.Comparar(catalogo.LauncherVersao, Programa.Versao) > 0)
        {
            avisoLauncherTexto.Text = "Launcher " + catalogo.LauncherVersao + " disponível: reabra para atualizar.";
            avisoLauncher.Visibility = Visibility.Visible;
        }

        // Updates run one at a time and are awaited, because AtualizarAsync skips any call while
        // ocupado is set. The filtered list is fixed before the loop, so it holds the games
        // flagged at that moment.
        if (config.AutoAtualizar || manual)
            foreach (var j in catalogo.Jogos.Where(x => x.TemAtualizacao).ToList())
                await AtualizarAsync(j, false);

        if (manual) status.Text = "Tudo conferido.";
    }

    /// <summary>
    /// Extracts the embedded font file to the cache folder on first use and registers it as
    /// FonteTitulo. The folder URI needs its trailing backslash so the relative family reference
    /// resolves inside the folder. Any failure leaves the resource unset.
    /// </summary>
    void CarregarFonte()
    {
        try
        {
            var pasta = Path.Combine(Programa.Casa, "cache", "fontes");
            Directory.CreateDirectory(pasta);
            var caminho = Path.Combine(pasta, "ThaleahFat.ttf");
            if (!File.Exists(caminho))
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("ThaleahFat.ttf"))
                using (var f = File.Create(caminho)) s.CopyTo(f);
            Window.Resources["FonteTitulo"] = new FontFamily(new Uri(pasta + "\\"), "./#ThaleahFat");
        }
        catch { }
    }

    /// <summary>
    /// Loads an embedded image. OnLoad decodes the whole stream during EndInit, so disposing the
    /// stream afterwards is fine, and Freeze makes the bitmap immutable and usable from any thread.
    /// Any failure returns null.
    /// </summary>
    static ImageSource Recurso(string nome)
    {
        try
        {
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(nome))
            {
                var img = new BitmapImage();
                img.BeginInit();
                img.StreamSource = s;
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.EndInit();
                img.Freeze();
                return img;
            }
        }
        catch { return null; }
    }

    /// <summary>
    /// Loads an image file from an absolute path, and a null path or any load failure gives null.
    /// OnLoad reads the file fully during EndInit, so the file is not kept open.
    /// </summary>
    static ImageSource Arquivo(string caminho)
    {
        if (caminho == null) return null;
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.UriSource = new Uri(caminho);
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch { return null; }
    }
}
