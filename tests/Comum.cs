/*
 * Peças comuns dos testes: o plug-in carregado uma vez por execução, como o carregador faria, e a
 * coleção que impede os testes que mexem no estado estático de rodarem em paralelo.
 */
using TraducaoLog;

namespace TraducaoLog.Testes;

[CollectionDefinition("Estado")]
public sealed class Estado : ICollectionFixture<PluginCarregado> { }

public sealed class PluginCarregado
{
    public readonly string Pasta = AppContext.BaseDirectory;
    // O que Load escreveu no log do plug-in.
    public readonly string Log;

    public PluginCarregado()
    {
        File.Delete(Path.Combine(Pasta, "config.txt"));
        var antes = Console.Out;
        var saida = new StringWriter();
        Console.SetOut(saida);
        try { new Plugin().Load(); }
        finally { Console.SetOut(antes); }
        Log = saida.ToString();
    }

    // Volta aos dados distribuídos, que outros testes trocam pelos seus.
    public void Recarregar()
    {
        Dicionario.Carregar(Path.Combine(Pasta, "dicionario.tsv"));
        Regras.Carregar(Path.Combine(Pasta, "regras.tsv"), Path.Combine(Pasta, "generos.tsv"));
    }

    // Pasta temporária nova com os arquivos dados, nome seguido das linhas.
    public static string Escrever(params (string Nome, string[] Linhas)[] arquivos)
    {
        var pasta = Path.Combine(Path.GetTempPath(), "TraducaoLogTestes", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(pasta);
        foreach (var (nome, linhas) in arquivos) File.WriteAllLines(Path.Combine(pasta, nome), linhas);
        return pasta;
    }
}
