namespace TraducaoLog;

/// <summary>Numero da versao do plugin.</summary>
internal static class Versao
{
    internal const string Numero = "1.7.2";
}
