using System.Runtime.CompilerServices;
using ModMenu;

namespace Lamplighter
{
    /// <summary>
    /// ModMenu hooks, kept in their own non-inlined method so ModMenu is only touched when it is
    /// installed.
    /// </summary>
    internal static class MenuHooks
    {
        /// <summary>
        /// Used elsewhere to check whether ModMenu is installed.
        /// </summary>
        internal const string ModMenuGuid = "zenlebex.lethalcompany.modmenu";
        private const string Tab = "Lamplighter";

        /// <summary>
        /// Kept from inlining so a call made only when ModMenu is installed does not load it from
        /// the caller's body.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Register()
        {
            MenuApi.Button(Tab, "Spawn Lamplighter", delegate
            {
                // Returning null reports nothing when the spawn fails.
                if (!Runner.Spawn(GameNetworkManager.Instance.localPlayerController, 8f)) return null;
                return "spawned a Lamplighter";
            }, true, true, delegate { return NoPlayer() ?? Runner.SpawnUnavailable(); },
            "8 m ahead");
            MenuApi.Button(Tab, "Stun all", delegate
            {
                int n = Runner.StunAll();
                return n > 0 ? "stunned " + n + " Lamplighter" + (n == 1 ? "" : "s") : null;
            }, true, true, delegate
            {
                string why = NoPlayer();
                return why != null ? why :
                    (!LamplighterAI.All.Exists(a => a != null && !a.isEnemyDead) ? "none alive" : null);
            }, null);
            MenuApi.Button(Tab, "Log state", delegate { Runner.LogState(); return "logged Lamplighter state"; },
                true, false, NoPlayer, "to the BepInEx log");
        }

        private static string NoPlayer()
        {
            return GameNetworkManager.Instance?.localPlayerController == null ? "not in a game" : null;
        }
    }
}
