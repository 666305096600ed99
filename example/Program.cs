/*
 * Exemplo: faz só o papel do hospedeiro. Cria o Plugin e chama Load, como o carregador BepInEx,
 * e depois, como o jogo, passa cada argumento pelos setters de texto e mostra o que ficou.
 */
using SI.Bindable;
using UnityEngine.UIElements;

new TraducaoLog.Plugin().Load();

foreach (var texto in args)
{
    var si = new SIText();
    si.SetText(texto);
    Console.WriteLine("SIText.SetText      " + texto + " -> " + si.text);
    si.text = texto;
    Console.WriteLine("SIText.text         " + texto + " -> " + si.text);
    var te = new TextElement { text = texto };
    Console.WriteLine("TextElement.text    " + texto + " -> " + te.text);
}
