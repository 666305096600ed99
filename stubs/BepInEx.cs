/*
 * Substituto (stand-in) do carregador BepInEx, edição IL2CPP, que não é reconstruído aqui. Só os
 * membros que src/ chama: o atributo do plug-in, a pasta raiz, o log e a classe base.
 */
using System;
using System.IO;

namespace BepInEx
{
    // Identifica o plug-in para o carregador.
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { }
    }

    public static class Paths
    {
        // A pasta BepInEx sob a pasta atual, onde o jogo rodaria.
        public static string BepInExRootPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
    }
}

namespace BepInEx.Logging
{
    // Log do plug-in: cada linha vai para o console.
    public class ManualLogSource
    {
        private readonly string _nome;

        public ManualLogSource(string nome) { _nome = nome; }

        public void LogInfo(string linha) => Console.WriteLine("[Info   :" + _nome + "] " + linha);
        public void LogWarning(string linha) => Console.WriteLine("[Warning:" + _nome + "] " + linha);
    }
}

namespace BepInEx.Unity.IL2CPP
{
    // Classe base que o carregador instancia antes de chamar Load.
    public abstract class BasePlugin
    {
        public BepInEx.Logging.ManualLogSource Log { get; }

        protected BasePlugin() { Log = new BepInEx.Logging.ManualLogSource(GetType().Name); }

        public abstract void Load();
    }
}
