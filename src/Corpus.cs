/*
 * Exposes a sample-collection interface whose members all do nothing, so every Corpus.Ativo check
 * in the text hooks skips its Add calls.
 */
namespace TraducaoLog;

// Corpus desligado nesta versão: Ativo é sempre falso e nada é gravado.
internal static class Corpus
{
    public static int Total;
    public static int Novos;

    public static bool Ativo => false;

    public static void Iniciar(string dirLog)
    {
    }

    public static void Add(string s, string ponto)
    {
    }

    public static void Flush(bool final)
    {
    }
}
