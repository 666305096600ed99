/*
 * Testes do dicionário (Dicionario.Carregar e Traduzir) e da memória em duas gerações (Memo).
 */
namespace TraducaoLog.Testes;

[Collection("Estado")]
public class DicionarioTests
{
    /// <summary>
    /// Writes the given lines to a new temporary folder and loads the file from there, replacing
    /// the shared static dictionary for every later test in the collection.
    /// </summary>
    private static void Carregar(params string[] linhas) =>
        Dicionario.Carregar(Path.Combine(PluginCarregado.Escrever(("dicionario.tsv", linhas)), "dicionario.tsv"));

    [Fact]
    public void Carregar_ETraduzirTrocaOTrecho()
    {
        Carregar("# comentário", "I\tmatch report\trelatório", "X\tContinue\tcontinuar");
        Assert.Equal("Next relatório", Dicionario.Traduzir("Next match report"));
        Assert.Equal("Next relatório", Dicionario.TraduzirSemMemo("Next match report"));
    }

    [Fact]
    public void TextoInteiro_EExigeCaixaExataEXIgnoraCaixaEMantemAMaiuscula()
    {
        // E matches only with the exact case, so "ok" stays as it is; X ignores case and
        // capitalizes the result when the input started with a capital.
        Carregar("E\tOK\tCerto", "X\tcontinue\tcontinuar");
        Assert.Equal("Certo", Dicionario.Traduzir("OK"));
        Assert.Equal("ok", Dicionario.Traduzir("ok"));
        Assert.Equal("Continuar", Dicionario.Traduzir("Continue"));
        Assert.Equal("continuar", Dicionario.Traduzir("continue"));
    }

    [Fact]
    public void Trechos_MaisLongoVenceTagsFicamEInicioDeFraseCapitaliza()
    {
        Carregar("I\tleague\tliga", "I\tleague cup\tcopa da liga");
        // "league cup" wins over the shorter "league", the bold tags stay in place, and the first
        // word after the tag is capitalized.
        Assert.Equal("<b>Copa da liga final</b>", Dicionario.Traduzir("<b>League cup final</b>"));
        Assert.Equal("Play the liga", Dicionario.Traduzir("Play the League"));
    }

    [Fact]
    public void Homonimo_DepoisDePrimeiroNomeFicaIntacto()
    {
        Carregar("I\tWelsh\tgaleses");
        // After a first name, "Welsh" is kept as a surname; after "The" it is translated.
        Assert.Equal("Gareth Welsh", Dicionario.Traduzir("Gareth Welsh"));
        Assert.Equal("The galeses", Dicionario.Traduzir("The Welsh"));
    }

    [Fact]
    public void Carregar_ContaLinhasRuinsEArquivoAusenteDeixaVazio()
    {
        // Four lines are rejected: an unknown kind letter, a line with two columns, an empty
        // source, and a line with four columns. Only the last line loads.
        Carregar("Z\tgoal\tgol", "X\tsem colunas", "X\t\tvazio", "X\tgoal\tgol\textra", "X\tgoal\tgol");
        Assert.Equal(4, Dicionario.Ignoradas);
        Assert.Equal(1, Dicionario.Carregadas);
        Assert.Equal("Gol", Dicionario.Traduzir("Goal"));
        // The throwing load still clears the previous entries, so "Goal" comes back unchanged.
        Assert.Throws<FileNotFoundException>(() => Dicionario.Carregar(Path.Combine(Path.GetTempPath(), "nao-existe.tsv")));
        Assert.Equal("Goal", Dicionario.Traduzir("Goal"));
    }

    [Fact]
    public void Memo_EntradaLidaDaGeracaoAntigaSobreviveATroca()
    {
        // "a" is read while "d" and "e" are stored, so it survives where "b", never read, is lost.
        var memo = new Memo(2, 1000);
        memo.Guardar("a", "1");
        memo.Guardar("b", "2");
        memo.Guardar("c", "3");
        Assert.True(memo.Ler("a", out var lido));
        Assert.Equal("1", lido);
        memo.Guardar("d", "4");
        memo.Guardar("e", "5");
        Assert.True(memo.Ler("a", out _));
        Assert.False(memo.Ler("b", out _));
    }
}
