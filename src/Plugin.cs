/*
 * Boots the translator under BepInEx. Load picks the data folder, reads config.txt, loads the
 * dictionary and rules, then installs Harmony prefixes on the enabled text setters. Status lines
 * gather in the Diag queue and are written to the log once, at the end of Load. Each step catches
 * and reports its own exceptions, so a missing file or method disables only its own feature.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace TraducaoLog;

// Tradutor de texto de interface: aplica o dicionário e as regras nos setters de texto do jogo.
// Cada gancho liga e desliga por config.txt sem mexer em código.
[BepInPlugin("fm27.ptbr.traducaolog", "TraducaoLog", Versao.Numero)]
public class Plugin : BasePlugin
{
    // Pasta dos arquivos de dados: a da DLL, se tiver dicionario.tsv, senão BepInEx/TraducaoLog.
    internal static string Dir;
    private const int MaxEntradas = 300000;
    internal static readonly ConcurrentDictionary<string, Entry> Seen = new(StringComparer.Ordinal);
    internal static readonly ConcurrentQueue<Entry> Novos = new();
    /// <summary>
    /// Load drains this queue into the BepInEx log as its last step.
    /// </summary>
    internal static readonly ConcurrentQueue<string> Diag = new();

    // ---- diagnóstico: o que de fato entra e dispara no jogo, para aferir a cobertura ----
    internal static readonly ConcurrentDictionary<string, int> Hits = new();
    internal static readonly ConcurrentDictionary<string, int> Falhas = new();
    /// <summary>
    /// AddOrUpdate returns 1 only for an origin's first failure, so only that failure is queued
    /// with its exception type and message. Exceptions from the reporting itself are swallowed, so
    /// a hook cannot throw from here.
    /// </summary>
    internal static void Falha(string origem, Exception e)
    { try { if (Falhas.AddOrUpdate(origem, 1, (_, v) => v + 1) == 1)
        Diag.Enqueue("FALHA " + origem + ": " + e.GetType().Name + " " + e.Message); } catch { } }
    internal static void Registrar(string s, string ponto) { }

    private static readonly object _flushLock = new();
    private static Timer _timer;

    internal sealed class Entry
    {
        public string Text;
        public string Ponto;
        public int Count;
    }

    /// <summary>
    /// Uses the running assembly's folder when it holds dicionario.tsv. An empty Location or any
    /// exception falls back to TraducaoLog under the BepInEx root.
    /// </summary>
    private static string PastaDeDados()
    {
        try
        {
            var onde = System.Reflection.Assembly.GetExecutingAssembly().Location;
            var dll = string.IsNullOrEmpty(onde) ? null : Path.GetDirectoryName(onde);
            if (dll != null && File.Exists(Path.Combine(dll, "dicionario.tsv"))) return dll;
        }
        catch (Exception e) { Falha("PastaDeDados", e); }
        return Path.Combine(Paths.BepInExRootPath, "TraducaoLog");
    }

    public override void Load()
    {
        try { Dir = PastaDeDados(); Directory.CreateDirectory(Dir); }
        catch (Exception e) { Falha("Load.pasta", e); }
        try
        {
            var cfg = LerConfig();
            // Turns off per-text logging in Patches before any hook can fire.
            Patches.LerTexto = false;
            var h = new Harmony("fm27.ptbr.traducaolog");
            var pf = typeof(Patches);

            // Carregado antes dos ganchos: o texto já aparece traduzido desde o primeiro
            // texto, e não depois do primeiro que ele calhar de chamar.
            if (Ligado(cfg, "UI.Traduzir"))
            {
                try
                {
                    Dicionario.Carregar(Path.Combine(Dir, "dicionario.tsv"));
                    // The flag is set only after Carregar returns, so a missing or unreadable
                    // dictionary leaves the hooks installed but passing text through unchanged.
                    Patches.Traduzir = true;
                    Diag.Enqueue("DICIONARIO carregado: " + Dicionario.Carregadas + " entradas" +
                        (Dicionario.Ignoradas > 0 ? " (" + Dicionario.Ignoradas + " linhas fora do formato ignoradas)" : ""));
                }
                catch (Exception e) { Diag.Enqueue("FALHOU dicionario: " + e.GetType().Name + " " + e.Message); }
            }
            if (Ligado(cfg, "UI.Regras"))
            {
                try
                {
                    // Sem este callback os avisos de Regras não chegavam ao log.
                    Regras.Aviso = m => Log.LogWarning(m);
                    Regras.Carregar(Path.Combine(Dir, "regras.tsv"), Path.Combine(Dir, "generos.tsv"));
                    // Follows Regras.Ativo rather than forcing true, so rules stay off when
                    // loading did not activate them.
                    Patches.UsarRegras = Regras.Ativo;
                    Diag.Enqueue("REGRAS carregadas: " + Regras.Carregadas + " (erros: " + Regras.Erros.Count + ")");
                    foreach (var e in Regras.Erros) Diag.Enqueue("  regra com erro: " + e);
                }
                catch (Exception e) { Diag.Enqueue("FALHOU regras: " + e.GetType().Name + " " + e.Message); }
            }

            PatchSIText(cfg, h, pf);

            if (Ligado(cfg, "UI.TextElement.text"))
            {
                var m = AccessTools.PropertySetter(typeof(UnityEngine.UIElements.TextElement), "text");
                if (m == null)
                    Diag.Enqueue("FALHOU UI.TextElement.text: setter nao encontrado");
                else
                {
                    try { h.Patch(m, prefix: new HarmonyMethod(pf.GetMethod("PreSetText"))); Diag.Enqueue("OK UI.TextElement.text -> " + m); }
                    catch (Exception e) { Diag.Enqueue("FALHOU UI.TextElement.text: " + e.GetType().Name + " " + e.Message); }
                }
            }

            // Logs the effective switch values, defaults included.
            Diag.Enqueue("CONFIG " + cfg);
        }
        catch (Exception e) { Diag.Enqueue("ERRO geral: " + e); }

        while (Diag.TryDequeue(out var d)) Log.LogInfo(d);
    }

    /// <summary>
    /// Both SIText entry points share PreSetTextArg0, whose __0 is the SetText(string) argument or
    /// the text setter's value.
    /// </summary>
    private static void PatchSIText(Opcoes cfg, Harmony h, Type pf)
    {
        var t = typeof(SI.Bindable.SIText);
        if (Ligado(cfg, "UI.SIText.SetText"))
            PatchPrefix(h, AccessTools.Method(t, "SetText", new[] { typeof(string) }), pf, "PreSetTextArg0", "UI.SIText.SetText");
        if (Ligado(cfg, "UI.SIText.text"))
            PatchPrefix(h, AccessTools.PropertySetter(t, "text"), pf, "PreSetTextArg0", "UI.SIText.text");
    }

    private static void PatchPrefix(Harmony h, System.Reflection.MethodBase alvo, Type pf, string prefixo, string rotulo)
    {
        try
        {
            // A target that reflection could not resolve is reported and skipped rather than
            // passed to Harmony.
            if (alvo == null) { Diag.Enqueue("FALHOU " + rotulo + ": metodo nao encontrado"); return; }
            h.Patch(alvo, prefix: new HarmonyMethod(pf.GetMethod(prefixo)));
            Diag.Enqueue("OK " + rotulo + " -> " + alvo);
        }
        catch (Exception e) { Diag.Enqueue("FALHOU " + rotulo + ": " + e.GetType().Name + " " + e.Message); }
    }

    // Cria com os padrões se não existir e devolve o que leu. Se até a leitura falhar, volta
    // aos padrões, para jogo nenhum perder tradução por causa de arquivo de configuração.
    private static Opcoes LerConfig()
    {
        // If creating the default file fails, File.Exists below stays false, and an empty Opcoes
        // yields the built-in defaults.
        try
        {
            var arq = Path.Combine(Dir, "config.txt");
            if (!File.Exists(arq))
                try { File.WriteAllText(arq, Opcoes.TextoPadrao()); }
                catch (Exception e) { Diag.Enqueue("CONFIG nao consegui criar config.txt: " + e.GetType().Name + " " + e.Message); }
            var c = File.Exists(arq) ? new Opcoes(File.ReadAllLines(arq)) : new Opcoes(Array.Empty<string>());
            // Bad lines are only reported; their keys keep the default values.
            foreach (var d in c.Desconhecidas) Diag.Enqueue("CONFIG linha ignorada: " + d);
            return c;
        }
        catch (Exception e) { Falha("LerConfig", e); Diag.Enqueue("CONFIG ilegivel, usando os padroes: " + e.GetType().Name + " " + e.Message); return new Opcoes(Array.Empty<string>()); }
    }

    private static bool Ligado(Opcoes cfg, string nome) => cfg.Ligado(nome);

    /// <summary>
    /// Resolves the target by name, using argument types to pick an overload when given. It then
    /// attaches patchType's named method as a postfix and reports any failure in Diag instead of
    /// throwing.
    /// </summary>
    private static void Aplicar(Harmony h, Type t, string metodo, Type[] args, Type patchType, string postfix,
        string rotulo)
    {
        try
        {
            System.Reflection.MethodBase orig = args != null ? AccessTools.Method(t, metodo, args) : AccessTools.Method(t, metodo);
            if (orig == null) { Diag.Enqueue("FALHOU " + rotulo + ": metodo nao encontrado"); return; }
            h.Patch(orig, postfix: new HarmonyMethod(patchType.GetMethod(postfix)));
            Diag.Enqueue("OK " + rotulo + " -> " + orig);
        }
        catch (Exception e) { Diag.Enqueue("FALHOU " + rotulo + ": " + e.GetType().Name + " " + e.Message); }
    }

    /// <summary>
    /// Rejects any text containing a non-ASCII character and otherwise needs three ASCII letters.
    /// "Goal!" passes with four, "Gol é" fails on é, and "1-0 FT" fails with two.
    /// </summary>
    private static bool ParecaIngles(string s)
    {
        int lat = 0;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c > 127) return false;
            if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')) lat++;
        }
        return lat >= 3;
    }

    private static void Flush()
    {
    }
}
