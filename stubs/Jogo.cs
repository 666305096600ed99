/*
 * Substitutos (stand-ins) do TextElement da Unity e do SIText do jogo, que não são reconstruídos
 * aqui. Guardam o texto recebido e o devolvem em text. NoInlining deixa os prefixos do Harmony
 * valerem como valem nos métodos do jogo.
 */
using System.Runtime.CompilerServices;

namespace UnityEngine.UIElements
{
    public class TextElement
    {
        private string _texto;

        public string text
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get => _texto;
            [MethodImpl(MethodImplOptions.NoInlining)] set => _texto = value;
        }
    }
}

namespace SI.Bindable
{
    public class SIText
    {
        private string _texto;

        public string text
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get => _texto;
            [MethodImpl(MethodImplOptions.NoInlining)] set => _texto = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetText(string texto) => _texto = texto;
    }
}
