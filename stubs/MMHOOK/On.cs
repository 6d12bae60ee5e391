// Stand-in for the MMHOOK On.* hooks: On. Plain own code written from the plug-in's calls.
using System;

// Each hook event wraps the game's method: the handler subscribed last runs outermost, each one
// gets as `orig` the next inner handler, and the innermost `orig` is the method's own body.
namespace On
{
    internal static class HookChain
    {
        /// <summary>Runs self through the hooks around original; callHook calls one hook with its orig.</summary>
        internal static void Run<THook, TSelf>(THook hooks, TSelf self, Action<TSelf> original, Action<THook, Action<TSelf>, TSelf> callHook)
            where THook : Delegate
        {
            var call = original;
            if (hooks != null)
            {
                foreach (THook hook in hooks.GetInvocationList())
                {
                    var inner = call;
                    call = s => callHook(hook, inner, s);
                }
            }
            call(self);
        }
    }
}
namespace On.RoR2
{
    public class LocalUser
    {
        public static event LocalUser.hook_ApplyUserProfileBindingsToRewiredPlayer ApplyUserProfileBindingsToRewiredPlayer;
        public delegate void hook_ApplyUserProfileBindingsToRewiredPlayer(LocalUser.orig_ApplyUserProfileBindingsToRewiredPlayer orig, global::RoR2.LocalUser self);
        public delegate void orig_ApplyUserProfileBindingsToRewiredPlayer(global::RoR2.LocalUser self);

        /// <summary>Runs the hook chain around the original body.</summary>
        internal static void Call(global::RoR2.LocalUser self, orig_ApplyUserProfileBindingsToRewiredPlayer original) =>
            HookChain.Run(ApplyUserProfileBindingsToRewiredPlayer, self, original.Invoke, (hook, inner, s) => hook(inner.Invoke, s));
    }
}
namespace On.RoR2.UI
{
    public class BuffIcon
    {
        public static event BuffIcon.hook_UpdateIcon UpdateIcon;
        public delegate void hook_UpdateIcon(BuffIcon.orig_UpdateIcon orig, global::RoR2.UI.BuffIcon self);
        public delegate void orig_UpdateIcon(global::RoR2.UI.BuffIcon self);

        /// <summary>Runs the hook chain around the original body.</summary>
        internal static void Call(global::RoR2.UI.BuffIcon self, orig_UpdateIcon original) =>
            HookChain.Run(UpdateIcon, self, original.Invoke, (hook, inner, s) => hook(inner.Invoke, s));
    }
}
