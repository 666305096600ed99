/*
 * Testes do início do plug-in e dos ganchos nos setters de texto do jogo.
 */
using SI.Bindable;
using UnityEngine.UIElements;

namespace TraducaoLog.Testes;

[Collection("Estado")]
public class PluginTests
{
    /// <summary>
    /// This is the collection fixture, built once, so the log and config checked here come from a
    /// single Load.
    /// </summary>
    private readonly PluginCarregado _plugin;

    public PluginTests(PluginCarregado plugin) { _plugin = plugin; }

    [Fact]
    public void Load_EscreveConfigPadraoECarregaTudo()
    {
        // The fixture deleted config.txt before Load, so Load must have written the default text.
        Assert.Equal(Opcoes.TextoPadrao(), File.ReadAllText(Path.Combine(_plugin.Pasta, "config.txt")));
        Assert.Contains("DICIONARIO carregado: 5 entradas", _plugin.Log);
        Assert.Contains("REGRAS carregadas: 5 (erros: 0)", _plugin.Log);
        Assert.Contains("OK UI.SIText.SetText", _plugin.Log);
        Assert.Contains("OK UI.TextElement.text", _plugin.Log);
        // The hook left off in the default config gets no OK line.
        Assert.DoesNotContain("OK UI.SIText.text", _plugin.Log);
    }

    [Fact]
    public void Setters_TraduzemPeloDicionarioEDepoisPelasRegras()
    {
        // Other tests in the collection replace the static data, so the shipped files are loaded
        // again first.
        _plugin.Recarregar();
        var si = new SIText();
        si.SetText("Match report Portuguesa");
        // "Match report" becomes "Relatório" through the dictionary, and the rules then add "da"
        // before Portuguesa.
        Assert.Equal("Relatório da Portuguesa", si.text);
        var te = new TextElement { text = "Win at Ponte Preta 2-1" };
        Assert.Equal("Vitória na Ponte Preta 2 a 1", te.text);
        // O setter de SIText.text vem desligado no config.txt padrão.
        si.text = "Continue";
        Assert.Equal("Continue", si.text);
    }

    [Fact]
    public void Setter_TextoComMenosDeDuasLetrasFicaIntacto()
    {
        _plugin.Recarregar();
        Assert.Equal("10 a 0", Regras.Aplicar("10-0"));
        var te = new TextElement { text = "10-0" };
        // Regras alone rewrites the score, but the setter skips a text with no letters.
        Assert.Equal("10-0", te.text);
    }
}
