/*
 * Defines what the launcher works with: release notes, games read from a catalog JSON, the catalog
 * itself, and a small key=value settings file. Catalogo.Carregar downloads the catalog and parses
 * it with Ler into Jogo objects. When the download or the parse fails, it falls back to a copy
 * cached under Programa.Casa. Jogo builds all its disk paths from Programa.Base and its Pasta
 * field, so Programa.Base must be set before any of those properties is read. Install state and
 * the installed version are read from disk on every access rather than stored. Config loads and
 * saves three settings and ignores any I/O failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>Uma versão publicada de um jogo, para a ficha dele.</summary>
class Nota
{
    public string JogoNome;
    public string Titulo;
    public string Versao;
    public DateTime Data;
    public string Texto;
}

/// <summary>
/// Catálogo, jogo e configuração.
///
/// O catálogo é um JSON público no site da VELNOVIO; cada jogo mora no seu próprio
/// repositório do GitHub, com um manifesto.json e as notas da versão nos Releases.
/// Atualizar o catálogo ou um jogo é só mudar esse JSON — o launcher não muda.
/// </summary>
class Jogo
{
    /// <summary>
    /// Filled by Catalogo.Ler from the JSON keys of the same names. Id, Pasta and Exe are required
    /// there, since a game missing any of them is dropped.
    /// </summary>
    public string Id, Nome, Subtitulo, Descricao, Capa, Banner, Manifesto;
    public string Repositorio, Pasta, Exe, LauncherNoJogo, Site, Genero, AtalhoAntigo;
    public List<string> Capturas = new List<string>();

    // Preenchidos depois de ler o manifesto e os releases.
    public string VersaoNova, NotasNova, BaseUrl, Arquivo, Sha256;
    /// <summary>
    /// Package size in bytes from the manifest. It is 0 when the key is absent or not convertible,
    /// and the download then relies on the server's Content-Length for the progress bar.
    /// </summary>
    public long Tamanho;
    public List<Nota> Notas = new List<Nota>();
    /// <summary>
    /// True only when the manifest gave both a version and a package file name.
    /// </summary>
    public bool ManifestoLido;

    /// <summary>
    /// Everything for a game lives under Base\Pasta. The version file sits in Raiz beside the Jogo
    /// folder, not inside it, so swapping the Jogo folder during an update does not carry it away.
    /// </summary>
    public string Raiz { get { return Path.Combine(Programa.Base, Pasta); } }
    public string PastaJogo { get { return Path.Combine(Raiz, "Jogo"); } }
    public string ExeJogo { get { return Path.Combine(PastaJogo, Exe); } }
    public string ArquivoVersao { get { return Path.Combine(Raiz, "versao_instalada.txt"); } }

    /// <summary>
    /// The presence of the exe is the only install test, so a Jogo folder without that exe counts
    /// as not installed.
    /// </summary>
    public bool Instalado { get { return File.Exists(ExeJogo); } }
    public string VersaoInstalada
    {
        // Read from disk on each access and trimmed to drop a trailing newline. It is null when
        // the game is not installed or the version file is missing.
        get { return Instalado && File.Exists(ArquivoVersao) ? File.ReadAllText(ArquivoVersao).Trim() : null; }
    }
    public bool TemAtualizacao
    {
        // A missing installed version is compared as "0", so any manifest version with a positive
        // segment counts as newer. For example, Comparar("1.2", "0") returns 1.
        get { return Instalado && VersaoNova != null && Util.Comparar(VersaoNova, VersaoInstalada ?? "0") > 0; }
    }
}

class Catalogo
{
    /// <summary>
    /// Read from the "launcher" object. Each field is null when that object or key is missing,
    /// which makes AutoInstalacao.Atualizar skip the self-update.
    /// </summary>
    public string LauncherVersao, LauncherUrl, LauncherSha256;
    public List<Jogo> Jogos = new List<Jogo>();

    /// <summary>Busca na internet; se falhar, usa o último guardado em cache.</summary>
    public static Catalogo Carregar()
    {
        var cache = Path.Combine(Programa.Casa, "cache", "catalogo.json");
        string json = null;
        bool doCache = false;
        Catalogo c = null;
        try
        {
            json = Util.BaixarTexto(Programa.UrlCatalogo);
            c = Ler(json);
            // The cache is written only after Ler succeeded, so an unparseable download never
            // replaces the last good copy. The inner try keeps a failed write from discarding the
            // parsed catalog.
            try { File.WriteAllText(cache, json, Encoding.UTF8); } catch { }
        }
        catch
        {
            if (File.Exists(cache)) { json = File.ReadAllText(cache, Encoding.UTF8); doCache = true; }
        }
        // Null here means neither the network nor the cache produced any text.
        if (json == null) return null;
        // Reached for cached text. A cache that fails to parse yields null instead of an
        // exception.
        if (c == null) try { c = Ler(json); } catch { return null; }
        c.DoCache = doCache;
        return c;
    }

    /// <summary>
    /// True when the returned catalog came from the cached copy and not from the network.
    /// </summary>
    public bool DoCache;

    static Catalogo Ler(string json)
    {
        var ser = new JavaScriptSerializer();
        var raiz = ser.Deserialize<Dictionary<string, object>>(json);
        var cat = new Catalogo();

        var launcher = Util.Obj(raiz, "launcher");
        cat.LauncherVersao = Util.Txt(launcher, "versao");
        cat.LauncherUrl = Util.Txt(launcher, "url");
        cat.LauncherSha256 = Util.Txt(launcher, "sha256");

        // A missing "jogos" key, or one that is not an array, leaves the catalog with no games.
        var lista = raiz.ContainsKey("jogos") ? raiz["jogos"] as System.Collections.ArrayList : null;
        if (lista != null) foreach (var item in lista)
        {
            var d = item as Dictionary<string, object>;
            if (d == null) continue;
            var j = new Jogo
            {
                Id = Util.Txt(d, "id"),
                Nome = Util.Txt(d, "nome"),
                Subtitulo = Util.Txt(d, "subtitulo"),
                Descricao = Util.Txt(d, "descricao"),
                Capa = Util.Txt(d, "capa"),
                Banner = Util.Txt(d, "banner"),
                Manifesto = Util.Txt(d, "manifesto"),
                Repositorio = Util.Txt(d, "repositorio"),
                Pasta = Util.Txt(d, "pasta"),
                Exe = Util.Txt(d, "exe"),
                LauncherNoJogo = Util.Txt(d, "launcherNoJogo"),
                Site = Util.Txt(d, "site"),
                Genero = Util.Txt(d, "genero"),
                AtalhoAntigo = Util.Txt(d, "atalhoAntigo"),
            };
            var caps = d.ContainsKey("capturas") ? d["capturas"] as System.Collections.ArrayList : null;
            // Null screenshot entries are skipped, and every other entry is turned into text with
            // ToString.
            if (caps != null) foreach (var c in caps) if (c != null) j.Capturas.Add(c.ToString());
            if (j.Id != null && j.Pasta != null && j.Exe != null) cat.Jogos.Add(j);
        }
        return cat;
    }
}

class Config
{
    /// <summary>
    /// These defaults stay in place when the file or a key is missing. Any value other than "1"
    /// reads back as false.
    /// </summary>
    public bool AutoAtualizar = true;
    public bool FecharAoJogar = true;
    public string UltimoJogo;

    static string Arquivo { get { return Path.Combine(Programa.Casa, "config.txt"); } }

    public static Config Carregar()
    {
        var c = new Config();
        try
        {
            foreach (var l in File.ReadAllLines(Arquivo))
            {
                // The line is split at the first '=', so a value may itself contain '='. Lines
                // without '=' and unknown keys are ignored.
                int i = l.IndexOf('=');
                if (i < 0) continue;
                string k = l.Substring(0, i), v = l.Substring(i + 1);
                if (k == "autoAtualizar") c.AutoAtualizar = v == "1";
                else if (k == "fecharAoJogar") c.FecharAoJogar = v == "1";
                else if (k == "ultimoJogo") c.UltimoJogo = v;
            }
        }
        catch { }
        return c;
    }

    public void Salvar()
    {
        try
        {
            // Rewrites the whole file each time. A null UltimoJogo is written as empty and reads
            // back as an empty string, not null.
            File.WriteAllLines(Arquivo, new[]
            {
                "autoAtualizar=" + (AutoAtualizar ? "1" : "0"),
                "fecharAoJogar=" + (FecharAoJogar ? "1" : "0"),
                "ultimoJogo=" + (UltimoJogo ?? ""),
            });
        }
        catch { }
    }
}
