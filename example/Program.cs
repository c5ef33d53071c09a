using System;
using ModMenu;
using UnityEngine;

namespace Lamplighter.Example
{
    /// <summary>
    /// One round as a player would play it, through the plugin's own entry points: the menu, the flashlight's
    /// switch, the breaker and the frames. What it prints is the plugin's log (and the menu's answers).
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            Host.LoadPlugin();
            var round = Host.StartRound();

            MenuApi.Set("Lamplighter", "Verbose log", true);
            Press("Spawn Lamplighter");

            // It feeds on the hallway's lamps while the player's light is off.
            Host.Run(30f);

            // The light goes on: it is drawn, lunges and grabs.
            Host.Switch(round.Flashlight, true);
            Host.Run(12f);

            // The breaker, off and on.
            round.RoundManager.TurnOnAllLights(false);
            Host.Run(1f);
            round.RoundManager.TurnOnAllLights(true);
            Host.Run(1f);

            Press("Log state");
            round.End();
        }

        private static void Press(string button) =>
            Console.WriteLine($"[Menu] {button}: {MenuApi.Press("Lamplighter", button) ?? "(nothing shown)"}");
    }
}
