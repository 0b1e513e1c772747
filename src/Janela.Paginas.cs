/*
 * Builds and refreshes the launcher's pages from the loaded catalog. It switches the visible page,
 * fills the selected game's detail view, the library grid and the combined news list, and runs
 * install, update, launch and uninstall for the selected game. It shares three fields with the
 * rest of the class: atual is the game on display, catalogo is the loaded list, and ocupado lets
 * only one AtualizarAsync run at a time while greying out the action buttons. After each
 * background image load, the code checks that atual is still the same game, so a slow load cannot
 * overwrite a newer selection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

partial class Janela
{
    /// <summary>
    /// Only the page passed in stays visible and the other three collapse. Scrolling to the top
    /// makes each switch start at the page's head.
    /// </summary>
    void Mostrar(ScrollViewer pagina)
    {
        var paginas = new[] { paginaJogo, paginaBiblioteca, paginaNovidades, paginaConfig };
        foreach (var p in paginas) p.Visibility = p == pagina ? Visibility.Visible : Visibility.Collapsed;
        pagina.ScrollToTop();
    }

    /// <summary>
    /// This is async void because event handlers and Iniciar start it without awaiting it. Text,
    /// buttons, info and notes are filled synchronously, and the banner and screenshots follow once
    /// their background loads finish.
    /// </summary>
    async void MostrarJogo(Jogo jogo)
    {
        atual = jogo;
        // The choice is saved at once so Iniciar can reopen this game on the next start.
        config.UltimoJogo = jogo.Id;
        config.Salvar();

        jogoNome.Text = (jogo.Nome ?? "").ToUpperInvariant();
        jogoSubtitulo.Text = jogo.Subtitulo ?? "";
        jogoDescricao.Text = jogo.Descricao ?? "";

        AtualizarBotoes();
        MontarInfo();
        MontarNotasDoJogo();

        // The banner falls back to the cover when no banner is set. The atual check drops the
        // result if another game was picked while it loaded.
        var banner = await Task.Run(() => Util.Imagem(jogo.Banner ?? jogo.Capa));
        if (atual == jogo) this.banner.ImageSource = Arquivo(banner);

        // Screenshots whose Util.Imagem result is null are dropped. If the selection changed
        // meanwhile, the whole list is discarded before the panel is touched.
        var capturas = await Task.Run(() => jogo.Capturas.Select(Util.Imagem).Where(x => x != null).ToList());
        if (atual != jogo) return;

        jogoCapturas.Children.Clear();
        foreach (var caminho in capturas)
        {
            var borda = new Border { CornerRadius = new CornerRadius(10), Height = 140, Margin = new Thickness(0, 0, 0, 10), Cursor = Cursors.Hand, ClipToBounds = true };
            var pincel = new ImageBrush(Arquivo(caminho)) { Stretch = Stretch.UniformToFill };
            // Nearest-neighbour scaling keeps hard pixel edges when the image is resized.
            RenderOptions.SetBitmapScalingMode(pincel, BitmapScalingMode.NearestNeighbor);
            borda.Background = pincel;
            // The lambda captures this iteration's path, so each screenshot opens its own file.
            borda.MouseLeftButtonUp += (s, e) => Util.Abrir(caminho);
            jogoCapturas.Children.Add(borda);
        }
        if (capturas.Count == 0) jogoCapturas.Children.Add(new TextBlock { Text = "Sem capturas.", Foreground = Pincel("Apagado") });
    }

    /// <summary>
    /// Sets the buttons from the installed state and ocupado, and rewrites the status line only
    /// when idle so progress text is not overwritten. For example, an uninstalled game with a read
    /// manifest, VersaoNova 1.2 and a nonzero size shows "Versão 1.2 · size · pronto para
    /// instalar".
    /// </summary>
    void AtualizarBotoes()
    {
        if (atual == null) return;
        botaoJogar.IsEnabled = !ocupado;
        // The single main button means install, update or play, and Principal picks its action
        // from the same two flags.
        botaoJogar.Content = !atual.Instalado ? "INSTALAR" : atual.TemAtualizacao ? "ATUALIZAR" : "JOGAR";
        botaoPasta.IsEnabled = atual.Instalado && !ocupado;
        botaoVerificar.IsEnabled = atual.Instalado && !ocupado;
        botaoDesinstalar.IsEnabled = atual.Instalado && !ocupado;

        if (!ocupado)
        {
            if (!atual.Instalado)
                jogoStatus.Text = atual.ManifestoLido ? "Versão " + atual.VersaoNova + (atual.Tamanho > 0 ? " · " + Util.Megas(atual.Tamanho) : "") + " · pronto para instalar" : "Ainda não instalado.";
            else if (atual.TemAtualizacao)
                jogoStatus.Text = "Atualização disponível: versão " + atual.VersaoNova + " (você tem a " + atual.VersaoInstalada + ")";
            else
                jogoStatus.Text = "Versão " + (atual.VersaoInstalada ?? "?") + " instalada" + (atual.ManifestoLido ? " · atualizado" : "");
        }
    }

    /// <summary>
    /// Rebuilds the info panel from scratch for atual, which must not be null. The download and
    /// genre rows appear only when there is a size or a genre.
    /// </summary>
    void MontarInfo()
    {
        jogoInfo.Children.Clear();
        jogoInfo.Children.Add(new TextBlock { Text = "INFORMAÇÕES", FontFamily = (FontFamily)Window.Resources["FonteTitulo"], FontSize = 18, Foreground = Pincel("DouradoClaro"), Margin = new Thickness(0, 0, 0, 10) });
        Linha("Instalada", atual.Instalado ? atual.VersaoInstalada ?? "?" : "—");
        // Until the manifest is read, the newest version shows as pending; after that, a missing
        // value shows as a dash.
        Linha("Mais nova", atual.VersaoNova ?? (atual.ManifestoLido ? "—" : "conferindo..."));
        if (atual.Tamanho > 0) Linha("Download", Util.Megas(atual.Tamanho));
        if (!string.IsNullOrEmpty(atual.Genero)) Linha("Gênero", atual.Genero);
        Linha("Plataforma", "Windows");
        Linha("Desenvolvedora", "VELNOVIO Games");
    }

    /// <summary>
    /// Appends one two-column row to jogoInfo, with the label in the stretching column and the
    /// value in the auto-sized column at the right.
    /// </summary>
    void Linha(string rotulo, string valor)
    {
        var linha = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        linha.ColumnDefinitions.Add(new ColumnDefinition());
        linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        linha.Children.Add(new TextBlock { Text = rotulo, Foreground = Pincel("Apagado"), FontSize = 13 });
        var v = new TextBlock { Text = valor, FontSize = 13, FontWeight = FontWeights.SemiBold };
        Grid.SetColumn(v, 1);
        linha.Children.Add(v);
        jogoInfo.Children.Add(linha);
    }

    /// <summary>
    /// Shows at most the first three notes of atual in their stored order. With none, the
    /// placeholder says loading until the manifest is read, then says that nothing is published.
    /// </summary>
    void MontarNotasDoJogo()
    {
        jogoNotas.Children.Clear();
        var notas = atual.Notas.Take(3).ToList();
        if (notas.Count == 0)
            jogoNotas.Children.Add(new TextBlock { Text = atual.ManifestoLido ? "Nenhuma novidade publicada ainda." : "Carregando...", Foreground = Pincel("Apagado") });
        foreach (var n in notas) jogoNotas.Children.Add(CartaoNota(n, false));
    }

    /// <summary>
    /// Handles the main button. It installs or updates when needed; otherwise it starts the game
    /// executable through the shell, from the game's folder. After a start, the launcher closes or
    /// minimizes according to FecharAoJogar, and a start failure is shown in the status line
    /// instead.
    /// </summary>
    void Principal()
    {
        if (atual == null || ocupado) return;
        if (!atual.Instalado || atual.TemAtualizacao) { Atualizar(atual, false); return; }
        try
        {
            Process.Start(new ProcessStartInfo(atual.ExeJogo) { WorkingDirectory = atual.PastaJogo, UseShellExecute = true });
            if (config.FecharAoJogar) Window.Close();
            else Window.WindowState = WindowState.Minimized;
        }
        catch (Exception ex) { jogoStatus.Text = "Não deu para abrir o jogo: " + ex.Message; }
    }

    /// <summary>
    /// Fire-and-forget wrapper for event handlers; code that must wait for completion, like
    /// Iniciar's loop, calls AtualizarAsync directly.
    /// </summary>
    async void Atualizar(Jogo jogo, bool forcar) => await AtualizarAsync(jogo, forcar);

    /// <summary>
    /// Returns at once if another operation is running, so a second click or a queued auto-update
    /// is skipped instead of running in parallel. The progress bar appears only when the game being
    /// updated is the one on display.
    /// </summary>
    async Task AtualizarAsync(Jogo jogo, bool forcar)
    {
        if (ocupado) return;
        ocupado = true;
        AtualizarBotoes();
        bool neste = jogo == atual;
        if (neste) { barraFundo.Visibility = Visibility.Visible; barraCheia.Width = 0; }

        // Both callbacks post to the window dispatcher, so they can be called from any thread.
        // Text reaches the game status only while that game is shown, and it always reaches the
        // footer with the game name in front.
        var progresso = new Progresso(s => Window.Dispatcher.BeginInvoke((Action)(() =>
        {
            if (jogo == atual) jogoStatus.Text = s;
            status.Text = jogo.Nome + ": " + s;
        })), f => Window.Dispatcher.BeginInvoke((Action)(() =>
        {
            // The fraction is clamped to 0..1 and scaled by the track width: at 600 px, 0.25 gives
            // 150 px and 1.3 gives 600 px.
            if (jogo == atual) barraCheia.Width = Math.Max(0, Math.Min(1, f)) * barraFundo.ActualWidth;
        })));

        await Instalador.ConferirEAtualizar(jogo, forcar, progresso);
        // Notes are read again here so the news panels rebuilt below include them.
        await Task.Run(() => Instalador.LerNotas(jogo));

        // The flag is cleared before the rebuilds so AtualizarBotoes re-enables the buttons and
        // writes the idle status.
        ocupado = false;
        barraFundo.Visibility = Visibility.Collapsed;
        AtualizarBotoes();
        MontarInfo();
        MontarNotasDoJogo();
        MontarBiblioteca();
        MontarNovidades();
        status.Text = "";
    }

    /// <summary>
    /// Asks for confirmation first, and any exception from Instalador.Desinstalar is shown with a
    /// hint that the game may be open. Buttons, info and library are refreshed either way.
    /// </summary>
    void Desinstalar()
    {
        if (atual == null || ocupado || !atual.Instalado) return;
        var r = MessageBox.Show(Window, "Desinstalar " + atual.Nome + "?\n\nSeu progresso continua salvo (fica fora da pasta do jogo).", "VELNOVIO Launcher", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (r != MessageBoxResult.Yes) return;
        try
        {
            Instalador.Desinstalar(atual);
            jogoStatus.Text = atual.Nome + " foi desinstalado.";
        }
        catch (Exception ex) { jogoStatus.Text = "Não deu para desinstalar: " + ex.Message + " (o jogo está aberto?)"; }
        AtualizarBotoes();
        MontarInfo();
        MontarBiblioteca();
    }

    /// <summary>
    /// Builds one card per catalog game synchronously, then fills the thumbnails one after another
    /// from background loads, so the grid appears before any image. A cover falls back to the
    /// banner, and a null image leaves the plain surface colour.
    /// </summary>
    async void MontarBiblioteca()
    {
        listaJogos.Children.Clear();
        if (catalogo == null) return;

        var cartoes = new List<KeyValuePair<Border, Jogo>>();
        foreach (var j in catalogo.Jogos)
        {
            var thumb = new Border { Height = 168, CornerRadius = new CornerRadius(14, 14, 0, 0), Background = Pincel("Superficie2") };
            var titulo = new TextBlock { Text = (j.Nome ?? "").ToUpperInvariant(), FontFamily = (FontFamily)Window.Resources["FonteTitulo"], FontSize = 22 };
            var estado = !j.Instalado ? "Não instalado" : j.TemAtualizacao ? "Atualização disponível" : "Instalado · versão " + (j.VersaoInstalada ?? "?");
            var status = new TextBlock { Text = estado, FontSize = 12, Foreground = j.TemAtualizacao ? Pincel("DouradoClaro") : Pincel("Apagado"), Margin = new Thickness(0, 2, 0, 0) };
            var texto = new StackPanel { Margin = new Thickness(16, 12, 16, 16) };
            texto.Children.Add(titulo);
            texto.Children.Add(status);
            var pilha = new StackPanel(); pilha.Children.Add(thumb); pilha.Children.Add(texto);
            var cartao = new Border
            {
                Width = 300, Margin = new Thickness(0, 0, 18, 18), CornerRadius = new CornerRadius(14), Cursor = Cursors.Hand,
                Background = Pincel("Superficie"), BorderBrush = Pincel("Borda"), BorderThickness = new Thickness(1),
                Child = pilha
            };
            cartao.MouseEnter += (s, e) => cartao.BorderBrush = Pincel("Dourado");
            cartao.MouseLeave += (s, e) => cartao.BorderBrush = Pincel("Borda");
            // Clicking a card shows that game and checks the home menu item, whose Checked handler
            // switches to the game page.
            cartao.MouseLeftButtonUp += (s, e) => { MostrarJogo(j); menuInicio.IsChecked = true; };
            listaJogos.Children.Add(cartao);
            // Each thumbnail border is paired with its game so the second loop knows where each
            // cover goes.
            cartoes.Add(new KeyValuePair<Border, Jogo>(thumb, j));
        }

        foreach (var par in cartoes)
        {
            var capa = await Task.Run(() => Util.Imagem(par.Value.Capa ?? par.Value.Banner));
            var imagem = Arquivo(capa);
            if (imagem != null)
            {
                var pincel = new ImageBrush(imagem) { Stretch = Stretch.UniformToFill };
                RenderOptions.SetBitmapScalingMode(pincel, BitmapScalingMode.NearestNeighbor);
                par.Key.Background = pincel;
            }
        }
    }

    /// <summary>
    /// Merges the notes of every game into one list, newest first by Data, and each card carries a
    /// badge with its game name.
    /// </summary>
    void MontarNovidades()
    {
        listaNovidades.Children.Clear();
        if (catalogo == null) return;
        var notas = catalogo.Jogos.SelectMany(j => j.Notas).OrderByDescending(n => n.Data).ToList();
        if (notas.Count == 0)
            listaNovidades.Children.Add(new TextBlock { Text = "Nenhuma novidade publicada ainda.", Foreground = Pincel("Apagado") });
        foreach (var n in notas) listaNovidades.Children.Add(CartaoNota(n, true));
    }

    /// <summary>
    /// Builds a note card: an optional game badge and the date on one row, then the title and the
    /// formatted body. When Titulo is null, the title becomes "Versão " plus the version.
    /// </summary>
    Border CartaoNota(Nota n, bool comJogo)
    {
        var pilha = new StackPanel();

        var linha = new StackPanel { Orientation = Orientation.Horizontal };
        if (comJogo)
            linha.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(6), Background = Pincel("Dourado"), Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(0, 0, 10, 0),
                Child = new TextBlock { Text = n.JogoNome, Foreground = new SolidColorBrush(Color.FromRgb(0x14, 0x10, 0x0A)), FontSize = 11, FontWeight = FontWeights.Bold }
            });
        // A date left at MinValue, or with a year the check rejects, is hidden; other dates print
        // in pt-BR long form.
        if (n.Data != DateTime.MinValue && n.Data.Year > 2000)
            linha.Children.Add(new TextBlock { Text = n.Data.ToString("dd 'de' MMMM 'de' yyyy", CultureInfo.GetCultureInfo("pt-BR")), Foreground = Pincel("Apagado"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        pilha.Children.Add(linha);

        pilha.Children.Add(new TextBlock
        {
            Text = n.Titulo ?? "Versão " + n.Versao,
            FontFamily = (FontFamily)Window.Resources["FonteTitulo"],
            FontSize = 24, Margin = new Thickness(0, 6, 0, 6)
        });
        pilha.Children.Add(TextoMarkdown(n.Texto));

        return new Border
        {
            CornerRadius = new CornerRadius(14), Background = Pincel("Superficie2"), BorderBrush = Pincel("Borda"),
            BorderThickness = new Thickness(1), Padding = new Thickness(20, 16, 20, 18), Margin = new Thickness(0, 0, 0, 12),
            Child = pilha
        };
    }

    /// <summary>
    /// Renders a small Markdown subset into one wrapping TextBlock. Lines starting with # become
    /// bold white headings without the hashes, "- " and "* " lines become bullets, and text between
    /// ** markers is bold. Blank or null input gives a placeholder.
    /// </summary>
    TextBlock TextoMarkdown(string texto)
    {
        var bloco = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(0xC9, 0xCC, 0xD8)), FontSize = 14, LineHeight = 21 };
        if (string.IsNullOrWhiteSpace(texto)) { bloco.Text = "Sem descrição."; return bloco; }
        bool primeira = true;
        // Carriage returns are removed first so CRLF and LF input split into the same lines.
        foreach (var bruta in texto.Replace("\r", "").Split('\n'))
        {
            var linha = bruta.TrimEnd();
            // A break goes before every line but the first, so blank lines still add vertical
            // space.
            if (!primeira) bloco.Inlines.Add(new LineBreak());
            primeira = false;

            if (linha.StartsWith("#"))
            {
                bloco.Inlines.Add(new Run(linha.TrimStart('#', ' ')) { FontWeight = FontWeights.Bold, Foreground = Brushes.White });
                continue;
            }
            var t = linha.TrimStart();
            // Bullet lines lose their leading indent and get a fixed bullet prefix, while other
            // lines keep their leading spaces.
            if (t.StartsWith("- ") || t.StartsWith("* ")) linha = "  •  " + t.Substring(2);

            // After splitting on **, odd-indexed pieces are bold: "a **b** c" gives "a ", "b" and
            // " c", with "b" bold. Empty pieces, such as those from adjacent markers, add no run.
            var partes = linha.Split(new[] { "**" }, StringSplitOptions.None);
            for (int i = 0; i < partes.Length; i++)
                if (partes[i].Length > 0)
                    bloco.Inlines.Add(new Run(partes[i]) { FontWeight = i % 2 == 1 ? FontWeights.Bold : FontWeights.Normal });
        }
        return bloco;
    }

    /// <summary>
    /// Looks up a named brush in the window resources; a missing key yields null.
    /// </summary>
    Brush Pincel(string nome) => (Brush)Window.Resources[nome];
}
