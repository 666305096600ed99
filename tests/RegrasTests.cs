/*
 * Testes das regras (Regras.Carregar, Aplicar e Feminino): ordem dos passes, gatilhos, erros de
 * carga, contextos, troca de artigo e o desligamento de regra que estoura o tempo.
 */
namespace TraducaoLog.Testes;

[Collection("Estado")]
public class RegrasTests
{
    /// <summary>
    /// contextos.tsv is not passed here; the context tests rely on it being read from the same
    /// folder.
    /// </summary>
    private static void Carregar(string[] regras, string[] generos, string[] contextos)
    {
        var pasta = PluginCarregado.Escrever(("regras.tsv", regras), ("generos.tsv", generos), ("contextos.tsv", contextos));
        Regras.Carregar(Path.Combine(pasta, "regras.tsv"), Path.Combine(pasta, "generos.tsv"));
    }

    [Fact]
    public void Carregar_EAplicarRodaARegra()
    {
        // Kind R is a regular expression whose groups go into the replacement as $1 and $2.
        Carregar(new[] { "R\t(\\d+)-(\\d+)\t$1 a $2" }, Array.Empty<string>(), Array.Empty<string>());
        Assert.True(Regras.Ativo);
        Assert.Equal("Placar 2 a 1", Regras.Aplicar("Placar 2-1"));
        Assert.Equal("Placar 3 a 0", Regras.AplicarSemMemo("Placar 3-0"));
    }

    [Fact]
    public void Ordem_SAntesDosContextosEOsOutrosDepois()
    {
        Carregar(new[] { "R\tda Portuguesa\tda Lusa", "S\tlineup\tescalação" },
            new[] { "F\tPortuguesa" }, new[] { "escalação\tdo" });
        // "lineup" becomes "escalação" first, then the context inserts "da" before the feminine
        // club, and only then does the R rule match "da Portuguesa".
        Assert.Equal("escalação da Lusa", Regras.Aplicar("lineup Portuguesa"));
    }

    [Fact]
    public void Gatilhos_RegraSemSeuGatilhoNoTextoNaoRoda()
    {
        // The fourth column is a note and the fifth is a trigger; without "Placar" in the text,
        // "gol" is left alone.
        Carregar(new[] { "R\tgol\tgolaço\tnota\tPlacar" }, Array.Empty<string>(), Array.Empty<string>());
        Assert.Equal("um gol bonito", Regras.Aplicar("um gol bonito"));
        Assert.Equal("Placar: golaço", Regras.Aplicar("Placar: gol"));
    }

    [Fact]
    public void Carregar_LinhaRuimERegexRuimVaoParaErrosComALinha()
    {
        // Line numbers count the comment line. The unknown kind and the missing replacement both
        // report "formato", and the bad pattern reports its own message.
        Carregar(new[] { "# comentário", "X\ta\tb", "R\t(\tb", "R\tx" }, Array.Empty<string>(), Array.Empty<string>());
        Assert.Equal(3, Regras.Erros.Count);
        Assert.Equal("linha 2: formato", Regras.Erros[0]);
        Assert.StartsWith("linha 3: ", Regras.Erros[1]);
        Assert.Equal("linha 4: formato", Regras.Erros[2]);
        Assert.False(Regras.Ativo);
    }

    [Fact]
    public void Contextos_ArtigoContraiParaClubeFemininoEManchete()
    {
        Carregar(Array.Empty<string>(), new[] { "F\tPortuguesa" }, new[] { "escalação\tdo", "prévia\tno" });
        // The masculine article from the context contracts to "da" and "na" before a feminine
        // club, and stays "do" for an unlisted club.
        Assert.Equal("escalação da Portuguesa", Regras.Aplicar("escalação Portuguesa"));
        Assert.Equal("escalação do Santos", Regras.Aplicar("escalação Santos"));
        // "Relatório" is not in the contexts file, yet it still gets the article.
        Assert.Equal("Relatório da Portuguesa", Regras.Aplicar("Relatório Portuguesa"));
        Assert.Equal("Prévia na Portuguesa", Regras.Aplicar("Prévia Portuguesa"));
        // Palavra de resultado seguida de adjetivo de placar não é clube.
        Assert.Equal("escalação Vitória convincente", Regras.Aplicar("escalação Vitória convincente"));
        // On its own after a context word, Vitória is taken as a club.
        Assert.Equal("escalação do Vitória", Regras.Aplicar("escalação Vitória"));
    }

    [Fact]
    public void Troca_ArtigoViraFemininoDianteDoClubeC()
    {
        Carregar(Array.Empty<string>(), new[] { "C\tPonte Preta" }, Array.Empty<string>());
        // The article switches gender and keeps its capital.
        Assert.Equal("Jogo pela Ponte Preta", Regras.Aplicar("Jogo pelo Ponte Preta"));
        Assert.Equal("Da Ponte Preta", Regras.Aplicar("Do Ponte Preta"));
        // The plural "os" is untouched, and "Ponte Pretas" is not the listed name.
        Assert.Equal("os Ponte Preta", Regras.Aplicar("os Ponte Preta"));
        Assert.Equal("no Ponte Pretas", Regras.Aplicar("no Ponte Pretas"));
    }

    [Fact]
    public void Feminino_ListaMasculinaVenceOPrefixoFeminino()
    {
        Carregar(Array.Empty<string>(), new[] { "F\tInter", "M\tInter de Limeira" }, Array.Empty<string>());
        // The F entry matches as a word prefix, the M list overrides it for the exact name, and
        // "Internacional" doesn't match.
        Assert.True(Regras.Feminino("Inter Mineira"));
        Assert.False(Regras.Feminino("Inter de Limeira"));
        Assert.False(Regras.Feminino("Internacional"));
        // No list entry names it, so Feminino has a criterion beyond the lists.
        Assert.True(Regras.Feminino("Nova Arena"));
    }

    [Fact]
    public void Estouro_RegraQueEstouraTresVezesEDesligadaEAvisa()
    {
        // Forty x's with no y make this nested quantifier backtrack until the time limit is
        // reached; the sixth column, "lenta", is the name the warning shows.
        Carregar(new[] { "R\t(x+x+)+y\tz\tnota\t\tlenta" }, Array.Empty<string>(), Array.Empty<string>());
        var avisos = new List<string>();
        // Aviso is static, so the warnings from this test land in the local list.
        Regras.Aviso = avisos.Add;
        var texto = new string('x', 40) + "!";
        for (var i = 0; i < 3; i++) Assert.Equal(texto, Regras.AplicarSemMemo(texto));
        Assert.Equal(1, Regras.Desligadas);
        Assert.Contains(avisos, a => a.Contains("lenta"));
        // Desligada, a regra deixa de trocar até o que ela casaria.
        Assert.Equal("xxy", Regras.AplicarSemMemo("xxy"));
    }
}
