using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

// Os testes dividem Programa.Base, Casa e UrlCatalogo.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Cada teste monta numa pasta temporária o catálogo, o manifesto e os pacotes, servidos por
/// file:// como o launcher os lê da internet.
/// </summary>
public class LauncherTestes : IDisposable
{
    const string ShaErrado = "0000000000000000000000000000000000000000000000000000000000000000";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty folder under the
    /// temp path.
    /// </summary>
    readonly string pasta = Path.Combine(Path.GetTempPath(), "velnovio-" + Guid.NewGuid().ToString("N"));

    public LauncherTestes()
    {
        // Como o Main faz.
        Programa.Base = Path.Combine(pasta, "Programs");
        Programa.Casa = Path.Combine(Programa.Base, "VELNOVIO");
        // The test at 147 writes straight into cache, so the folder must exist before any test
        // runs.
        Directory.CreateDirectory(Path.Combine(Programa.Casa, "cache"));
        Programa.UrlCatalogo = Url("catalogo.json");
        // Only "sumido" is complete, and its manifesto points at the manifest.json that Publicar
        // writes. The other three entries each lack id, pasta or exe, and the catalog test expects
        // them to be dropped.
        File.WriteAllText(Path.Combine(pasta, "catalogo.json"), "{\"launcher\":{\"versao\":\"2.0\"},\"jogos\":["
            + "{\"id\":\"sumido\",\"nome\":\"Sumido\",\"pasta\":\"Sumido\",\"exe\":\"Sumido.exe\",\"repositorio\":\"velnovio/sumido\",\"manifesto\":\"" + Url("manifest.json") + "\"},"
            + "{\"id\":\"sem-pasta\",\"exe\":\"x.exe\"},{\"nome\":\"Sem id\",\"pasta\":\"x\",\"exe\":\"x.exe\"},{\"id\":\"sem-exe\",\"pasta\":\"y\"}]}");
    }

    public void Dispose()
    {
        // A delete that fails is ignored, so cleanup never fails a test.
        try { Directory.Delete(pasta, true); } catch { }
    }

    string Url(string nome) => new Uri(Path.Combine(pasta, nome)).AbsoluteUri;

    /// <summary>Publica um zip com a pasta por cima e o manifesto que aponta para ele.</summary>
    void Publicar(string versao, bool comExe = true, string sha = null)
    {
        var origem = Path.Combine(pasta, "pacote");
        // Clears the previous package, so a call with comExe false doesn't still carry a
        // Sumido.exe from an earlier call.
        if (Directory.Exists(origem)) Directory.Delete(origem, true);
        Directory.CreateDirectory(Path.Combine(origem, "Sumido"));
        // The file's content is the version string, so a test can read the extracted exe to see
        // which package landed.
        File.WriteAllText(Path.Combine(origem, "Sumido", comExe ? "Sumido.exe" : "leia.txt"), versao);
        var zip = Path.Combine(pasta, "sumido-" + versao + ".zip");
        // ZipFile.CreateFromDirectory throws if the target zip already exists, so republishing the
        // same version removes it first.
        File.Delete(zip);
        ZipFile.CreateFromDirectory(origem, zip);
        // The hash is the zip's real SHA-256 unless the test passes sha, and tamanho is the zip's
        // actual length.
        File.WriteAllText(Path.Combine(pasta, "manifest.json"), "{\"versao\":\"" + versao + "\",\"notas\":\"Notas da " + versao
            + "\",\"windows\":{\"arquivo\":\"" + Path.GetFileName(zip) + "\",\"sha256\":\"" + (sha ?? Util.Sha256(zip)) + "\",\"tamanho\":" + new FileInfo(zip).Length + "}}");
    }

    /// <summary>
    /// Each call reloads the catalog, which is why tests fetch a new Jogo after every Publicar.
    /// </summary>
    static Jogo Sumido() => Catalogo.Carregar().Jogos.Single(j => j.Id == "sumido");

    // Como o Silencioso chama.
    static bool Conferir(Jogo jogo) => Instalador.ConferirEAtualizar(jogo, false, new Progresso(Console.WriteLine, p => { })).Result;

    [Fact]
    public void InstalaEDepoisAtualizaPeloCatalogo()
    {
        Publicar("1.0");
        var jogo = Sumido();
        Assert.True(Conferir(jogo));
        Assert.Equal("1.0", jogo.VersaoInstalada);

        Publicar("1.1");
        jogo = Sumido();
        Assert.True(Conferir(jogo));
        Assert.Equal("1.1", File.ReadAllText(jogo.ExeJogo));
        Assert.Equal("1.1", jogo.VersaoInstalada);
        // After the update the game root holds only Jogo and versao_instalada.txt, with no
        // download left behind.
        Assert.Equal(new[] { "Jogo", "versao_instalada.txt" }, Directory.GetFileSystemEntries(jogo.Raiz).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
    }

    [Fact]
    public void SemJogoInstaladoFalhaSemDeixarNada()
    {
        // The manifest carries ShaErrado instead of the zip's own hash. With nothing installed,
        // the test expects failure and no game folder or _download.zip.
        Publicar("1.0", sha: ShaErrado);
        var jogo = Sumido();
        Assert.False(Conferir(jogo));
        Assert.False(Directory.Exists(jogo.PastaJogo));
        Assert.False(File.Exists(Path.Combine(jogo.Raiz, "_download.zip")));

        // A package with no exe, and then a missing manifest, must each also fail.
        Publicar("1.0", comExe: false);
        Assert.False(Conferir(Sumido()));
        Assert.False(jogo.Instalado);

        File.Delete(Path.Combine(pasta, "manifest.json"));
        Assert.False(Conferir(Sumido()));
    }

    [Fact]
    public void ComJogoInstaladoFalhaMantemAVersaoAnterior()
    {
        Publicar("1.0");
        Conferir(Sumido());

        // With 1.0 installed, a failed update still returns true and keeps the old version.
        Publicar("1.1", sha: ShaErrado);
        var jogo = Sumido();
        Assert.True(Conferir(jogo));
        Assert.Equal("1.0", jogo.VersaoInstalada);

        File.Delete(Path.Combine(pasta, "manifest.json"));
        Assert.True(Conferir(jogo = Sumido()));
        Assert.Equal("1.0", jogo.VersaoInstalada);
    }

    [Fact]
    public void DesinstalarApagaOJogoEAVersao()
    {
        Publicar("1.0");
        var jogo = Sumido();
        Conferir(jogo);
        Instalador.Desinstalar(jogo);
        Assert.False(jogo.Instalado);
        Assert.False(File.Exists(jogo.ArquivoVersao));
    }

    [Fact]
    public void CatalogoUsaOCacheSemConexaoEDescartaJogosIncompletos()
    {
        var cat = Catalogo.Carregar();
        Assert.False(cat.DoCache);
        Assert.Equal("2.0", cat.LauncherVersao);
        Assert.Equal(new[] { "sumido" }, cat.Jogos.Select(j => j.Id));

        // Uma página de erro no lugar do JSON cai no cache sem estragá-lo.
        File.WriteAllText(Path.Combine(pasta, "erro.json"), "<html>erro</html>");
        Programa.UrlCatalogo = Url("erro.json");
        Assert.True(Catalogo.Carregar().DoCache);

        // An unreachable URL falls back to the cache saved by the first load, which still holds
        // the one game.
        Programa.UrlCatalogo = Url("sumiu.json");
        cat = Catalogo.Carregar();
        Assert.True(cat.DoCache);
        Assert.Single(cat.Jogos);

        // Null when the cache itself is unreadable or missing.
        File.WriteAllText(Path.Combine(Programa.Casa, "cache", "catalogo.json"), "<html>erro</html>");
        Assert.Null(Catalogo.Carregar());
        File.Delete(Path.Combine(Programa.Casa, "cache", "catalogo.json"));
        Assert.Null(Catalogo.Carregar());
    }

    [Fact]
    public void NotasVemDoCacheDosReleasesOuDoManifesto()
    {
        var jogo = Sumido();
        var cache = Path.Combine(Programa.Casa, "cache", "notas_sumido.json");
        // The draft release must be skipped, and the leading v of the tag dropped, giving Versao
        // "1.2".
        File.WriteAllText(cache, "[{\"tag_name\":\"v1.3\",\"draft\":true},"
            + "{\"tag_name\":\"v1.2\",\"name\":\"Versão 1.2\",\"body\":\"Novo\",\"published_at\":\"2026-01-02T10:00:00Z\",\"draft\":false}]");
        Instalador.LerNotas(jogo);
        var nota = Assert.Single(jogo.Notas);
        Assert.Equal("1.2", nota.Versao);
        Assert.Equal("Versão 1.2", nota.Titulo);
        Assert.Equal(new DateTime(2026, 1, 2, 10, 0, 0, DateTimeKind.Utc), nota.Data.ToUniversalTime());

        // With an empty releases cache, the notes come from the manifest's notas once LerManifesto
        // has run.
        File.WriteAllText(cache, "[]");
        Publicar("1.0");
        Instalador.LerManifesto(jogo);
        Instalador.LerNotas(jogo);
        Assert.Equal("Notas da 1.0", Assert.Single(jogo.Notas).Texto);
    }

    [Fact]
    public void ConfigGuardaEDevolveAsOpcoes()
    {
        var config = Config.Carregar();
        // With no saved config, both options default to true.
        Assert.True(config.AutoAtualizar && config.FecharAoJogar);
        config.AutoAtualizar = false;
        config.UltimoJogo = "sumido";
        config.Salvar();

        var lida = Config.Carregar();
        Assert.False(lida.AutoAtualizar);
        Assert.True(lida.FecharAoJogar);
        Assert.Equal("sumido", lida.UltimoJogo);
    }

    [Fact]
    public void CompararVersoesPorNumero()
    {
        // Parts compare as numbers, so 10 beats 9. Missing parts count as zero and a leading v is
        // ignored.
        Assert.True(Util.Comparar("1.10", "1.9") > 0);
        Assert.True(Util.Comparar("1.0", "1.0.1") < 0);
        Assert.Equal(0, Util.Comparar("v1.0", "1.0.0"));
    }
}
