/*
 * Testes das chaves de config.txt (Opcoes).
 */
namespace TraducaoLog.Testes;

public class OpcoesTests
{
    [Fact]
    public void Opcoes_LinhaDesligaAChave()
    {
        // A key with no line in the file stays on.
        var cfg = new Opcoes(new[] { "# comentário", "UI.Regras=0" });
        Assert.False(cfg.Ligado("UI.Regras"));
        Assert.True(cfg.Ligado("UI.Traduzir"));
    }

    [Fact]
    public void Opcoes_ValorRuimEChaveDesconhecidaFicamDeFora()
    {
        // "true" is rejected like the unknown key, and both lines come back as they were written;
        // "ui.traduzir = 0" still applies despite the case and spaces, and an unknown key reads as
        // off.
        var cfg = new Opcoes(new[] { "UI.Regras=true", "Outra=1", "ui.traduzir = 0" });
        Assert.Equal(new[] { "UI.Regras=true", "Outra=1" }, cfg.Desconhecidas);
        Assert.True(cfg.Ligado("UI.Regras"));
        Assert.False(cfg.Ligado("UI.Traduzir"));
        Assert.False(cfg.Ligado("Outra"));
    }
}
