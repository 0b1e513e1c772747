/*
 * Shared helpers: a pair of progress callbacks, HTTP text and streamed file downloads with the
 * launcher's user agent, an image disk cache, SHA-256 hex digests, dotted-version comparison,
 * tolerant readers for JavaScriptSerializer dictionaries, and size formatting. The installer and
 * the self-update use the download and hash helpers to fetch a package and check it against a
 * published hex hash. The JSON readers return null or 0 instead of throwing, so callers test for
 * missing values rather than catching exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

class Progresso
{
    public readonly Action<string> Mensagem;
    /// <summary>
    /// Called from whatever thread runs the download, which for game installs is the Task.Run
    /// worker in ConferirEAtualizar.
    /// </summary>
    public readonly Action<double> Fracao; // de 0 a 1

    public Progresso(Action<string> mensagem, Action<double> fracao)
    {
        Mensagem = mensagem;
        Fracao = fracao;
    }
}

/// <summary>
/// Funções pequenas sem dono certo: ler JSON, baixar, abrir.
/// Nada de OAuth, token ou senha embutida: é tudo repositório público.
/// </summary>
static class Util
{
    public static string Agente { get { return "VELNOVIO-Launcher/" + Programa.Versao; } }

    public static string BaixarTexto(string url)
    {
        using (var c = new WebClient())
        {
            c.Encoding = Encoding.UTF8;
            c.Headers[HttpRequestHeader.UserAgent] = Agente;
            // The Accept header is added only for GitHub API URLs, such as the releases list read
            // for game notes.
            if (url.Contains("api.github.com")) c.Headers[HttpRequestHeader.Accept] = "application/vnd.github+json";
            return c.DownloadString(url);
        }
    }

    /// <summary>Baixa um arquivo mostrando o progresso (0 a 1) em "progresso".</summary>
    public static void BaixarArquivo(string url, string destino, long tamanhoEsperado, Action<double> progresso)
    {
        // Baixa em fluxo, então o pacote todo nunca fica na memória.
        var req = WebRequest.Create(url);
        var http = req as HttpWebRequest;
        if (http != null)
        {
            http.UserAgent = Agente;
            http.AllowAutoRedirect = true;
        }
        using (var resp = req.GetResponse())
        using (var origem = resp.GetResponseStream())
        using (var destinoArq = File.Create(destino))
        {
            // The server's Content-Length is preferred, with the manifest size as fallback. When
            // both are 0, no intermediate progress is reported, only the final 1.
            long total = resp.ContentLength > 0 ? resp.ContentLength : tamanhoEsperado;
            var buf = new byte[81920];
            long feitos = 0;
            int n;
            var ultimo = Stopwatch.StartNew();
            while ((n = origem.Read(buf, 0, buf.Length)) > 0)
            {
                destinoArq.Write(buf, 0, n);
                feitos += n;
                // Reports progress at most about once every 80 ms, so a fast download reading many
                // 80 KB blocks triggers only a few callbacks.
                if (ultimo.ElapsedMilliseconds > 80 && total > 0)
                {
                    ultimo.Restart();
                    progresso((double)feitos / total);
                }
            }
        }
        // Sent after the streams are closed, and sent even when the total was unknown.
        progresso(1);
    }

    /// <summary>Imagem que já está no site (capa, banner, capturas). Cacheia em disco.</summary>
    public static string Imagem(string url)
    {
        Uri uri;
        if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri)) return null;

        // The same URL always maps to the same file: the first 24 hex digits of the URL's hash
        // plus the extension of the URL path. A query string does not affect the extension.
        string nome = Sha256Texto(url).Substring(0, 24) + Path.GetExtension(uri.AbsolutePath);
        var cache = Path.Combine(Programa.Casa, "cache", nome);
        // A cached copy younger than three days is used without touching the network.
        if (File.Exists(cache) && (DateTime.Now - File.GetLastWriteTime(cache)).TotalDays < 3) return cache;

        try
        {
            // Downloads to .tmp and swaps only on success, so a failed download leaves the older
            // cached copy in place and it is still returned.
            var tmp = cache + ".tmp";
            BaixarArquivo(url, tmp, 0, p => { });
            if (File.Exists(cache)) File.Delete(cache);
            File.Move(tmp, cache);
        }
        catch { }
        return File.Exists(cache) ? cache : null;
    }

    public static string Sha256(string caminho)
    {
        using (var sha = SHA256.Create())
        using (var f = File.OpenRead(caminho))
            return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
    }

    static string Sha256Texto(string s)
    {
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>-1, 0 ou 1 comparando "1.2.3".</summary>
    public static int Comparar(string a, string b)
    {
        // A leading "v" or "V" is stripped, then the text is split at dots.
        var x = (a ?? "").Trim().TrimStart('v', 'V').Split('.');
        var y = (b ?? "").Trim().TrimStart('v', 'V').Split('.');
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            int p = 0, q = 0;
            // Missing or non-numeric segments count as 0, so "1.2" equals "1.2.0". Segments
            // compare as numbers: "1.10" against "1.9" compares 10 with 9 and returns 1.
            if (i < x.Length) int.TryParse(x[i], out p);
            if (i < y.Length) int.TryParse(y[i], out q);
            if (p != q) return p.CompareTo(q);
        }
        return 0;
    }

    // JSON lido com JavaScriptSerializer (vem com o .NET, não precisa baixar nada).
    public static string Txt(Dictionary<string, object> d, string k)
    {
        object v;
        if (d == null || !d.TryGetValue(k, out v) || v == null) return null;
        string s = Convert.ToString(v, CultureInfo.InvariantCulture);
        // Empty text counts as missing. Non-string values are converted to text, so a JSON true
        // becomes "True", which is what the draft check in LerNotas tests.
        return s.Length != 0 ? s : null;
    }
    public static long Num(Dictionary<string, object> d, string k)
    {
        object v;
        if (d == null || !d.TryGetValue(k, out v) || v == null) return 0;
        // Accepts whatever numeric type the serializer produced. Anything that will not convert
        // yields 0.
        try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); }
        catch { return 0; }
    }
    public static Dictionary<string, object> Obj(Dictionary<string, object> d, string k)
    {
        object v;
        // Null when the key is missing or its value is not a JSON object.
        return d != null && d.TryGetValue(k, out v) ? v as Dictionary<string, object> : null;
    }

    public static string Megas(long bytes)
    {
        // Divides by 1048576 and uses a comma as the decimal mark, so 5242880 bytes becomes "5,0
        // MB".
        return (bytes / 1048576.0).ToString("0.0", CultureInfo.GetCultureInfo("pt-BR")) + " MB";
    }

    public static void Abrir(string caminhoOuUrl)
    {
        // Shell execute lets the same call open a URL in the default browser or a file or folder.
        // Any failure is silently ignored.
        try { Process.Start(new ProcessStartInfo(caminhoOuUrl) { UseShellExecute = true }); }
        catch { }
    }
}
