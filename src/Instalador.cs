using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// Baixa o pacote INTEIRO da versão nova com uma barra de progresso, confere o
/// sha256 do arquivo e extrai no lugar da pasta Jogo/.
///
/// Como funciona:
///   1. O jogo publica um manifesto.json no próprio repositório:
///        base_url    pasta pública dos arquivos
///        versao      string da versão nova
///        notas       texto da versão nova
///        windows     arquivo (nome do pacote zip), sha256 (hash do pacote) e
///                    tamanho (bytes, para a barra andar antes de saber o total)
///   2. Se a versão nova for maior que a instalada, o launcher baixa o pacote e
///      substitui a pasta Jogo/. Se o hash não bater, apaga o pacote e desiste.
///   3. Se o jogo não estiver instalado, a primeira instalação cai aqui também.
///   4. Se a conexão falhar e o jogo já estiver instalado, joga a versão instalada
///      com o aviso de que não deu pra conferir atualização.
/// </summary>
static class Instalador
{
    /// <summary>
    /// Returns true only when both versao and windows.arquivo are present. If the download or parse
    /// fails, it returns false and sets no fields.
    /// </summary>
    public static bool LerManifesto(Jogo jogo)
    {
        try
        {
            var ser = new JavaScriptSerializer();
            var d = ser.Deserialize<Dictionary<string, object>>(Util.BaixarTexto(jogo.Manifesto));
            var win = Util.Obj(d, "windows");
            jogo.VersaoNova = Util.Txt(d, "versao");
            jogo.NotasNova = Util.Txt(d, "notas");
            jogo.BaseUrl = Util.Txt(d, "base_url");
            jogo.Arquivo = Util.Txt(win, "arquivo");
            jogo.Sha256 = Util.Txt(win, "sha256");
            // Tamanho is 0 when the value is missing or not numeric. The download then depends on
            // Content-Length alone for progress.
            jogo.Tamanho = Util.Num(win, "tamanho");
            jogo.ManifestoLido = jogo.VersaoNova != null && jogo.Arquivo != null;
            return jogo.ManifestoLido;
        }
        catch { return false; }
    }

    /// <summary>Histórico do jogo desde que foi lançado, para a ficha dele.</summary>
    public static void LerNotas(Jogo jogo)
    {
        if (string.IsNullOrEmpty(jogo.Repositorio)) return;
        var cache = Path.Combine(Programa.Casa, "cache", "notas_" + jogo.Id + ".json");
        string json = null;
        try
        {
            // Only the 30 most recent releases are requested. The cache is overwritten only after
            // a successful download; on failure the last cached copy is read instead.
            json = Util.BaixarTexto("https://api.github.com/repos/" + jogo.Repositorio + "/releases?per_page=30");
            File.WriteAllText(cache, json, Encoding.UTF8);
        }
        catch { if (File.Exists(cache)) json = File.ReadAllText(cache, Encoding.UTF8); }

        var lista = new List<Nota>();
        if (json != null)
        {
            try
            {
                var ser = new JavaScriptSerializer();
                var releases = ser.Deserialize<ArrayList>(json);
                foreach (var item in releases)
                {
                    var d = item as Dictionary<string, object>;
                    // Convert.ToString turns the boolean true into "True", which is why that
                    // string is compared here.
                    if (d == null || Util.Txt(d, "draft") == "True") continue;
                    DateTime data;
                    // If parsing fails, data stays DateTime.MinValue.
                    DateTime.TryParse(Util.Txt(d, "published_at") ?? "", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out data);
                    lista.Add(new Nota
                    {
                        JogoNome = jogo.Nome,
                        Versao = (Util.Txt(d, "tag_name") ?? "").TrimStart('v', 'V'),
                        Titulo = Util.Txt(d, "name") ?? Util.Txt(d, "tag_name"),
                        Data = data.ToLocalTime(),
                        Texto = Util.Txt(d, "body") ?? "",
                    });
                }
            }
            catch { }
        }

        // Se ainda não tem nota nenhuma mas o manifesto tem, mostra ela mesmo assim:
        // jogo novinho, ainda sem Release formal, vale aparecer algum texto.
        if (lista.Count == 0 && jogo.VersaoNova != null && !string.IsNullOrEmpty(jogo.NotasNova))
            lista.Add(new Nota { JogoNome = jogo.Nome, Versao = jogo.VersaoNova, Titulo = jogo.Nome + " " + jogo.VersaoNova, Texto = jogo.NotasNova });

        jogo.Notas = lista;
    }

    /// <summary>Garante que o jogo está no dia. Toda a rede corre aqui, fora da interface.</summary>
    public static System.Threading.Tasks.Task<bool> ConferirEAtualizar(Jogo jogo, bool forcar, Progresso p)
    {
        // Everything here runs on a thread-pool thread, so the Progresso callbacks are invoked off
        // the UI thread.
        return System.Threading.Tasks.Task.Run(() =>
        {
            p.Mensagem("Procurando atualização...");
            // Being offline with the game already installed still returns true, so the installed
            // version can be played.
            if (!LerManifesto(jogo))
            {
                if (jogo.Instalado)
                {
                    p.Mensagem("Sem conexão: jogando a versão instalada.");
                    return true;
                }
                p.Mensagem("Não foi possível conectar para baixar o jogo. Confira a internet e tente de novo.");
                return false;
            }

            // forcar reinstalls even when the installed version is current.
            bool precisa = forcar || !jogo.Instalado || jogo.TemAtualizacao;
            if (!precisa)
            {
                p.Mensagem("Versão " + jogo.VersaoInstalada + " — atualizado.");
                return true;
            }

            try
            {
                Instalar(jogo, p);
                p.Mensagem("Pronto! Versão " + jogo.VersaoNova + " instalada.");
                return true;
            }
            catch (Exception ex)
            {
                p.Mensagem("Não deu para instalar: " + ex.Message + (jogo.Instalado ? " Você ainda pode jogar a versão anterior." : ""));
                // A failed update still returns true when an earlier install is present.
                return jogo.Instalado;
            }
        });
    }

    static void Instalar(Jogo jogo, Progresso p)
    {
        // Without base_url, the package is taken from next to the manifest. For example,
        // ".../x/manifesto.json" with arquivo "p.zip" gives ".../x/p.zip".
        string link = jogo.BaseUrl != null
            ? jogo.BaseUrl.TrimEnd('/') + "/" + jogo.Arquivo
            : jogo.Manifesto.Substring(0, jogo.Manifesto.LastIndexOf('/') + 1) + jogo.Arquivo;

        Directory.CreateDirectory(jogo.Raiz);
        var tmp = Path.Combine(jogo.Raiz, "_download.zip");
        var novo = Path.Combine(jogo.Raiz, "_novo");
        var antigo = Path.Combine(jogo.Raiz, "_antigo");

        p.Mensagem((jogo.Instalado ? "Baixando a versão " : "Baixando ") + jogo.VersaoNova
            + (jogo.Tamanho > 0 ? " (" + Util.Megas(jogo.Tamanho) + ")" : "") + "...");
        Util.BaixarArquivo(link, tmp, jogo.Tamanho, p.Fracao);

        if (jogo.Sha256 != null)
        {
            p.Mensagem("Conferindo os arquivos...");
            if (!Util.Sha256(tmp).Equals(jogo.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(tmp);
                // The message starts lowercase because ConferirEAtualizar appends it after "Não
                // deu para instalar: ".
                throw new Exception("o arquivo chegou corrompido. Tente de novo.");
            }
        }

        p.Mensagem("Extraindo...");
        if (Directory.Exists(novo)) Directory.Delete(novo, true);
        ZipFile.ExtractToDirectory(tmp, novo);
        File.Delete(tmp);

        // Se o zip tiver a pasta por cima, desce uma vez.
        string conteudo = novo;
        var subs = Directory.GetDirectories(novo);
        // One wrapping folder is stripped. A zip that holds only "Jogo v1/" and no top-level files
        // is installed from inside that folder.
        if (subs.Length == 1 && Directory.GetFiles(novo).Length == 0) conteudo = subs[0];

        if (!File.Exists(Path.Combine(conteudo, jogo.Exe)))
            throw new Exception("o pacote baixado não tem o jogo.");

        p.Mensagem("Instalando...");
        // The old Jogo/ is moved aside before the new folder moves in. This order is what makes
        // the rollback below possible.
        if (Directory.Exists(antigo)) Directory.Delete(antigo, true);
        if (Directory.Exists(jogo.PastaJogo))
        {
            // Com o jogo aberto o Windows tranca os arquivos. Tenta algumas vezes antes de desistir.
            int tentativas = 0;
            while (true)
            {
                try { Directory.Move(jogo.PastaJogo, antigo); break; }
                catch (Exception ex)
                {
                    if (!(ex is IOException) && !(ex is UnauthorizedAccessException)) throw;
                    // Gives up after 21 attempts 500 ms apart, about 10 seconds. Errors other than
                    // IO or access errors are rethrown immediately.
                    if (tentativas++ >= 20) throw new Exception("feche o jogo e tente de novo.");
                    System.Threading.Thread.Sleep(500);
                }
            }
        }
        try { Directory.Move(conteudo, jogo.PastaJogo); }
        catch
        {
            // If the new folder cannot be moved in, the previous install is put back before
            // rethrowing.
            if (Directory.Exists(antigo)) Directory.Move(antigo, jogo.PastaJogo);
            throw;
        }
        // The version file is written only after the swap succeeds, so a failed install keeps
        // reporting the old version.
        File.WriteAllText(jogo.ArquivoVersao, jogo.VersaoNova);

        // Limpa o que sobrou, sem travar se algum arquivo ainda estiver em uso.
        try
        {
            if (Directory.Exists(antigo)) Directory.Delete(antigo, true);
            if (Directory.Exists(novo)) Directory.Delete(novo, true);
        }
        catch { }

        // Runs after every successful install, so the launcher copy inside Raiz matches the
        // current exe.
        AutoInstalacao.CopiaNoJogo(jogo);
    }

    public static void Desinstalar(Jogo jogo)
    {
        // Only Jogo/ and the version file are removed. Anything else under Raiz, such as the
        // launcher copy, stays.
        if (Directory.Exists(jogo.PastaJogo)) Directory.Delete(jogo.PastaJogo, true);
        if (File.Exists(jogo.ArquivoVersao)) File.Delete(jogo.ArquivoVersao);
    }
}
