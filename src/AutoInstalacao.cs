using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

/// <summary>
/// Mantém o próprio launcher em ordem, a cada abertura:
///
///  • Copia-se para Programs\VELNOVIO\ e refaz os atalhos .lnk do launcher e os dos
///    jogos que já existem.
///  • Se o catálogo trouxer uma versão MAIOR do launcher, baixa, confere o sha256,
///    troca o exe e relança.
/// </summary>
static class AutoInstalacao
{
    public static string ExeAtual { get { return Assembly.GetExecutingAssembly().Location; } }
    public static string ExeCasa { get { return Path.Combine(Programa.Casa, Programa.NomeExe); } }
    /// <summary>
    /// Self-copy, shortcuts and self-update only run when Base is exactly the default
    /// LocalApplicationData\Programs. Passing --base turns them all off. The check is a plain
    /// string comparison, so a different casing or a trailing separator also counts as non-default.
    /// </summary>
    static bool PastaPadrao { get { return Programa.Base == Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"); } }

    /// <summary>Recoloca o launcher na pasta do VELNOVIO e conserta os atalhos.</summary>
    public static void Instalar(Catalogo cat)
    {
        // Sobra de uma troca anterior.
        try { foreach (var velho in Directory.GetFiles(Programa.Casa, "*.old")) File.Delete(velho); }
        catch { }

        // The *.old cleanup above runs even with a non-default Base. Everything past here writes
        // into the user's profile.
        if (!PastaPadrao) return;

        // Atalhos do launcher na Área de Trabalho e no menu Iniciar.
        if (!Igual(ExeAtual, ExeCasa))
            try { File.Copy(ExeAtual, ExeCasa, true); } catch { }
        // Launcher shortcuts are rewritten on every start and always point at ExeCasa, even when
        // the copy above failed.
        Atalho(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "VELNOVIO Launcher.lnk"), ExeCasa, "");
        Atalho(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "VELNOVIO Launcher.lnk"), ExeCasa, "");
        if (cat == null) return;

        // Atalhos dos jogos: só onde já existe um .lnk com o nome antigo do atalho
        // ou com o nome do jogo.
        foreach (var jogo in cat.Jogos)
        {
            foreach (var pasta in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs })
            {
                // AtalhoAntigo takes precedence over Nome. Only .lnk files that already exist are
                // retargeted; no new game shortcuts are created.
                var lnk = Path.Combine(Environment.GetFolderPath(pasta), (jogo.AtalhoAntigo ?? jogo.Nome) + ".lnk");
                if (File.Exists(lnk)) Atalho(lnk, ExeCasa, "--jogo " + jogo.Id);
            }
            if (jogo.Instalado) CopiaNoJogo(jogo);
        }
    }

    /// <summary>Deixa uma cópia do launcher na pasta de cada jogo.</summary>
    public static void CopiaNoJogo(Jogo jogo)
    {
        if (!PastaPadrao || string.IsNullOrEmpty(jogo.LauncherNoJogo)) return;
        var copia = Path.Combine(jogo.Raiz, jogo.LauncherNoJogo);
        if (Igual(ExeAtual, copia)) return;
        try { File.Copy(ExeAtual, copia, true); } catch { }
    }

    static bool Igual(string a, string b)
    {
        try
        {
            if (string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase)) return true;
            // Equal paths are the fast path. Otherwise files are hashed only when their lengths
            // match. Any IO error counts as "different", so the caller copies again.
            return File.Exists(b) && new FileInfo(a).Length == new FileInfo(b).Length && Util.Sha256(a) == Util.Sha256(b);
        }
        catch { return false; }
    }

    public static bool Atualizar(Catalogo cat)
    {
        if (!PastaPadrao || cat == null || cat.LauncherVersao == null || cat.LauncherUrl == null) return false;
        // Only a strictly greater catalog version triggers an update. For example, "2.0" and
        // "2.0.0" compare equal.
        if (Util.Comparar(cat.LauncherVersao, Programa.Versao) <= 0) return false;

        try
        {
            var novo = ExeCasa + ".novo";
            Util.BaixarArquivo(cat.LauncherUrl, novo, 0, p => { });
            if (cat.LauncherSha256 != null && !Util.Sha256(novo).Equals(cat.LauncherSha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(novo);
                return false;
            }
            // Não apaga o que está rodando (Windows trava o .exe em uso): rebatiza o antigo.
            if (File.Exists(ExeCasa))
            {
                // The Ticks suffix makes every renamed exe unique, so a leftover from an earlier
                // swap never blocks the Move. Instalar deletes these *.old files on the next
                // start.
                var velho = ExeCasa + "." + DateTime.Now.Ticks + ".old";
                File.Move(ExeCasa, velho);
            }
            File.Move(novo, ExeCasa);
            // Arguments containing spaces are re-quoted so the relaunched process receives the
            // same argument list.
            var argumentos = string.Join(" ", Programa.Argumentos.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a));
            // A true result means a new instance of the launcher has already been started.
            Process.Start(new ProcessStartInfo(ExeCasa, argumentos) { UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }

    // .lnk por WScript.Shell (COM nativo), sem ferramenta externa.
    static void Atalho(string lnk, string alvo, string argumentos)
    {
        try
        {
            // WScript.Shell is late-bound, so no interop reference is needed. Every failure is
            // swallowed, so a shortcut problem never stops startup.
            var shellTipo = Type.GetTypeFromProgID("WScript.Shell");
            var shell = Activator.CreateInstance(shellTipo);
            var sc = shellTipo.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            var t = sc.GetType();
            t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { alvo });
            t.InvokeMember("Arguments", BindingFlags.SetProperty, null, sc, new object[] { argumentos });
            t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(alvo) });
            t.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { alvo + ",0" });
            t.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "VELNOVIO Launcher" });
            t.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
        }
        catch { }
    }
}
