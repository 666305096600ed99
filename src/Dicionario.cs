/*
 * Loads a tab-separated dictionary, translates interface strings through a shared cache, reads the
 * config switches and supplies the Harmony prefixes that rewrite text before the game's setters
 * store it. Dicionario.Carregar fills exact, whole-string and fragment tables, sorts the fragments
 * longest first and indexes them by their first word. Traduzir consults Memo first. On a miss,
 * Calcular strips the surrounding tags, tries an exact match, then a case-insensitive whole-string
 * match, and otherwise keeps replacing fragments until none applies. Patches.Tratar chains
 * Dicionario.Traduzir and Regras.Aplicar according to static flags that Plugin.Load sets before
 * installing any hook.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace TraducaoLog;

public static class Dicionario
{
    // ---- carregamento ----
    private static readonly Dictionary<string, string> Inteiros =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Exatos is tried before Inteiros and needs exact case, while Inteiros keys ignore case. In
    /// both tables a later line with the same key overwrites the earlier one.
    /// </summary>
    private static readonly Dictionary<string, string> Exatos =
        new(StringComparer.Ordinal);
    /// <summary>
    /// After Carregar, the fragments are ordered by descending English length, and the candidate
    /// loop in Calcular depends on that index order.
    /// </summary>
    private static readonly List<Trecho> Trechos = new();
    /// <summary>
    /// Maps the uppercased first word of each fragment to the indices of every fragment that starts
    /// with it, in ascending order. For example, "Queen's Park" is filed under QUEEN.
    /// </summary>
    private static readonly Dictionary<string, int[]> PorPalavra =
        new(StringComparer.Ordinal);
    // Trechos começando por algo que não é palavra caem nessa lista e são tentados em todo texto.
    private static int[] SemPalavra = Array.Empty<int>();

    private sealed class Trecho
    {
        public string En;
        public string Pt;
        public bool IgnoraCaixa;
    }

    /// <summary>
    /// Blank lines and '#' lines are skipped without being counted. Carregadas includes duplicate
    /// keys. Falhas counts exceptions thrown during translation and is not reset by Carregar.
    /// </summary>
    public static int Carregadas;
    public static int Ignoradas;
    public static int Falhas;

    /// <summary>
    /// Every table and the cache are emptied before the file is read, so a missing or unreadable
    /// file throws and leaves the dictionary empty.
    /// </summary>
    public static void Carregar(string caminho)
    {
        Inteiros.Clear();
        Exatos.Clear();
        Trechos.Clear();
        PorPalavra.Clear();
        SemPalavra = Array.Empty<int>();
        Memo.Limpar();
        Carregadas = 0;
        Ignoradas = 0;

        foreach (var linha in File.ReadAllLines(caminho, Encoding.UTF8))
        {
            if (linha.Length == 0 || linha[0] == '#') continue;
            var c = linha.Split('\t');
            // Split keeps empty fields, so an empty Portuguese column deletes the matched English
            // text. A tab inside a value creates a fourth column and the whole line is ignored.
            if (c.Length != 3 || c[1].Length == 0) { Ignoradas++; continue; }
            switch (c[0])
            {
                case "X": Inteiros[c[1]] = c[2]; break;
                case "E": Exatos[c[1]] = c[2]; break;
                case "I": Trechos.Add(new Trecho { En = c[1], Pt = c[2], IgnoraCaixa = true }); break;
                case "C": Trechos.Add(new Trecho { En = c[1], Pt = c[2], IgnoraCaixa = false }); break;
                default: Ignoradas++; continue;
            }
            Carregadas++;
        }

        // Os mais longos primeiro: "Queen's Park Rangers" tem que vencer "Queen's Park" na mesma posição.
        var ordenados = new List<Trecho>(Trechos.Count);
        var indices = new int[Trechos.Count];
        for (var i = 0; i < indices.Length; i++) indices[i] = i;
        // Array.Sort is not stable, so equal lengths are ordered by the original index. For
        // example, lengths 12, 20, 12 at indices 0, 1, 2 sort to 1, 0, 2.
        Array.Sort(indices, (a, b) =>
        {
            var c = Trechos[b].En.Length.CompareTo(Trechos[a].En.Length);
            return c != 0 ? c : a.CompareTo(b);
        });
        foreach (var i in indices) ordenados.Add(Trechos[i]);
        Trechos.Clear();
        Trechos.AddRange(ordenados);

        var tmp = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        var tmpSem = new List<int>();
        for (var i = 0; i < Trechos.Count; i++)
        {
            var en = Trechos[i].En;
            // j ends after the leading run of letters and digits, so "Queen's Park" yields "Queen"
            // and "1st Division" yields "1st".
            var j = 0;
            while (j < en.Length && Letra(en[j])) j++;
            if (j == 0) { tmpSem.Add(i); continue; }
            // Uppercasing with the invariant culture, as Candidatos also does, makes this lookup
            // ignore case even for C fragments; Substituir applies the exact-case test later.
            var chave = en[..j].ToUpperInvariant();
            if (!tmp.TryGetValue(chave, out var lista)) tmp[chave] = lista = new List<int>();
            lista.Add(i);
        }
        foreach (var kv in tmp) PorPalavra[kv.Key] = kv.Value.ToArray();
        SemPalavra = tmpSem.ToArray();
    }

    // ---- motor ----
    private static bool Letra(char c) => char.IsLetterOrDigit(c);

    // Palavras que podem causar falso positivo sozinhas.
    private static readonly HashSet<string> Homonimos = new(StringComparer.OrdinalIgnoreCase)
    { "Welsh", "Wales", "English", "French", "Irish" };

    // Só entram como sobrenome se quem vem junto de fato reforçar o homônimo. "The Welsh" é adjetivo
    // mesmo com artigo antes, então o artigo precisa estar na lista.
    private static readonly HashSet<string> Palavras = new(StringComparer.Ordinal)
    { "The", "A", "An", "In", "On", "At", "For", "From", "To", "And", "Of", "By", "With", "Not", "No", "All", "Any", "Under", "Non", "Only" };

    // Poupa o dicionário inteiro: primeiro achar qual trecho de fato está na frase.
    private static void Candidatos(string s, int depoisDe, SortedSet<int> candidatos)
    {
        // A word is a maximal run of letters and digits, so "Queen's Park won" looks up Queen, s,
        // Park and won. The SortedSet drops repeated indices.
        var i = 0;
        while (i < s.Length)
        {
            if (!Letra(s[i])) { i++; continue; }
            var j = i + 1;
            while (j < s.Length && Letra(s[j])) j++;
            if (PorPalavra.TryGetValue(s.Substring(i, j - i).ToUpperInvariant(), out var lista))
                foreach (var ix in lista)
                    if (ix > depoisDe) candidatos.Add(ix);
            i = j;
        }
    }

    // Separa as tags de entrada e saída e devolve o miolo, que é onde o texto puro mora.
    private static void Separar(string s, out string pre, out string core, out string suf)
    {
        // Consumes whole leading tags. "<b><i>Win</i></b>" stops at i = 6. A '<' with no later
        // '>', as in "<3 points", leaves i = 0.
        var i = 0;
        while (i < s.Length && s[i] == '<')
        {
            var f = s.IndexOf('>', i);
            if (f < 0) break;
            i = f + 1;
        }
        var j = s.Length;
        // Peels tags from the end but never past i. In the same example, j falls from 17 to 13 and
        // then to 9, giving core "Win" and suf "</i></b>".
        while (j > i && s[j - 1] == '>')
        {
            var a = s.LastIndexOf('<', j - 1);
            if (a < i) break;
            j = a;
        }
        pre = s.Substring(0, i);
        core = s.Substring(i, j - i);
        suf = s.Substring(j);
    }

    private static string Capitalizar(string pt) =>
        pt.Length == 0 ? pt : char.ToUpperInvariant(pt[0]) + pt.Substring(1);

    public static string Traduzir(string s)
    {
        if (string.IsNullOrEmpty(s) || s.Length > 6000) return s;
        if (Memo.Ler(s, out var de_memo)) return de_memo;
        string r;
        // A throwing Calcular yields the original text, and that result is cached as well, so the
        // string is not recalculated while it stays in the cache.
        try { r = Calcular(s); }
        catch { r = s; Interlocked.Increment(ref Falhas); }
        Memo.Guardar(s, r);
        return r;
    }

    // Para quem precisa do resultado fresco sem entulhar o Memo.
    public static string TraduzirSemMemo(string s) =>
        string.IsNullOrEmpty(s) || s.Length > 6000 ? s : Calcular(s);

    /// <summary>
    /// Returns the original reference when nothing changed, which lets callers detect an unchanged
    /// result by reference. Any tags around the core are reattached untouched.
    /// </summary>
    private static string Calcular(string s)
    {
        Separar(s, out var pre, out var core, out var suf);
        if (core.Length == 0) return s;

        var t = core;

        if (Exatos.TryGetValue(core, out var ex)) t = ex;
        else if (Inteiros.TryGetValue(core, out var ptInt))
        {
            // Keeps the source's leading capital. With an X entry whose Portuguese starts
            // lowercase, "Yes" and "yes" hit the same key, but only "Yes" gets Capitalizar.
            t = char.IsUpper(core[0]) ? Capitalizar(ptInt) : ptInt;
        }
        else
        {
            // Starts from all word-less fragments plus those filed under words of the core.
            // Because of the length sort, Min is always the longest fragment not yet tried.
            var candidatos = new SortedSet<int>(SemPalavra);
            Candidatos(core, -1, candidatos);
            // Cada troca pode tornar outro trecho aplicável ("England's" vira "Inglaterra's" e
            // só aí "England" passa a casar), então repete até não haver mais por onde trocar e
            // sempre pega o mais longo que ainda nem foi tentado.
            while (candidatos.Count > 0)
            {
                var i = candidatos.Min;
                // Indices leave the set in increasing order and only larger ones are added back.
                // Each fragment is therefore tried at most once, and the loop ends within
                // Trechos.Count passes.
                candidatos.Remove(i);
                var tr = Trechos[i];
                var nova = Substituir(t, tr);
                // Only a real change, detected by reference, triggers a scan of the inserted
                // Portuguese for later, no longer, fragments it may have made reachable.
                if (!ReferenceEquals(nova, t)) { t = nova; Candidatos(tr.Pt, i, candidatos); }
            }
        }

        return (t == core) ? s : pre + t + suf;
    }

    /// <summary>
    /// Only spaces are skipped. In "Win. x", position 5 counts as a sentence start; in "Win, x" it
    /// does not.
    /// </summary>
    private static bool InicioDeFrase(string s, int pos)
    {
        var i = pos - 1;
        while (i >= 0 && s[i] == ' ') i--;
        return i < 0 || s[i] == '.' || s[i] == '!' || s[i] == '?' || s[i] == ':' || s[i] == '-' || s[i] == '>';
    }

    // O que mora dentro de Homonimos pode ser sobrenome de pessoa. Se a palavra capitalizada que
    // vem antes não está na lista de palavras comuns, o trecho fica intacto.
    private static bool SobrenomeHomonimo(string s, int pos, Trecho t)
    {
        // Checks only entries listed in Homonimos, at a capitalized occurrence preceded by one
        // space and at least three characters. In "Gareth Welsh" the previous word "Gareth" is
        // neither a common word nor dotted, so the occurrence stays untranslated. In "The Welsh"
        // it is translated.
        if (!Homonimos.Contains(t.En) || !char.IsUpper(s[pos]) || pos < 3 || s[pos - 1] != ' ') return false;
        var fim = pos - 1;
        var ini = fim;
        while (ini > 0 && (Letra(s[ini - 1]) || s[ini - 1] == '.')) ini--;
        // Punctuation before the space, as in "Ryan, Welsh", or a lowercase previous word allows
        // translation. Because Palavras is ordinal, "THE Welsh" is treated as a surname.
        if (ini >= fim || !char.IsUpper(s[ini])) return false;
        var anterior = s.Substring(ini, fim - ini);
        if (Palavras.Contains(anterior)) return false;
        // Palavra sem ponto ou inicial solta como "H." conta como nome de pessoa; formas mais
        // longas com ponto, como "H.C.", admitem a tradução.
        return anterior.IndexOf('.') < 0 || (anterior.Length == 2 && anterior[1] == '.');
    }

    private static string Substituir(string s, Trecho t)
    {
        var cmp = t.IgnoraCaixa ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        var at = s.IndexOf(t.En, cmp);
        if (at < 0) return s;

        StringBuilder sb = null; var ultimo = 0;
        while (at >= 0)
        {
            var f = at + t.En.Length;
            // Both ends must touch a non-letter, non-digit character or the edge of the text, so
            // "Wales" is not replaced inside "Waleson". A rejected occurrence still moves the
            // search past its end.
            var ok = (at == 0 || !Letra(s[at - 1])) && (f >= s.Length || !Letra(s[f]));
            // "German" capitalizado e seguido de outra palavra capitalizada é nome de pessoa
            // ("German Cano"), não o adjetivo.
            var nome_pessoa = t.IgnoraCaixa && char.IsUpper(s[at]) && f + 1 < s.Length && s[f] == ' '
                && char.IsUpper(s[f + 1]) && t.En.Equals("German", StringComparison.OrdinalIgnoreCase);
            if (!nome_pessoa && SobrenomeHomonimo(s, at, t)) nome_pessoa = true;
            if (ok && !nome_pessoa)
            {
                sb ??= new StringBuilder();
                sb.Append(s, ultimo, at - ultimo);
                // Only case-insensitive entries matched with a leading capital at a sentence start
                // get a capitalized Pt. Everywhere else, Pt is inserted exactly as stored.
                var rep = (t.IgnoraCaixa && char.IsUpper(s[at]) && InicioDeFrase(s, at))
                    ? Capitalizar(t.Pt) : t.Pt;
                sb.Append(rep);
                ultimo = f;
            }
            at = s.IndexOf(t.En, f, cmp);
        }
        if (sb == null) return s;
        sb.Append(s, ultimo, s.Length - ultimo);
        return sb.ToString();
    }

    // ---- memo ----
    public static readonly Memo Memo = new(50000, 16L * 1024 * 1024);
}

// Memória em dois andares e sem trava na leitura. Quando o andar novo enche ou pesa, o velho vira
// histórico e o novo começa vazio. O que sair do histórico vai embora junto, então o teto declarado
// pelos parâmetros vale "até o dobro".
public sealed class Memo
{
    private readonly int _maxEntradas;
    private readonly long _maxCaracteres;
    private System.Collections.Concurrent.ConcurrentDictionary<string, string> _atual = Novo();
    private System.Collections.Concurrent.ConcurrentDictionary<string, string> _anterior = Novo();
    /// <summary>
    /// Counts the key and value characters of _atual only, and restarts at zero on each rotation.
    /// </summary>
    private long _caracteres;

    /// <summary>
    /// A promoted entry sits in both generations until the next rotation, so it is counted twice
    /// here.
    /// </summary>
    public int Entradas => _atual.Count + _anterior.Count;
    // Contadores de diagnóstico.
    public int Acertos, Erros, Trocas;
    private readonly object _troca = new(); // a troca em si é rara, o trabalho por leitura não

    public Memo(int maxEntradas, long maxCaracteres)
    {
        // Limits below 1 become 1, so once one entry is stored, every new insert rotates first.
        _maxEntradas = Math.Max(1, maxEntradas);
        _maxCaracteres = Math.Max(1L, maxCaracteres);
    }

    private static System.Collections.Concurrent.ConcurrentDictionary<string, string> Novo() =>
        new(StringComparer.Ordinal);

    public bool Ler(string chave, out string valor)
    {
        if (_atual.TryGetValue(chave, out valor)) { Interlocked.Increment(ref Acertos); return true; }
        if (_anterior.TryGetValue(chave, out valor))
        {
            Guardar(chave, valor); // promove o que ainda aparece na tela, senão ele some na próxima troca
            Interlocked.Increment(ref Acertos); return true;
        }
        Interlocked.Increment(ref Erros); return false;
    }

    public void Guardar(string chave, string valor)
    {
        // The condition is checked again under the lock, so threads waiting behind a rotation do
        // not rotate a second time.
        if (_atual.Count >= _maxEntradas || Interlocked.Read(ref _caracteres) >= _maxCaracteres)
            lock (_troca)
            {
                if (_atual.Count >= _maxEntradas || Interlocked.Read(ref _caracteres) >= _maxCaracteres)
                {
                    // The previous _anterior is dropped, along with every entry not read since the
                    // last rotation.
                    _anterior = _atual;
                    _atual = Novo();
                    Interlocked.Exchange(ref _caracteres, 0);
                    Interlocked.Increment(ref Trocas);
                }
            }
        // TryAdd leaves an existing key alone and adds nothing to the count. A value that is the
        // key reference itself costs only the key: key "Home" adds 4, while value "Início" would
        // add 4 + 6 = 10.
        if (_atual.TryAdd(chave, valor))
            Interlocked.Add(ref _caracteres, chave.Length + (ReferenceEquals(chave, valor) ? 0 : valor.Length));
    }

    public void Limpar()
    {
        lock (_troca) { _atual = Novo(); _anterior = Novo(); Interlocked.Exchange(ref _caracteres, 0); }
    }
}

// Liga/desliga de cada patch em config.txt, sem recompilar. Formato: CHAVE=1 ou CHAVE=0, # comenta.
// Linha desconhecida vira aviso no log; nada do que estiver lá quebra o jogo.
public sealed class Opcoes
{
    /// <summary>
    /// Lists every accepted key with its default. The parser rejects keys absent here, and Ligado
    /// reads them as off.
    /// </summary>
    public static readonly KeyValuePair<string, bool>[] Padroes = {
        new("TM.Format", false),
        new("TM.Translate", false),
        new("TM.GetTranslationFromID", false),
        new("Translation.op_Implicit", false),
        new("UI.TextElement.text", true),
        new("UI.SIText.SetText", true),
        new("UI.SIText.text", false),
        new("UI.Traduzir", true), new("UI.Regras", true),
        new("LerTexto", false),
        new("LogTudo", false), new("Partida.Comentario", false)
    };

    private readonly Dictionary<string, bool> _valores = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<string> Desconhecidas = new();

    public Opcoes(IEnumerable<string> linhas)
    {
        foreach (var p in Padroes) _valores[p.Key] = p.Value;
        if (linhas == null) return;
        foreach (var linha in linhas)
        {
            var l = linha.Trim();
            if (l.Length == 0 || l[0] == '#') continue;
            var i = l.IndexOf('=');
            // A line without '=' gets an empty value and, like any value other than exactly "0" or
            // "1", lands in Desconhecidas. "UI.Regras = 1" passes after trimming; "UI.Regras=true"
            // does not. Keys ignore case, and a repeated key keeps its last value.
            var chave = i < 0 ? l : l.Substring(0, i).Trim();
            var valor = i < 0 ? "" : l.Substring(i + 1).Trim();
            if (!_valores.ContainsKey(chave) || (valor != "0" && valor != "1"))
            { Desconhecidas.Add(l); continue; }
            _valores[chave] = valor == "1";
        }
    }

    public bool Ligado(string nome) => _valores.TryGetValue(nome, out var v) && v;
    /// <summary>
    /// Produces the text LerConfig writes when config.txt is missing: one key=value pair per line,
    /// in Padroes order.
    /// </summary>
    public static string TextoPadrao()
    {
        var sb = new StringBuilder();
        foreach (var p in Padroes) sb.Append(p.Key).Append('=').Append(p.Value ? '1' : '0').Append('\n');
        return sb.ToString();
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        foreach (var p in Padroes) { if (sb.Length > 0) sb.Append(", "); sb.Append(p.Key).Append('=') .Append(Ligado(p.Key) ? '1' : '0'); }
        return sb.ToString();
    }
}

public static class Patches
{
    public static int _fmt, _tr, _get, _imp, _ui;
    public static bool Traduzir;
    public static int _trad, _siset;
    public static bool UsarRegras;
    public static int _regra;
    public static int _com;

    // ---- UI: texto pronto desenhado direto em tela, sem Translation.Get ----
    public static void PreSetTextArg0(ref string __0) { Interlocked.Increment(ref _siset); Tratar(ref __0, "UI.SIText"); }
    /// <summary>
    /// Harmony binds value to the setter's parameter of that name and __0 to the first argument.
    /// Passing it by ref lets Tratar replace the text the original receives, and the void return
    /// means the original always runs.
    /// </summary>
    public static void PreSetText(ref string value)   { Tratar(ref value, "UI.TextElement"); }

    /// <summary>
    /// Returns at the second letter found, so "OK" passes while "5" or "A1" skip all processing.
    /// </summary>
    private static bool DuasLetras(string s)
    {
        var n = 0;
        for (var i = 0; i < s.Length; i++) if (char.IsLetter(s[i])) { if (++n >= 2) return true; }
        return false;
    }

    private static void Tratar(ref string value, string ponto)
    {
        // An exception leaves value as last assigned and is reported through Plugin.Falha, so it
        // never reaches the game's setter.
        try
        {
            Interlocked.Increment(ref _ui);
            if (value == null || !DuasLetras(value)) return;
            var original = value;
            bool trocou = false;
            if (Traduzir)
            {
                var t = Dicionario.Traduzir(value);
                // ReferenceEquals cheaply confirms the unchanged case; the value comparison also
                // rejects a rebuilt string with the same characters.
                if (!ReferenceEquals(t, value) && t != value)
                {
                    Interlocked.Increment(ref _trad);
                    if (LerTexto) Plugin.Registrar(value + " => " + t, "UI.traduzido");
                    if (Corpus.Ativo) { Corpus.Add(value, "orig:" + ponto); Corpus.Add(t, "dic:" + ponto); }
                    value = t;
                    trocou = true;
                }
            }
            if (UsarRegras)
            {
                // Rules run on the already-translated value, so wherever the dictionary changed
                // the text, they see Portuguese.
                var r = Regras.Aplicar(value);
                if (r != value)
                {
                    Interlocked.Increment(ref _regra);
                    if (Corpus.Ativo) Corpus.Add(value + "\t=>\t" + r, "regra:" + ponto);
                    value = r;
                    trocou = true;
                }
            }
            if (trocou)
            {
                if (Corpus.Ativo && UsarRegras) Corpus.Add(value, "final:" + ponto);
                return;
            }
            if (LerTexto) Plugin.Registrar(original, "UI.TextElement.text");
            if (Corpus.Ativo) Corpus.Add(value, ponto);
        }
        catch (Exception e) { Plugin.Falha("Tratar:" + ponto, e); }
    }

    /// <summary>
    /// Starts true, but Plugin.Load sets it false before installing any hook.
    /// </summary>
    public static bool LerTexto = true;

}
