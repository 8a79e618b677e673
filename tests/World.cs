/*
 * Sets up and tears down what a test needs: a temporary folder made current so the plug-in's
 * config paths land in it, console output captured and read back as Log, a host GameObject
 * carrying Plugin, and ObjectDB created on Start. Helpers place ballistas, creatures and chests,
 * count bolts and use the trophy, while Run steps frames by sending Update and FixedUpdate to
 * every object. Dispose destroys all root objects, restores the console and current directory, and
 * deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using SyvoTra;
using UnityEngine;
using Xunit;

// The plug-in and the stand-in game keep static state, as in the game, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyvoTra.Tests
{
    /// <summary>
    /// Does the host's part for a test: BepInEx gives a GameObject the Plugin component in a
    /// fresh folder, the game makes its prefabs, and frames run.
    /// </summary>
    internal sealed class World : IDisposable
    {
        /// <summary>
        /// Saved so Dispose can restore the process-wide current directory and console.
        /// </summary>
        private readonly string previousFolder = Directory.GetCurrentDirectory();
        private readonly TextWriter previousOut = Console.Out;
        /// <summary>
        /// A fresh GUID-named folder per World, so config and own files never carry over between
        /// tests.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "syvotra-" + Guid.NewGuid().ToString("N"));
        private readonly StringWriter log = new StringWriter();

        public World(string config = null, bool start = true)
        {
            // Creating OwnFiles also creates BepInEx/config above it, so ConfigFile can be written
            // next.
            Directory.CreateDirectory(OwnFiles);
            // Relative paths used while the plug-in loads resolve into this folder.
            Directory.SetCurrentDirectory(folder);
            if (config != null) File.WriteAllText(ConfigFile, config);
            // Console is redirected before the plug-in is added, so its load messages appear in
            // Log.
            Console.SetOut(log);
            // Reset on every World because it is static and an earlier test may have set it.
            Application.isBatchMode = false;
            Host = new GameObject("BepInEx");
            // Adding Plugin runs its load, which writes the config and applies patches, before
            // ObjectDB exists.
            Host.AddComponent<Plugin>();
            if (start) Start();
        }

        public GameObject Host { get; }

        public string ConfigFile => Path.Combine(folder, "BepInEx", "config", "SyvoTra.cfg");

        public string OwnFiles => Path.Combine(folder, "BepInEx", "config", "SyvoTra");

        public string Log => log.ToString();

        public void Start() => new GameObject("ObjectDB").AddComponent<ObjectDB>();

        public static GameObject Prefab(string name) => ObjectDB.instance.GetItemPrefab(name);

        /// <summary>
        /// Ammo type and count are set on the ZDO before Turret is added, so the turret reads them
        /// as saved state.
        /// </summary>
        public Turret Ballista(Vector3 at, string ammoType = "", int ammo = 0)
        {
            var ballista = new GameObject("piece_turret");
            ballista.transform.position = at;
            ZDO zdo = ballista.AddComponent<ZNetView>().GetZDO();
            zdo.Set("ammoType", ammoType);
            zdo.Set("ammo", ammo);
            return ballista.AddComponent<Turret>();
        }

        public T Creature<T>(string name, Vector3 at, bool tamed = false) where T : Character, new()
        {
            var creature = new GameObject(name);
            creature.transform.position = at;
            T character = creature.AddComponent<T>();
            character.m_tamed = tamed;
            return character;
        }

        public Container Chest(Vector3 at, string bolt, int amount)
        {
            var chest = new GameObject("piece_chest_wood");
            chest.transform.position = at;
            Container container = chest.AddComponent<Container>();
            // Prefab reads ObjectDB.instance, so Start must have run before a chest is made.
            container.GetInventory().AddItem(Prefab(bolt), amount);
            return container;
        }

        /// <summary>
        /// Counts by the item's shared name, so prefabs sharing a name would be counted together.
        /// </summary>
        public static int Count(Container chest, string bolt) =>
            chest.GetInventory().CountItems(Prefab(bolt).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

        /// <summary>The player uses the Ullr Trophy on the ballista, as the game calls it.</summary>
        public static bool UseTrophy(Turret ballista, Player player) =>
            ballista.UseItem(player, Prefab(Plugin.TrophyId).GetComponent<ItemDrop>().m_itemData);

        public void Run(float seconds)
        {
            // A fixed 0.05 s step keeps runs repeatable: Run(2.5f) is about 50 frames.
            Time.deltaTime = 0.05f;
            for (float time = 0f; time < seconds; time += Time.deltaTime)
            {
                // Objects are gathered again each frame, so ones created during a frame are
                // stepped from the next.
                foreach (GameObject gameObject in UnityEngine.Object.FindObjectsOfType<GameObject>())
                {
                    gameObject.SendMessage("Update");
                    gameObject.SendMessage("FixedUpdate");
                }
            }
        }

        public void Dispose()
        {
            // Destroying the plug-in's object removes its patches, as when the game closes.
            foreach (GameObject root in UnityEngine.Object.FindObjectsOfType<GameObject>().Where(g => g.transform.parent == null).ToArray())
            {
                // Only roots are destroyed; their children go with them.
                UnityEngine.Object.Destroy(root);
            }
            Console.SetOut(previousOut);
            Directory.SetCurrentDirectory(previousFolder);
            // Deleted only after the current directory is restored, since it lay inside this
            // folder.
            Directory.Delete(folder, true);
        }
    }
}
