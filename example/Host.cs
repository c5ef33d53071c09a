using System.Collections.Generic;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace Lamplighter.Example
{
    /// <summary>
    /// The host's part, on the stand-ins: what BepInEx does to load the plugin, and what the game does to set a
    /// round up. Nothing here plays; the plugin's own code does.
    /// </summary>
    public static class Host
    {
        /// <summary>Loads the plugin as BepInEx does, after the Headlamp and ModMenu plugins.</summary>
        public static Plugin LoadPlugin()
        {
            System.GC.KeepAlive(typeof(Headlamp.HeadlampItem));
            Chainloader.PluginInfos["zenlebex.lethalcompany.modmenu"] = new BepInEx.PluginInfo();
            Chainloader.PluginInfos["zenlebex.lethalcompany.headlamp"] = new BepInEx.PluginInfo();
            var bepinex = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(bepinex);
            return bepinex.AddComponent<Plugin>();
        }

        /// <summary>Starts a host session and sets up a landed round: a floor, a hallway of lamps along +z, and
        /// the local player at the origin facing them, inside the factory, holding a flashlight that is off.</summary>
        public static Round StartRound(int lamps = 5)
        {
            var round = new Round();
            round.Network = Add<NetworkManager>("NetworkManager");
            round.Network.StartHost();
            round.Network.SetSingleton();

            round.StartOfRound = Add<StartOfRound>("StartOfRound");
            round.RoundManager = Add<RoundManager>("RoundManager");
            Add<TimeOfDay>("TimeOfDay");
            Add<GameNetworkManager>("GameNetworkManager");
            Add<HUDManager>("HUDManager");

            var floor = new GameObject("Floor");
            floor.transform.position = new Vector3(0f, -0.5f, 20f);
            floor.AddComponent<BoxCollider>().size = new Vector3(20f, 1f, 60f);
            round.Objects.Add(floor);

            for (int i = 0; i < lamps; i++) AddLamp(round, new Vector3(0f, 3.5f, 14f + 6f * i));
            round.RoundManager.RefreshLightsList();

            round.Player = AddPlayer(round, "Employee", 0, Vector3.zero);
            GameNetworkManager.Instance.localPlayerController = round.Player;
            round.StartOfRound.allPlayerScripts = new[] { round.Player };
            round.Flashlight = AddFlashlight(round, "Flashlight", round.Player);

            round.RoundManager.LoadNewLevel(1234, ScriptableObject.CreateInstance<SelectableLevel>());
            Engine.Step(0.02f);
            round.StartOfRound.inShipPhase = false;
            round.StartOfRound.shipHasLanded = true;
            return round;
        }

        /// <summary>A lit ceiling lamp: an object tagged PoweredLight, its Animator on, a Light below it.</summary>
        public static Animator AddLamp(Round round, Vector3 at)
        {
            var lamp = new GameObject("Lamp") { tag = "PoweredLight" };
            lamp.transform.position = at;
            var bulb = new GameObject("Bulb");
            bulb.transform.SetParent(lamp.transform, false);
            bulb.transform.localPosition = new Vector3(0f, -0.2f, 0f);
            bulb.AddComponent<Light>();
            round.Objects.Add(lamp);
            var animator = lamp.AddComponent<Animator>();
            animator.SetBool("on", true);
            return animator;
        }

        public static PlayerControllerB AddPlayer(Round round, string name, ulong clientId, Vector3 at)
        {
            var go = new GameObject(name) { tag = "Player" };
            go.transform.position = at;
            var player = go.AddComponent<PlayerControllerB>();
            player.playerUsername = name;
            player.playerClientId = player.actualClientId = clientId;
            player.isInsideFactory = true;
            var body = go.AddComponent<CapsuleCollider>();
            body.center = new Vector3(0f, 1f, 0f);
            body.radius = 0.4f;
            player.movementAudio = go.AddComponent<AudioSource>();
            var eyes = new GameObject("Camera");
            eyes.transform.SetParent(go.transform, false);
            eyes.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            player.gameplayCamera = eyes.AddComponent<Camera>();
            player.helmetLight = eyes.AddComponent<Light>();
            player.helmetLight.intensity = 2f;
            round.Objects.Add(go);
            return player;
        }

        /// <summary>A spawned flashlight with a charged battery, switched off, held by the player if one is
        /// given, else lying where the caller puts it.</summary>
        public static FlashlightItem AddFlashlight(Round round, string name, PlayerControllerB holder)
        {
            var go = new GameObject(name);
            go.AddComponent<NetworkObject>().Spawn();
            var item = go.AddComponent<FlashlightItem>();
            item.itemProperties = ScriptableObject.CreateInstance<Item>();
            item.itemProperties.itemName = name;
            item.itemProperties.requiresBattery = true;
            item.insertedBattery = new Battery(false, 1f);
            item.flashlightAudio = go.AddComponent<AudioSource>();
            item.flashlightFlicker = AudioClip.Create("flicker", 441, 1, 44100, false);
            var bulb = new GameObject("Bulb");
            bulb.transform.SetParent(go.transform, false);
            item.flashlightBulb = bulb.AddComponent<Light>();
            item.flashlightBulb.enabled = false;
            if (holder != null)
            {
                go.transform.SetParent(holder.gameplayCamera.transform, false);
                item.isHeld = true;
                item.playerHeldBy = holder;
            }
            round.Objects.Add(go);
            return item;
        }

        /// <summary>What the player's click does: the bulb on or off.</summary>
        public static void Switch(GrabbableObject item, bool on)
        {
            item.isBeingUsed = on;
            if (item is FlashlightItem f) f.flashlightBulb.enabled = on;
        }

        /// <summary>Runs frames of dt seconds for the given time.</summary>
        public static void Run(float seconds, float dt = 0.05f)
        {
            for (float t = 0f; t < seconds; t += dt) Engine.Step(dt);
        }

        private static T Add<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();
    }

    /// <summary>One round's objects; End leaves the scene as the game does between rounds.</summary>
    public sealed class Round
    {
        public NetworkManager Network;
        public StartOfRound StartOfRound;
        public RoundManager RoundManager;
        public PlayerControllerB Player;
        public FlashlightItem Flashlight;
        public readonly List<GameObject> Objects = new();

        public void End()
        {
            foreach (var enemy in Object.FindObjectsOfType<EnemyAI>()) Object.Destroy(enemy.gameObject);
            foreach (var go in Objects) Object.Destroy(go);
            foreach (var single in new Component[] { StartOfRound, RoundManager, TimeOfDay.Instance, GameNetworkManager.Instance, HUDManager.Instance })
                if (single != null) Object.Destroy(single.gameObject);
            Network.Shutdown();
            Object.Destroy(Network.gameObject);
        }
    }
}
