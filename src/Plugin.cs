/*
 * Sets up the plugin and adds the Ullr Trophy item. Awake binds the configuration entries into
 * static fields, which other classes read through their Value. It then schedules AddTrophy for the
 * moment the vanilla prefabs exist and passes one Harmony instance to the Patches and ChestRefill
 * installers. AddTrophy clones the skeleton trophy and hands it to ApplyArtwork. ApplyArtwork
 * fetches an icon, a colour map and a Wavefront model, taking each from the config folder or from
 * resources inside the mod. It turns the pictures into textures through LoadImage and the model
 * into a mesh through ParseObj. OnDestroy removes every patch made under ModGuid.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace SyvoTra
{
    /// <summary>
    /// With EveryoneMustHaveMod and Minor strictness, Jotunn's version check refuses a peer that
    /// lacks the mod or whose ModVersion differs in its major or minor part.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// ModGuid also names the Harmony instance, so UnpatchSelf in OnDestroy removes only the
        /// patches made under this id.
        /// </summary>
        public const string ModGuid = "SyvoTra";
        public const string ModName = "SyvoTra";
        public const string ModVersion = "0.7.2";

        /// <summary>
        /// TrophyId is the prefab name of the cloned item and the name given to the spawn command
        /// in the config text. Changing it renames the item for the server and the clients alike.
        /// </summary>
        internal const string TrophyId = "TrophyUllr_SB";
        internal const string FlagKey = "SB_Ullr";

        /// <summary>
        /// Assigned at the very start of Awake. Every static helper below logs through it, so they
        /// all rely on Awake having run first.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// The entries are static so that any class can read their Value at any time. Those bound
        /// through Bind are admin-only; the look entries further down are not.
        /// </summary>
        internal static ConfigEntry<bool> UllrTrophy;
        internal static ConfigEntry<bool> AllBallistasHostilesOnly;
        internal static ConfigEntry<bool> BlockFriendlyBolts;
        internal static ConfigEntry<bool> RefillFromChests;
        internal static ConfigEntry<float> RefillRange;
        internal static ConfigEntry<bool> UnlimitedAmmo;
        internal static ConfigEntry<string> UnlimitedAmmoType;
        /// <summary>
        /// For the tuning entries, 0 is described as leaving the game's own value. A reader must
        /// treat 0 as "unset", not as a real range, angle or count.
        /// </summary>
        internal static ConfigEntry<float> TuneRange;
        internal static ConfigEntry<float> TuneScanArc;
        internal static ConfigEntry<float> TuneSweepInterval;
        internal static ConfigEntry<float> TuneTurnRate;
        internal static ConfigEntry<float> TuneMaxAmmo;
        internal static ConfigEntry<float> TuneMaxTrophies;
        /// <summary>
        /// The look entries are read only once, in ApplyArtwork while the prefab is built, which is
        /// why their descriptions say a restart is needed.
        /// </summary>
        internal static ConfigEntry<string> TrophyModel;
        internal static ConfigEntry<string> TrophyRotation;
        internal static ConfigEntry<string> TrophyOffset;
        internal static ConfigEntry<float> TrophyScale;

        /// <summary>
        /// Kept in a field so that OnDestroy can undo the patches.
        /// </summary>
        private Harmony harmony;

        private void Awake()
        {
            Log = Logger;

            UllrTrophy = Bind("1 - Ullr Trophy", "Enabled", true,
                "Possibility 1 (default). The Ullr Trophy (based on the Skeleton Trophy, no default drop, spawn it with 'spawn TrophyUllr_SB'). " +
                "Use the trophy on a ballista, like any trophy: that ballista then only shoots at hostile creatures, never at players or tamed animals. " +
                "Use the trophy on it again to take the blessing away. " +
                "The item itself always exists (so the server and the players match); this setting only decides whether the trophy does anything. " +
                "On a server, the server's value is used.");
            AllBallistasHostilesOnly = Bind("2 - Hostiles only", "All ballistas", false,
                "Possibility 2. Every ballista only shoots at hostile creatures, never at players or tamed animals, without any trophy. Default off.");
            BlockFriendlyBolts = Bind("2 - Hostiles only", "Bolts pass through friends", true,
                "A ballista that is hostiles-only (by the trophy or by 'All ballistas') also does not hurt players and tamed animals " +
                "that stand in the way of its bolts.");

            RefillFromChests = Bind("3 - Chest refill", "Enabled", true,
                "When a ballista has run out of ammo, it takes ammo (that it accepts) from a chest nearby and is filled up again. On by default. Works with any chest, also one with a lock or a ward.");
            RefillRange = Bind("3 - Chest refill", "Range (meters)", 10f,
                "How far from the ballista a chest can be, in meters. Default 10.");

            UnlimitedAmmo = Bind("4 - Unlimited ammo", "Enabled", false,
                "Every ballista has unlimited ammo: it is filled up again all the time, and it needs no ammo item at all (it uses the kind it used last, or its default). Default off. With this on, the chest refill is not used.");
            UnlimitedAmmoType = Bind("4 - Unlimited ammo", "Ammo", "",
                "Which ammo the ballistas have when unlimited ammo is on: the prefab name of the ammo, " +
                "for example TurretBoltWood. The vanilla ballista accepts TurretBolt, TurretBoltWood, TurretBoltFlametal and TurretBoltBloodgold " +
                "(the log lists what yours accepts). Empty: the kind that the ballista used last, or its default. " +
                "A name that the ballista does not accept is ignored (the log says so).");

            TuneRange = Bind("5 - Tuning", "Range (meters)", 0f,
                "How far a ballista sees and shoots, in meters. 0 = as the game has it.");
            TuneScanArc = Bind("5 - Tuning", "Scan arc (degrees)", 0f,
                "The total angle a ballista sweeps through when it has no target (at most 178). 0 = as the game has it.");
            TuneSweepInterval = Bind("5 - Tuning", "Sweep interval (seconds)", 0f,
                "How long one sweep back and forth takes when it has no target. 0 = as the game has it.");
            TuneTurnRate = Bind("5 - Tuning", "Turn rate", 0f,
                "How fast a ballista turns when it has no target. 0 = as the game has it.");
            TuneMaxAmmo = Bind("5 - Tuning", "Maximum ammo", 0f,
                "How much ammo a ballista can hold. 0 = as the game has it (40). Also used by the chest refill and by unlimited ammo.");
            TuneMaxTrophies = Bind("5 - Tuning", "Maximum target trophies", 0f,
                "How many (vanilla) trophies can be loaded to choose what a ballista shoots at. 0 = as the game has it.");

            // these only change what you see, so each client can use its own
            TrophyModel = Config.Bind("6 - Look", "Trophy model", "Viking",
                "What the Ullr Trophy looks like: Viking (the head of a Viking with a helmet and a braided beard, made for this mod) " +
                "or Skeleton (the Skeleton Trophy that it is made from). Only what you see, so it is not synced from the server. " +
                "Needs a restart. Default Viking.");
            TrophyScale = Config.Bind("6 - Look", "Trophy model scale", 1f,
                "How big the head is, 1 = as made (about 0.36 m high). Needs a restart. Default 1.");
            // The offset and rotation are "x,y,z" text parsed in ApplyArtwork. If there are fewer
            // than three parts, or any part fails to parse, the whole vector stays zero.
            TrophyOffset = Config.Bind("6 - Look", "Trophy model offset (meters x,y,z)", "0,0,0",
                "Moves the head, for example 0,-0.03,0 to lower it 3 cm on a trophy mount (the middle of the head is where the trophy is held). " +
                "Needs a restart. Default 0,0,0.");
            TrophyRotation = Config.Bind("6 - Look", "Trophy model rotation (degrees x,y,z)", "0,0,0",
                "Turns the head, for example 0,180,0 if it faces the wrong way on a trophy stand. " +
                "Needs a restart. Default 0,0,0.");

            // The clone needs the TrophySkeleton prefab, which only exists once the vanilla
            // prefabs are loaded. AddTrophy unsubscribes itself, so it runs a single time.
            PrefabManager.OnVanillaPrefabsAvailable += AddTrophy;

            // One instance is shared by both installers, so a single UnpatchSelf reverses the
            // patches of both.
            harmony = new Harmony(ModGuid);
            Patches.Install(harmony);
            ChestRefill.Install(harmony);
            Log.LogInfo($"{ModName} {ModVersion} loaded (Ullr Trophy: {UllrTrophy.Value}, all ballistas hostiles only: {AllBallistasHostilesOnly.Value}, chest refill: {RefillFromChests.Value}, unlimited ammo: {UnlimitedAmmo.Value})");
        }

        private void OnDestroy()
        {
            // The null check covers an Awake that threw before the instance was created.
            if (harmony != null) harmony.UnpatchSelf();
        }

        /// <summary>
        /// Wraps Config.Bind with IsAdminOnly set. Jotunn then syncs the entry from the server and
        /// lets only admins change it.
        /// </summary>
        private ConfigEntry<T> Bind<T>(string section, string key, T def, string desc)
        {
            return Config.Bind(section, key, def,
                new ConfigDescription(desc, null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// The Ullr Trophy is a copy of the Skeleton Trophy with its own name.
        /// The item exists whatever the config says, so the server and the players match; the
        /// config decides whether it does anything.
        /// </summary>
        private void AddTrophy()
        {
            // The handler is removed before anything can throw, so a failure here cannot make it
            // run again on a later event.
            PrefabManager.OnVanillaPrefabsAvailable -= AddTrophy;
            try
            {
                var config = new ItemConfig
                {
                    Name = "Ullr Trophy",
                    Description = "A trophy of Ullr, the god of the hunt. Use it on a ballista, and the ballista only shoots at the hostile.",
                };
                // The item is cloned from "TrophySkeleton" and keeps that prefab's item behaviour.
                // Only the name and description are set through the ItemConfig.
                var trophy = new CustomItem(TrophyId, "TrophySkeleton", config);
                // The artwork is applied before AddItem, so the prefab is edited in place before
                // it is registered.
                ApplyArtwork(trophy);
                ItemManager.Instance.AddItem(trophy);
                Log.LogInfo("Added the Ullr Trophy (" + TrophyId + ")");
            }
            catch (Exception e)
            {
                // Any failure is only logged: the trophy is then missing, but Awake has already
                // installed the patches.
                Log.LogWarning("Could not add the Ullr Trophy: " + e.Message);
            }
        }

        /// <summary>
        /// Reads a picture through reflection, so that no reference to Unity's ImageConversion
        /// module is needed.
        /// </summary>
        private static bool LoadImage(Texture2D texture, byte[] bytes)
        {
            // Type.GetType with an assembly-qualified name returns null when that module is not
            // loaded, which leads to the warning below.
            var type = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
            System.Reflection.MethodInfo method = type != null
                ? type.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) })
                : null;
            if (method == null)
            {
                Log.LogWarning("UnityEngine.ImageConversion.LoadImage was not found: the Ullr Trophy's own pictures cannot be read");
                return false;
            }
            // LoadImage is static, so the target is null. On success it resizes the texture to the
            // picture's size, which is why the callers start from a 2 x 2 texture.
            return (bool)method.Invoke(null, new object[] { texture, bytes });
        }

        /// <summary>The picture is fetched from a file next to the config first and, failing that, from the copy inside the mod.</summary>
        private static byte[] ReadAsset(string folder, string ownFile, string embeddedName)
        {
            // A file in the folder always wins. A null embeddedName means there is no built-in
            // fallback, so null is returned and the caller keeps the original part.
            string path = System.IO.Path.Combine(folder, ownFile);
            if (System.IO.File.Exists(path)) return System.IO.File.ReadAllBytes(path);
            if (embeddedName == null) return null;
            using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(embeddedName))
            {
                if (stream == null) return null;
                byte[] data = new byte[stream.Length];
                int offset = 0;
                // Stream.Read may return fewer bytes than asked for, so it is called until the
                // buffer is full. If the stream ends early, the rest of the buffer stays zero.
                while (offset < data.Length)
                {
                    int n = stream.Read(data, offset, data.Length - offset);
                    if (n <= 0) break;
                    offset += n;
                }
                return data;
            }
        }

        /// <summary>Numbers are written with a point in the config text, whatever the local culture.</summary>
        private static float Number(string text)
        {
            // Bad text throws FormatException. ParseObj does not catch it, so it reaches the catch
            // in ApplyArtwork, which leaves the look unchanged from that point on.
            return float.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A very small reader for Wavefront text, only what the little head model uses:
        /// points, texture points, normals and triangles, with a point's texture point and normal
        /// addressed together ('37/37/37').
        /// </summary>
        private static Mesh ParseObj(string text)
        {
            // The first three lists hold the file's points, texture points and normals in the
            // order read. The out lists hold one Unity vertex per distinct corner text.
            var positions = new List<Vector3>();
            var textures = new List<Vector2>();
            var normals = new List<Vector3>();
            var outPos = new List<Vector3>();
            var outUv = new List<Vector2>();
            var outNormal = new List<Vector3>();
            var indices = new List<int>();
            // The key is the whole corner text, so "37/37/37" used by several faces becomes one
            // vertex. "37/37/37" and "37/38/37" become two, because a Unity vertex carries just
            // one texture point and one normal.
            var seen = new Dictionary<string, int>();
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                // Blank and comment lines are skipped. Other keywords, such as o, g, s or usemtl,
                // match no branch below and are ignored.
                if (line.Length == 0 || line[0] == '#') continue;
                string[] p = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Only the first three numbers are read, so an optional fourth w value is dropped.
                if (p[0] == "v") positions.Add(new Vector3(Number(p[1]), Number(p[2]), Number(p[3])));
                else if (p[0] == "vt") textures.Add(new Vector2(Number(p[1]), Number(p[2])));
                else if (p[0] == "vn") normals.Add(new Vector3(Number(p[1]), Number(p[2]), Number(p[3])));
                else if (p[0] == "f")
                {
                    var points = new List<int>();
                    for (int i = 1; i < p.Length; i++)
                    {
                        int index;
                        if (!seen.TryGetValue(p[i], out index))
                        {
                            string[] part = p[i].Split('/');
                            // The index is 1-based and counts lines read so far, so a face can
                            // only refer to points listed above it: "1" is the first v line.
                            outPos.Add(positions[int.Parse(part[0]) - 1]);
                            // A corner such as "5//5" has an empty texture part, which gives a
                            // zero texture point. A corner without a normal gets Vector3.up.
                            outUv.Add(part.Length > 1 && part[1].Length > 0 ? textures[int.Parse(part[1]) - 1] : Vector2.zero);
                            outNormal.Add(part.Length > 2 && part[2].Length > 0 ? normals[int.Parse(part[2]) - 1] : Vector3.up);
                            index = outPos.Count - 1;
                            seen[p[i]] = index;
                        }
                        points.Add(index);
                    }
                    // Fan triangulation: a quad a,b,c,d gives (a,b,c) and (a,c,d), and a triangle
                    // gives one. A face with fewer than three corners adds nothing.
                    for (int i = 2; i < points.Count; i++)
                    {
                        indices.Add(points[0]);
                        indices.Add(points[i - 1]);
                        indices.Add(points[i]);
                    }
                }
            }
            // With no points or no triangles there is nothing to draw, so null is returned and
            // ApplyArtwork keeps the original model.
            if (outPos.Count == 0 || indices.Count == 0) return null;
            var mesh = new Mesh();
            mesh.name = "UllrTrophy";
            // The default 16-bit index format holds at most 65535 vertices, so larger models
            // switch to 32-bit indices.
            if (outPos.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(outPos);
            mesh.SetUVs(0, outUv);
            mesh.SetNormals(outNormal);
            mesh.SetTriangles(indices, 0);
            // The bounds are recalculated, while the normals come from the file as they are and
            // are not recomputed.
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Replaces the model and colours, and the icon when there is one. The variant in use,
        /// the Viking head or the vanilla skeleton, is chosen in the configuration; a file next to
        /// the config takes the place of the built-in one. A missing picture means the
        /// taken-from part keeps its own.
        /// </summary>
        private static void ApplyArtwork(CustomItem item)
        {
            // In batch mode nothing is drawn, so the look is skipped. AddTrophy still registers
            // the item, so the server and the clients keep the same item list.
            if (Application.isBatchMode) return;
            try
            {
                string folder = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "SyvoTra");
                // The folder is created so that there is a place to drop your own ullr_icon.png,
                // ullr_model.obj or ullr_texture.png.
                System.IO.Directory.CreateDirectory(folder);
                // The match is trimmed and ignores case. Any other value, "Skeleton" included,
                // turns off every built-in fallback, so only files in the folder are used.
                bool viking = string.Equals((TrophyModel.Value ?? "").Trim(), "Viking", StringComparison.OrdinalIgnoreCase);

                // the icon
                byte[] icon = ReadAsset(folder, "ullr_icon.png", viking ? "ullr_icon.png" : null);
                if (icon != null)
                {
                    // The icon texture has no mipmaps. The colour map below is created with them.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    tex.filterMode = FilterMode.Bilinear;
                    if (LoadImage(tex, icon))
                    {
                        // The item's icon list becomes a single sprite covering the whole picture,
                        // with its pivot in the middle.
                        item.ItemDrop.m_itemData.m_shared.m_icons = new[]
                        {
                            Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f))
                        };
                        Log.LogInfo("Ullr Trophy: the icon is read (" + tex.width + " x " + tex.height + ")");
                    }
                    else Log.LogWarning("Ullr Trophy: the icon could not be read");
                }

                // the model and the colour map. Without a model file the trophy keeps its own model, so only the colours change then.
                byte[] file = ReadAsset(folder, "ullr_model.obj", viking ? "ullr_viking.obj" : null);
                byte[] picture = ReadAsset(folder, "ullr_texture.png", viking ? "ullr_viking.png" : null);
                // Without a colour map nothing about the model changes, even when a model file
                // exists, because this return comes before the mesh is read.
                if (picture == null) return;
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                texture.filterMode = FilterMode.Bilinear;
                texture.wrapMode = TextureWrapMode.Repeat;
                if (!LoadImage(texture, picture))
                {
                    Log.LogWarning("Ullr Trophy: the colours of the model could not be read");
                    return;
                }
                if (file == null)
                {
                    // the trophy keeps its own model: only the colours take their place
                    foreach (var rend in item.ItemPrefab.GetComponentsInChildren<Renderer>(true))
                    {
                        // sharedMaterials returns a copy of the array, so it is assigned back
                        // afterwards. Each material is copied, so the original materials are not
                        // changed.
                        var mats = rend.sharedMaterials;
                        for (int i = 0; i < mats.Length; i++)
                        {
                            if (mats[i] != null) mats[i] = new Material(mats[i]) { mainTexture = texture };
                        }
                        rend.sharedMaterials = mats;
                    }
                    Log.LogInfo("Ullr Trophy: the colours of the model were replaced");
                    return;
                }
                // The model text is read as UTF-8 and turned into a mesh by ParseObj.
                var mesh = ParseObj(Encoding.UTF8.GetString(file));
                if (mesh == null)
                {
                    Log.LogWarning("Ullr Trophy: the model could not be read");
                    return;
                }
                var filters = item.ItemPrefab.GetComponentsInChildren<MeshFilter>(true);
                if (filters.Length == 0)
                {
                    Log.LogWarning("Ullr Trophy: the trophy it is made from has no model to replace");
                    return;
                }
                // The first MeshFilter gets the new mesh. The renderers of the others are turned
                // off so the old parts do not show beside it.
                MeshFilter filter = filters[0];
                foreach (var other in filters)
                {
                    if (other == filter) continue;
                    var otherRenderer = other.GetComponent<Renderer>();
                    if (otherRenderer != null) otherRenderer.enabled = false;
                }
                // LOD groups are turned off so they cannot switch renderers on or off by distance
                // over the single new mesh.
                foreach (var lod in item.ItemPrefab.GetComponentsInChildren<LODGroup>(true)) lod.enabled = false;

                var renderer = filter.GetComponent<MeshRenderer>();
                if (renderer == null)
                {
                    Log.LogWarning("Ullr Trophy: the model of the trophy has no renderer");
                    return;
                }
                var taken = renderer.sharedMaterials;
                // The copy keeps the first material's shader. Only when there is none does it fall
                // back to a new Standard material.
                var material = new Material(taken.Length > 0 && taken[0] != null ? taken[0] : new Material(Shader.Find("Standard")));
                // Every texture slot is cleared first, so maps made for the skeleton's texture
                // layout do not land on the new model.
                foreach (var name in material.GetTexturePropertyNames()) material.SetTexture(name, null);
                material.mainTexture = texture;
                // A white tint lets the colour map show its own colours. The surface is set to
                // non-metallic with low gloss.
                if (material.HasProperty("_Color")) material.color = Color.white;
                if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
                if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.15f);
                filter.sharedMesh = mesh;
                // One material matches the single submesh that ParseObj fills.
                renderer.sharedMaterials = new[] { material };

                // the rotation, offset and scale from the config
                var turned = Vector3.zero;
                var angles = (TrophyRotation.Value ?? "").Split(',');
                float ax, ay, az;
                if (angles.Length >= 3 && float.TryParse(angles[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out ax)
                    && float.TryParse(angles[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out ay)
                    && float.TryParse(angles[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out az))
                    turned = new Vector3(ax, ay, az);
                var moved = Vector3.zero;
                var moves = (TrophyOffset.Value ?? "").Split(',');
                float mx, my, mz;
                if (moves.Length >= 3 && float.TryParse(moves[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out mx)
                    && float.TryParse(moves[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out my)
                    && float.TryParse(moves[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out mz))
                    moved = new Vector3(mx, my, mz);
                // These overwrite the filter's local transform, relative to its parent, so the
                // values are absolute, not added to what was there.
                filter.transform.localPosition = moved;
                filter.transform.localRotation = Quaternion.Euler(turned);
                // The scale is floored at 0.05: a value of 0 or a negative value gives 0.05, so
                // the head never vanishes or flips.
                filter.transform.localScale = Vector3.one * Mathf.Max(0.05f, TrophyScale.Value);
                Log.LogInfo("Ullr Trophy: the model is " + (viking ? "the head of a Viking" : "your own") + " ("
                    + mesh.vertexCount + " points, " + mesh.triangles.Length / 3 + " triangles), scale "
                    + TrophyScale.Value + ", rotation " + turned + ", offset " + moved);
            }
            catch (Exception e)
            {
                // Anything changed before the exception stays changed; only the remaining steps
                // are skipped.
                Log.LogWarning("Ullr Trophy: the look could not be set: " + e.Message);
            }
        }
    }
}
