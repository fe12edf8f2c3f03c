// Stand-in for MonoMod's hook layer: one list of attached On.* handlers per hooked method. The
// hooked stand-in method runs them as a chain: the handler attached last runs first, calling orig
// runs the next one, and finally the method's own stand-in body.
using System;
using System.Collections.Generic;

namespace Host
{
    public sealed class HookList<TOrig, THook> where TOrig : Delegate where THook : Delegate
    {
        private readonly List<THook> hooks = new List<THook>();
        private readonly Func<THook, TOrig, TOrig> bind;

        public HookList(Func<THook, TOrig, TOrig> bind)
        {
            this.bind = bind;
        }

        public void Add(THook hook) => hooks.Add(hook);

        public void Remove(THook hook) => hooks.Remove(hook);

        public TOrig Chain(TOrig body)
        {
            var chain = body;
            foreach (var hook in hooks.ToArray()) chain = bind(hook, chain);
            return chain;
        }
    }
}
