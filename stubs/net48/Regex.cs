// Pengganti untuk net48: GeneratedRegexAttribute dan keempat metode [GeneratedRegex]. Generator
// regex SDK tidak berjalan untuk net48, jadi tiap metode membangun Regex-nya sekali dari pola di
// atributnya sendiri. Juga Select atas MatchCollection, yang di net48 tidak generik.
using System.Reflection;
using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class GeneratedRegexAttribute(string pola) : Attribute
    {
        public string Pola { get; } = pola;
    }
}

namespace Sedot.Inti
{
    internal static class PolaNet48
    {
        public static Regex Dari(Type t, string metode) =>
            new(t.GetMethod(metode, BindingFlags.NonPublic | BindingFlags.Static)!
                 .GetCustomAttribute<GeneratedRegexAttribute>()!.Pola);

        public static IEnumerable<T> Select<T>(this MatchCollection m, Func<Match, T> f) =>
            m.Cast<Match>().Select(f);
    }

    public static partial class Argumen
    {
        static Regex? _mixYt;
        private static partial Regex MixYt() => _mixYt ??= PolaNet48.Dari(typeof(Argumen), nameof(MixYt));
    }

    public static partial class Gerbang
    {
        static Regex? _batas;
        private static partial Regex Batas() => _batas ??= PolaNet48.Dari(typeof(Gerbang), nameof(Batas));
    }

    public static partial class Progres
    {
        static Regex? _aria2, _durasi;
        private static partial Regex Aria2() => _aria2 ??= PolaNet48.Dari(typeof(Progres), nameof(Aria2));
        private static partial Regex Durasi() => _durasi ??= PolaNet48.Dari(typeof(Progres), nameof(Durasi));
    }
}
