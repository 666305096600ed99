/*
 * Cleans up translated text through Aplicar, which checks length and the cache and then runs
 * Calcular. Calcular runs the S rules first, then the status-context article pass (with the
 * headline pass), then the remaining R, P and U rules under a per-text time budget, and finally
 * the feminine article swap before listed clubs. Carregar must run first: it resets and fills the
 * shared static lists, sets and regexes, and sets the Ativo flag that every call reads. A rule
 * that times out MaxEstouros times is switched off for the session, and the counters Timeouts,
 * Falhas, Desligadas and Orcamento record each kind of incident.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace TraducaoLog;

/// <summary>
/// Regras regex carregadas de um arquivo, mais o passe dedicado de concordancia de genero na
/// preposicao ("do Fluminense" -> "da Fluminense").
/// </summary>
public static class Regras
{
    /// <summary>
    /// One line of the rules file. Tipo is the first character of column 0 (R, P, S or U). Gatilhos
    /// are substrings, and at least one must occur in the text before Rodar runs the regex.
    /// Estouros counts timeouts, and Desligada is volatile so that a switch-off made in Rodar is
    /// seen by other threads reading it.
    /// </summary>
    private sealed class Regra
    {
        public string Id = "";
        public char   Tipo;
        public Regex  Rx = null!;
        public string Sub = "";
        public string[]? Gatilhos;
        public int    Estouros;
        public volatile bool Desligada;
    }

    /// <summary>
    /// Kept in file order, and Calcular runs the rules in this order within each of its two passes.
    /// </summary>
    private static readonly List<Regra> _regras = new();

    // Nomes de clube por genero, lidos do arquivo de generos.
    // Arquivo de dados, editavel sem recompilar.
    private static readonly List<string> _fem = new();
    /// <summary>
    /// Feminino checks this list before _fem, so a masculine entry overrides a feminine prefix.
    /// </summary>
    private static readonly List<string> _masc = new();

    // Clubes femininos que tambem entram na troca de artigo diante do nome.
    private static readonly List<string> _clubesFem = new();

    // Troca de artigo ("do", "no", "pelo"...) diante dos nomes de _clubesFem.
    private static Regex? _swap;

    /// <summary>
    /// Carregar calls Limpar on it at every reload, and Aplicar stores only results that were not
    /// cut short by the time budget.
    /// </summary>
    public static readonly Memo    Memo = new(50000, 16L * 1024 * 1024);
    /// <summary>
    /// Load messages, each prefixed with its file line, collected again on every Carregar.
    /// </summary>
    public static readonly List<string> Erros = new();

    // Contextos de status: palavra -> articulo que ela pede depois.
    private static readonly Dictionary<string, string> _ctx = new(StringComparer.Ordinal);

    // palavras de manchete que nunca fazem parte de nome de clube: "Al Relatorio", "o Desempenho"
    private static readonly HashSet<string> Titulos = new(StringComparer.Ordinal) {
        "relatório","relatórios","análise","notícias","prévia","resumo","perfil","balanço","retrospectiva","cronograma"
    };

    // Palavras comuns de status de time e adjetivos nao sao sobrenome de clube, mesmo em caixa-alta.
    private static readonly HashSet<string> NaoNome = new(StringComparer.Ordinal) {
        "Mensal","Semanal","Diário","Anual","Recente","Recentes","Importante","Importantes","Tática","Tático","Final","Geral",
        "Completo","Completa","Detalhado","Detalhada","Rápido","Individual","Coletivo","Técnico","Técnica","Financeiro","Financeira",
        "Médico","Principais","Principal","Atual","Novo","Nova","Últimas","Última","Último","Mais","Sobre","Jogo","Time","Elenco",
        "Treino","Clube","Observação","Desempenho","Transferências","Contratos","Lesões","Fluido","Direto"
    };

    // Nomes de clube que tambem sao palavras comuns: so deixam de ser clube quando seguidos de
    // adjetivo de placar.
    private static readonly HashSet<string> Ambiguos = new(StringComparer.Ordinal) {
        "Vitória","Nacional","Sport","América","Santa Cruz","Internacional"
    };

    // Palavras de resultado: seguidas de adjetivo de placar ou de "por N", sao resultado e nao
    // nome de clube, e o nome fica intocado.
    private static readonly HashSet<string> Resultado = new(StringComparer.Ordinal) {
        "Vitória","Derrota","Empate","Goleada"
    };
    // adjetivo obrigatorio depois do nome: "Vitória convincente"
    private static Regex DepoisPlacar = new(@"^(?:convincente|pesad[oa]|magra|sufocada|sofrid[oa]|apertad[oa]|fácil|histórica|expressiva|simples|elástica|categórica|acachapante|incontestável|no agregado)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(20));
    // "por N" depois de palavra de resultado e placar: "Vitória por 2"
    private static readonly Regex PorPlacar = new(@"^por \d",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(20));

    // contagem de quantas vezes cada regra mudou um texto, para aposentar as que nao servem de nada
    public static readonly ConcurrentDictionary<string, int> Uso = new(StringComparer.Ordinal);

    // Palavra de status que pede artigo: "endgame" no meio do texto, "escalação" no fim.
    private static readonly Regex _ctxRx = new(
        @"(?<!\p{L})(?:(?<a>" + Palavra + @")(?:<[^>]*>)* )?(?<b>" + Palavra + @")(?:<[^>]*>)* (?<t>" + Tags + @")(?<n>\p{Lu}[\w'.-]*(?:(?: (?:de |da |do |dos |das |e )?| - )[\p{Lu}0-9][\w'.-]*)*)", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
    /// <summary>
    /// Anchored at the start: optional leading tags, one headline word h, a space, optional tags or
    /// base64 t, then a capitalised name n. The name may continue with capitalised words joined by
    /// de/da/do/dos/das/e or " - ".
    /// </summary>
    private static readonly Regex _titleRx = new(
        @"^(?<pre>(?:<[^>]*>)*)(?<h>" + Palavra + @")(?<mid>(?:<[^>]*>)* )(?<t>" + Tags + @")(?<n>\p{Lu}[\w'.-]*(?:(?: (?:de |da |do |dos |das |e )?| - )[\p{Lu}0-9][\w'.-]*)*)", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
    /// <summary>
    /// Per-text budget in milliseconds for the non-S rules. Zero or a negative value turns the
    /// check off in Estourou.
    /// </summary>
    public static int OrcamentoMs = 60;
    /// <summary>
    /// When false, every rule runs whether or not its Gatilhos occur in the text.
    /// </summary>
    public static bool UsarGatilhos = true;
    private const string Palavra = @"\p{L}[\w'-]*";
    // Tags e blocos base64 que podem ficar entre a palavra de contexto e o nome do time.
    private const string Tags = @"(?:<[^>]*>|[A-Za-z0-9+/]{24,}={0,2})*";

    // watchdog de timeout: regra que estoura vezes demais e retirada da sessao.
    private const int MaxEstouros = 3;
    /// <summary>
    /// Regex timeouts, counted from both the rules and the context pass.
    /// </summary>
    public static int Timeouts;
    /// <summary>
    /// Any other exception raised while applying a rule, the context pass or the swap.
    /// </summary>
    public static int Falhas;
    /// <summary>
    /// Reset by Carregar, so it counts switch-offs since the last load.
    /// </summary>
    public static int Desligadas;
    /// <summary>
    /// Texts that ran past OrcamentoMs. Each text is counted at most once because of _parcial.
    /// </summary>
    public static int Orcamento;
    /// <summary>
    /// Exceptions thrown by this callback are swallowed in Rodar.
    /// </summary>
    public static Action<string>? Aviso;
    /// <summary>
    /// Per thread, so concurrent Calcular calls keep separate flags. Aplicar reads it right after
    /// Calcular on the same thread.
    /// </summary>
    [ThreadStatic] private static bool _parcial;

    /// <summary>
    /// Rules plus one for _swap plus context entries. For example, 10 rules, a built swap and 3
    /// contexts give 14.
    /// </summary>
    public static int Carregadas;
    /// <summary>
    /// When false, Aplicar and AplicarSemMemo return their input unchanged.
    /// </summary>
    public static bool Ativo;

    /// <param name="regras">TSV de regras regex</param>
    /// <param name="generos">TSV que marca nomes como femininos para a troca de preposicao</param>
    public static void Carregar(string regras, string generos)
    {
        // Titulos, NaoNome, Ambiguos, Resultado and DepoisPlacar are not reset here. They keep
        // their current contents unless this load has T, N, A, Z or D lines.
        _regras.Clear();
        _fem.Clear();
        _masc.Clear();
        _clubesFem.Clear();
        Memo.Limpar();
        Erros.Clear();
        _swap = null;
        Desligadas = 0;
        if (File.Exists(generos))
        {
            // These flags make Trocar clear each built-in set only at its first file entry in this
            // load.
            bool trocouT = false, trocouN = false, trocouA = false, trocouZ = false;
            var depois = new List<string>();
            foreach (var linha in File.ReadAllLines(generos, Encoding.UTF8))
            {
                // Column 0 is the kind and column 1 the name. Extra columns are ignored.
                if (linha.Length == 0 || linha[0] == '#') continue;
                var c = linha.Split('\t');
                if (c.Length < 2) continue;
                var nome = c[1].Trim();
                if (nome.Length == 0) continue;
                // C entries go to both lists, so the club gets feminine contractions in the
                // context pass and also the article swap.
                if (c[0] == "F") _fem.Add(nome);
                else if (c[0] == "M") _masc.Add(nome);
                else if (c[0] == "C") { _clubesFem.Add(nome); _fem.Add(nome); }
                else if (c[0] == "T") Trocar(Titulos, nome, ref trocouT);
                else if (c[0] == "N") Trocar(NaoNome, nome, ref trocouN);
                else if (c[0] == "A") Trocar(Ambiguos, nome, ref trocouA);
                else if (c[0] == "Z") Trocar(Resultado, nome, ref trocouZ);
                else if (c[0] == "D") depois.Add(nome);
            }
            // D entries are joined as regex alternatives without escaping, so each one can be a
            // pattern. If compiling fails, the error is logged and the previous DepoisPlacar
            // stays.
            if (depois.Count > 0)
                try { DepoisPlacar = new Regex("^(?:" + string.Join("|", depois) + @")\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(20)); }
                catch (Exception e) { Erros.Add("generos.tsv, linhas D: " + e.Message); }
            // _swap is built only when there are C entries. Their names are escaped, so they match
            // literally.
            if (_clubesFem.Count > 0)
            {
                var sb = new StringBuilder();
                foreach (var n in _clubesFem) { if (sb.Length > 0) sb.Append('|'); sb.Append(Regex.Escape(n)); }
                // Captures the article and its whitespace only when the listed name follows and is
                // not followed by another letter. For example, in "pelo Y" with Y listed, "pelo "
                // is captured and "Y" is left to the lookahead.
                _swap = new Regex(@"\b(?<a>[Oo]s?|[Dd]o|[Nn]o|[Aa]o|[Pp]elo|[Nn]um|[Dd]um)\s+(?=(?:" + sb + @")(?![\p{L}]))",
                    RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
            }
        }
        if (File.Exists(regras))
        {
            // Every line is counted, comments included, so error messages and default ids match
            // the file lines.
            int numeroDaLinha = 0;
            foreach (var linha in File.ReadAllLines(regras, Encoding.UTF8))
            {
                numeroDaLinha++;
                if (linha.Length == 0 || linha[0] == '#') continue;
                var c = linha.Split('\t');
                // A line needs at least three tab-separated columns and one of the four kinds,
                // otherwise it is logged as "formato".
                if (c.Length < 3 || (c[0] != "R" && c[0] != "P" && c[0] != "S" && c[0] != "U"))
                {
                    Erros.Add("linha " + numeroDaLinha + ": formato");
                    continue;
                }
                try
                {
                    // 5a coluna diz em quais palavras do texto a regra pode casar. Se nenhuma esta
                    // presente, a regra nem roda. O resultado e identico, so o caminho e mais curto
                    var dispara = c.Length > 4 && c[4].Length > 0 ? c[4].Split('|') : null;
                    // Defaults to "L" plus the line number, for example "L12". This id is the key
                    // used in Uso and in the switch-off message.
                    var id = c.Length > 5 && c[5].Length > 0 ? c[5] : ("L" + numeroDaLinha);
                    _regras.Add(new Regra
                    {
                        Id = id, Tipo = c[0][0], Sub = c[2], Gatilhos = dispara,
                        Rx = new Regex(c[1], RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50))
                    });
                }
                catch (Exception e) { Erros.Add("linha " + numeroDaLinha + ": " + e.Message); }
            }
        }
        // contextos ficam ao lado do arquivo de regras
        CarregarContextos(Path.Combine(Path.GetDirectoryName(regras) ?? ".", "contextos.tsv"));
        Carregadas = _regras.Count + (_swap != null ? 1 : 0) + _ctx.Count;
        Ativo = Carregadas > 0;
    }
    /// <summary>True quando cada caractere antes de <paramref name="indice"/> faz parte de uma
    /// tag "&lt;...&gt;" inteira. "&lt;b&gt;x do Y" passa, "x do &lt;b&gt;Y" nao passa.</summary>
    private static bool SoTags(string s, int indice)
    {
        // Walks one tag at a time, and each tag must close before indice. For "<b>x do Y" with
        // indice 3, the tag "<b>" ends at 2, k becomes 3 and the result is true.
        int k = 0;
        while (k < indice)
        {
            if (s[k] != '<') return false;
            int fim = s.IndexOf('>', k);
            if (fim < 0 || fim >= indice) return false;
            k = fim + 1;
        }
        return true;
    }

    /// <summary>TSV palavra-de-status &lt;TAB&gt; articulo que ela pede.</summary>
    private static void CarregarContextos(string arquivo)
    {
        // Later lines overwrite earlier ones with the same key. Lookups lower-case the text words
        // first, so only lower-case keys can match. A key of two words separated by a space serves
        // the composite lookup.
        _ctx.Clear();
        if (!File.Exists(arquivo)) return;
        foreach (var linha in File.ReadAllLines(arquivo, Encoding.UTF8))
        {
            if (linha.Length == 0 || linha[0] == '#') continue;
            var c = linha.Split('\t');
            if (c.Length >= 2 && c[0].Length > 0) _ctx[c[0]] = c[1];
        }
    }

    /// <summary>Na primeira entrada do arquivo a lista embutida e esvaziada; as entradas seguintes
    /// sao somadas a ela.</summary>
    private static void Trocar(HashSet<string> lista, string nome, ref bool trocou)
    {
        // Clearing only on the first call replaces the built-in list with the file's entries
        // instead of extending it.
        if (!trocou) { lista.Clear(); trocou = true; }
        lista.Add(nome);
    }

    /// <summary>Nome que na tela aparece como resultado ou palavra comum, nunca como clube:
    /// palavra de resultado ou nome ambiguo seguido de sinal de placar.</summary>
    private static bool NaoEhClube(string nome, string? depois)
    {
        // Resultado is checked with the first word of the name, Ambiguos with that word or the
        // whole name, so "Santa Cruz" counts. For example, "Vitória" followed by
        // "convincente" or by "por 2" gives true, while an Ambiguos name needs a DepoisPlacar
        // match. With nothing after the name the result is false.
        if (string.IsNullOrEmpty(nome)) return false;
        int sp = nome.IndexOf(' ');
        string primeira = sp < 0 ? nome : nome.Substring(0, sp);
        string d = (depois ?? "").TrimStart();
        if (d.Length == 0) return false;   // sem o texto seguinte nao ha veredito
        bool jogo = DepoisPlacar.IsMatch(d);
        if (Resultado.Contains(primeira) && (jogo || PorPlacar.IsMatch(d))) return true;
        return (Ambiguos.Contains(primeira) || Ambiguos.Contains(nome)) && jogo;
    }

    /// <summary>Cabecalho de relatorio que vem em caixa mista e gruda no nome de um clube do texto:
    /// "Relatório Fluminense" recebe o artigo do clube entre o cabecalho e o nome.</summary>
    private static string AplicarTitulo(string s)
    {
        // For example, "Relatório Y" with Y feminine and no context for "relatório" uses the
        // default "do" and becomes "Relatório da Y".
        var m = _titleRx.Match(s);
        if (!m.Success) return s;
        string h = m.Groups["h"].Value;
        // The headline word must start with a capital, must not be all capitals like "RELATÓRIO",
        // and must be in Titulos.
        if (!char.IsUpper(h[0]) || h == h.ToUpperInvariant() || !Titulos.Contains(h.ToLowerInvariant())) return s;
        var nome = m.Groups["n"].Value;
        int sp0 = nome.IndexOf(' ');
        if (NaoNome.Contains(sp0 < 0 ? nome : nome.Substring(0, sp0))) return s;
        if (NaoEhClube(nome, s.Substring(m.Index + m.Length))) return s;
        if (!_ctx.TryGetValue(h.ToLowerInvariant(), out var art)) art = "do";
        var mid = m.Groups["t"];
        // The article goes in at the start of group t, so any tags or base64 between the headline
        // and the name stay right before the name.
        return s.Substring(0, mid.Index) + Contrair(art, Feminino(nome)) + " " + s.Substring(mid.Index);
    }

    /// <summary>Troca de artigo diante do nome do time no texto inteiro (tags sao separador),
    /// sem tocar no resto da frase.</summary>
    private static string AplicarContextos(string s)
    {
        // With no contexts loaded, the headline pass is skipped as well.
        if (_ctx.Count == 0) return s;
        s = AplicarTitulo(s);
        // Created only on the first replacement, so an unchanged text comes back as the same
        // instance.
        StringBuilder? sb = null;
        int ultimo = 0;
        int f = 0;
        while (f < s.Length)
        {
            // After each rejection the search restarts one character past the match start, so
            // overlapping candidates are tried again.
            var m = _ctxRx.Match(s, f);
            if (!m.Success) break;
            string? art = null;
            var b = m.Groups["b"].Value;
            var bl = b.ToLowerInvariant();
            // palavra com maiuscula so conta como titulo de relatorio em caixa mista, sozinha e
            // no inicio do texto (apenas tags antes dela)
            if (char.IsUpper(b[0]))
            {
                // A capitalised word counts only as a mixed-case headline word in Titulos, with no
                // word a before it and only tags before the match.
                if (!Titulos.Contains(bl) || b == b.ToUpperInvariant()
                    || m.Groups["a"].Success || !SoTags(s, m.Index))
                {
                    f = m.Index + 1;
                    continue;
                }
            }
            string nome = m.Groups["n"].Value;
            int spn = nome.IndexOf(' ');
            if (NaoNome.Contains(spn < 0 ? nome : nome.Substring(0, spn))) { f = m.Index + 1; continue; }
            if (NaoEhClube(nome, s.Substring(m.Index + m.Length))) { f = m.Index + 1; continue; }   // resultado ou palavra comum
            // A two-word key "a b" built from both words wins over the single word b.
            if (m.Groups["a"].Success && _ctx.TryGetValue(m.Groups["a"].Value.ToLowerInvariant() + " " + bl, out var artComposto))
                art = artComposto;
            else if (_ctx.TryGetValue(bl, out var artSimples))
                art = artSimples;
            if (art == null) { f = m.Index + 1; continue; }
            sb ??= new StringBuilder(s.Length + 16);
            var mid = m.Groups["t"];
            // Copies the text up to group t, then appends the contracted article and a space. For
            // example, with "escalação" mapped to "do" and Y feminine, "escalação Y" becomes
            // "escalação da Y".
            sb.Append(s, ultimo, mid.Index - ultimo).Append(Contrair(art, Feminino(nome))).Append(' ');
            ultimo = mid.Index;
            // The search resumes after the whole match, so the same name is not processed twice.
            f = m.Index + m.Length;
        }
        if (sb == null) return s;
        sb.Append(s, ultimo, s.Length - ultimo);
        return sb.ToString();
    }

    /// <summary>Genero do nome do clube: a lista masculina vence a feminina, e nome terminado
    /// em " Arena" e feminino.</summary>
    public static bool Feminino(string nome)
    {
        if (string.IsNullOrEmpty(nome)) return false;
        // A name ending in " Arena" is feminine before either list is checked.
        if (nome.EndsWith(" Arena", StringComparison.Ordinal)) return true;
        foreach (var p in _masc) if (Prefixo(nome, p)) return false;
        foreach (var p in _fem) if (Prefixo(nome, p)) return true;
        return false;
    }
    /// <summary>
    /// Matches whole words only: p "Ponte" matches "Ponte Preta" and "Ponte" but not "Pontes".
    /// </summary>
    private static bool Prefixo(string nome, string p)
    {
        if (!nome.StartsWith(p, StringComparison.Ordinal)) return false;
        return nome.Length == p.Length || !char.IsLetter(nome[p.Length]);
    }

    /// <summary>Forma do artigo contraido conforme o genero do nome que segue.</summary>
    private static string Contrair(string token, bool fem)
    {
        // Unknown tokens come back unchanged, so a context value such as "de" is inserted as
        // written.
        switch (token)
        {
            case "do":   return fem ? "da" : "do";
            case "no":   return fem ? "na" : "no";
            case "ao":   return fem ? "à" : "ao";
            case "pelo": return fem ? "pela" : "pelo";
            case "num":  return fem ? "numa" : "num";
            case "dum":  return fem ? "duma" : "dum";
            case "o":    return fem ? "a" : "o";
            default:     return token;
        }
    }

    /// <summary>R e S substituem direto, U poe o trecho em caixa alta, P troca os marcadores
    /// {do}, {no}... pelo artigo no genero do grupo "n".</summary>
    private static string AplicarRegra(string s, Regra r)
    {
        // R and S replace in the same way here. S differs only in running first in Calcular.
        if (r.Tipo == 'R' || r.Tipo == 'S') return r.Rx.Replace(s, r.Sub);
        if (r.Tipo == 'U') return r.Rx.Replace(s, m => m.Value.ToUpperInvariant());
        // m.Result expands group references in Sub, then each marker such as {do} is replaced by
        // its contraction for the gender of group n. If there is no n group, the value is empty
        // and the form is masculine. For example, Sub "{do} ${n}" with a feminine n gives "da Y".
        return r.Rx.Replace(s, m =>
        {
            bool fem = Feminino(m.Groups["n"].Value);
            return Regex.Replace(m.Result(r.Sub), @"\{(do|no|ao|pelo|num|dum|o)\}", t => Contrair(t.Groups[1].Value, fem));
        });
    }

    /// <summary>Artigo masculino para o feminino, mantendo a maiuscula inicial.</summary>
    private static string Trocar(string artigo)
    {
        // Keeps the initial capital: "Do" becomes "Da" and "Ao" becomes "À". An unknown article is
        // returned as is.
        string fem;
        switch (artigo.ToLowerInvariant())
        {
            case "os":   fem = "as"; break;
            case "do":   fem = "da"; break;
            case "no":   fem = "na"; break;
            case "ao":   fem = "à"; break;
            case "num":  fem = "numa"; break;
            case "dum":  fem = "duma"; break;
            case "o":    fem = "a"; break;
            case "pelo": fem = "pela"; break;
            default:     return artigo;
        }
        if (!char.IsUpper(artigo[0])) return fem;
        return char.ToUpperInvariant(fem[0]) + fem.Substring(1);
    }

    private static string Rodar(string cur, Regra r)
    {
        // A switched-off rule returns the text untouched.
        if (r.Desligada) return cur;
        // Triggers are matched as ordinal, case-sensitive substrings.
        if (r.Gatilhos != null && UsarGatilhos)
        {
            bool achou = false;
            foreach (var g in r.Gatilhos)
                if (cur.IndexOf(g, StringComparison.Ordinal) >= 0) { achou = true; break; }
            if (!achou) return cur;
        }
        try
        {
            var novo = AplicarRegra(cur, r);
            // The reference check skips the string compare in the common case. Uso counts only
            // real changes.
            if (!ReferenceEquals(novo, cur) && novo != cur)
                Uso.AddOrUpdate(r.Id, 1, (_, v) => v + 1);
            return novo;
        }
        catch (RegexMatchTimeoutException)
        {
            Interlocked.Increment(ref Timeouts);
            // Estouros is incremented atomically, and only the timeout that reaches MaxEstouros
            // switches the rule off, so two threads cannot both count and warn.
            if (Interlocked.Increment(ref r.Estouros) == MaxEstouros)
            {
                r.Desligada = true;
                Interlocked.Increment(ref Desligadas);
                try { Aviso?.Invoke("regra desligada depois de " + MaxEstouros + " estouros de tempo: " + r.Id + " " + r.Rx?.ToString()); }
                catch { }
            }
        }
        catch { Interlocked.Increment(ref Falhas); }
        // On any failure the text from before this rule is returned, so the following rules still
        // run.
        return cur;
    }

    /// <summary>True quando o texto atual passou do orcamento de tempo; marca o resultado como parcial.</summary>
    private static bool Estourou(long inicio)
    {
        if (OrcamentoMs <= 0) return false;
        // Elapsed milliseconds are ticks times 1000 divided by Frequency. For example, 700000
        // ticks at a Frequency of 10000000 give 70, which is at least 60, so the budget is over.
        if ((Stopwatch.GetTimestamp() - inicio) * 1000L / Stopwatch.Frequency < OrcamentoMs) return false;
        if (!_parcial) { _parcial = true; Interlocked.Increment(ref Orcamento); }
        return true;
    }

    public static string Aplicar(string s)
    {
        // Texts shorter than 4 or longer than 6000 characters are returned unchanged, and null is
        // returned as null.
        if (!Ativo || s == null || s.Length < 4 || s.Length > 6000) return s!;
        // A cache hit skips Calcular and leaves _parcial unread.
        if (Memo.Ler(s, out var pronto)) return pronto;
        var r = Calcular(s);
        // resultado parcial (orcamento estourado) nao vai para o cache
        if (!_parcial) Memo.Guardar(s, r);
        return r;
    }

    /// <summary>
    /// Same limits as Aplicar, but it neither reads nor fills the cache.
    /// </summary>
    public static string AplicarSemMemo(string s)
    {
        if (Ativo && s != null && s.Length >= 4 && s.Length <= 6000) return Calcular(s);
        return s!;
    }

    private static string Calcular(string s)
    {
        string cur = s;
        // Reset on every call, because the thread-static value persists from the previous text.
        _parcial = false;
        long inicio = Stopwatch.GetTimestamp();
        // S rules are not under the time budget and always run before the context pass.
        foreach (var r in _regras)
            if (r.Tipo == 'S') cur = Rodar(cur, r);
        // If the context pass fails, cur keeps the text it had before that pass.
        try { cur = AplicarContextos(cur); }
        catch (RegexMatchTimeoutException) { Interlocked.Increment(ref Timeouts); }
        catch { Interlocked.Increment(ref Falhas); }
        foreach (var r in _regras)
        {
            if (r.Tipo == 'S') continue;
            // The budget is checked before each remaining rule. Once it is over, those rules are
            // skipped, but the swap below still runs.
            if (Estourou(inicio)) break;
            cur = Rodar(cur, r);
        }
        if (_swap != null)
        {
            try
            {
                cur = _swap.Replace(cur, m =>
                {
                    var a = m.Groups["a"].Value;
                    // Plural "os" and "Os" are kept. Any other captured article becomes feminine
                    // with its trailing whitespace kept, so "no Y" becomes "na Y".
                    if (a == "os" || a == "Os") return m.Value;
                    return Trocar(a) + m.Value.Substring(a.Length);
                });
            }
            catch { Interlocked.Increment(ref Falhas); }
        }
        // Returns the original instance when nothing changed.
        return cur == s ? s : cur;
    }
}
