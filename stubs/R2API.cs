// Stand-in for R2API: LanguageAPI keeps the display names that plug-ins add, and
// SystemInitializerInjector records extra initializer dependencies that the game's initializer
// runner (stubs/Game) honours.
using System;
using System.Collections.Generic;

namespace R2API
{
    public static class LanguageAPI
    {
        public static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();

        public static void Add(string key, string value)
        {
            Tokens[key] = value;
        }
    }
}

namespace R2API.Utils
{
    public static class SystemInitializerInjector
    {
        internal static readonly Dictionary<Type, List<Type>> injected = new Dictionary<Type, List<Type>>();

        public static void InjectDependency(Type target, Type dependency)
        {
            if (!injected.TryGetValue(target, out var list)) injected[target] = list = new List<Type>();
            list.Add(dependency);
        }
    }
}
