/*
 * Checks the plug-in end to end through World: the config file it writes on load, the Harmony
 * patches it registers, the Ullr Trophy item it adds once the item database starts, how that
 * item's icon, model and colour map come from files in its own config folder or fall back to the
 * skeleton trophy's, and that destroying its host object removes every patch. Each test builds a
 * World, may write config text or files into its folder before Start, then reads prefabs back
 * through ObjectDB.instance.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace SyvoTra.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Builds a short byte array with the given width and height as its last bytes; the look
        /// tests write it as an image file and expect a texture of that width back, and each side
        /// must fit in one byte.
        /// </summary>
        private static byte[] Png(byte width, byte height) =>
            new byte[] { 0x89, 0x50, 0x4E, 0x47, 13, 10, 26, 10, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 0, width, 0, 0, 0, height };

        [Fact]
        public void LoadsAsBepInExLoadsIt()
        {
            // World starts by default, so the config file already exists when it is read here.
            using var world = new World();
            string[] lines = File.ReadAllLines(world.ConfigFile);
            // Section headers are compared in order, so renaming or reordering a section breaks
            // this assertion.
            Assert.Equal(new[] { "[1 - Ullr Trophy]", "[2 - Hostiles only]", "[3 - Chest refill]", "[4 - Unlimited ammo]", "[5 - Tuning]", "[6 - Look]" },
                lines.Where(l => l.StartsWith("[")));
            // Only lines holding " = " and not starting with "#" are taken, so this is every
            // default value in file order; a new setting needs its line added here.
            Assert.Equal(new[]
            {
                "Enabled = true", "All ballistas = false", "Bolts pass through friends = true", "Enabled = true", "Range (meters) = 10",
                "Enabled = false", "Ammo = ", "Range (meters) = 0", "Scan arc (degrees) = 0", "Sweep interval (seconds) = 0", "Turn rate = 0",
                "Maximum ammo = 0", "Maximum target trophies = 0", "Trophy model = Viking", "Trophy model scale = 1",
                "Trophy model offset (meters x,y,z) = 0,0,0", "Trophy model rotation (degrees x,y,z) = 0,0,0",
            }, lines.Where(l => !l.StartsWith("#") && l.Contains(" = ")));
            // Counts patched methods whose owners include Plugin.ModGuid, so adding or removing
            // one patch changes the expected 8.
            Assert.Equal(8, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.ModGuid)));
        }

        [Fact]
        public void AddsTheUllrTrophyOnceTheVanillaPrefabsExist()
        {
            // With start false the plug-in loads before ObjectDB exists, and the trophy must
            // appear only once Start creates it.
            using var world = new World(start: false);
            world.Start();
            GameObject trophy = World.Prefab("TrophyUllr_SB");
            ItemDrop.ItemData data = trophy.GetComponent<ItemDrop>().m_itemData;
            Assert.Equal("Ullr Trophy", data.m_shared.m_name);
            Assert.StartsWith("A trophy of Ullr, the god of the hunt.", data.m_shared.m_description);
            // The drop prefab points back at the trophy itself, so a dropped trophy spawns as the
            // same item.
            Assert.Same(trophy, data.m_dropPrefab);
            Assert.NotEmpty(trophy.GetComponentsInChildren<MeshFilter>());
            // The vanilla skeleton trophy must keep its own name and mesh after the Ullr Trophy is
            // made.
            GameObject skeleton = World.Prefab("TrophySkeleton");
            Assert.Equal("$item_trophy_skeleton", skeleton.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            Assert.Equal("skeleton_head", skeleton.GetComponentsInChildren<MeshFilter>()[0].sharedMesh.name);
        }

        [Fact]
        public void TheVikingLookTakesOnesOwnFileAndTheConfigsPlacing()
        {
            // Config is written before the plug-in reads it: scale 2, a small downward offset and
            // a half turn about y, all checked against the model's transform below.
            using var world = new World("[6 - Look]\nTrophy model scale = 2\nTrophy model offset (meters x,y,z) = 0,-0.03,0\n" +
                "Trophy model rotation (degrees x,y,z) = 0,180,0\n", start: false);
            // An 8 by 8 image named ullr_icon.png in the plug-in's own folder becomes the icon,
            // checked by its texture width.
            File.WriteAllBytes(Path.Combine(world.OwnFiles, "ullr_icon.png"), Png(8, 8));
            world.Start();
            GameObject trophy = World.Prefab("TrophyUllr_SB");
            Assert.Equal(8, trophy.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0].texture.width);
            // The built-in model is the placeholder box: six faces of four points each.
            MeshFilter filter = trophy.GetComponentsInChildren<MeshFilter>()[0];
            // 24 vertices and 36 triangle indices, that is 12 triangles, match that box.
            Assert.Equal(24, filter.sharedMesh.vertexCount);
            Assert.Equal(36, filter.sharedMesh.triangles.Length);
            Material material = filter.GetComponent<MeshRenderer>().sharedMaterials.Single();
            // With no ullr_texture.png the Viking look uses a 64-pixel-wide texture of its own.
            Assert.Equal(64, ((Texture2D)material.mainTexture).width);
            // The Viking material has no normal map while the skeleton's keeps one, so the two do
            // not share a material.
            Assert.Null(material.GetTexture("_BumpMap"));
            Assert.NotNull(World.Prefab("TrophySkeleton").GetComponentsInChildren<Renderer>()[0].sharedMaterials[0].GetTexture("_BumpMap"));
            Assert.Equal(Color.white, material.color);
            Assert.Equal(0.15f, material.GetFloat("_Glossiness"));
            Assert.Equal(new Vector3(0f, -0.03f, 0f), filter.transform.localPosition);
            Assert.Equal(new Vector3(0f, 180f, 0f), filter.transform.localRotation.eulerAngles);
            Assert.Equal(Vector3.one * 2f, filter.transform.localScale);
            // The LOD group on the trophy is disabled.
            Assert.False(trophy.GetComponentsInChildren<LODGroup>()[0].enabled);
        }

        [Fact]
        public void TheSkeletonWithOnesOwnColourMapChangesOnlyTheColoursOnCopies()
        {
            using var world = new World("[6 - Look]\nTrophy model = Skeleton\n", start: false);
            File.WriteAllBytes(Path.Combine(world.OwnFiles, "ullr_texture.png"), Png(16, 16));
            world.Start();
            GameObject trophy = World.Prefab("TrophyUllr_SB");
            GameObject skeleton = World.Prefab("TrophySkeleton");
            Material vanilla = skeleton.GetComponentsInChildren<Renderer>()[0].sharedMaterials[0];
            Material copy = trophy.GetComponentsInChildren<Renderer>()[0].sharedMaterials[0];
            // The trophy gets its own material, so the 16-pixel colour map lands only on it and
            // the vanilla skeleton keeps its texture.
            Assert.NotSame(vanilla, copy);
            Assert.Equal(16, ((Texture2D)copy.mainTexture).width);
            Assert.NotEqual(16, ((Texture2D)vanilla.mainTexture).width);
            Assert.Equal("skeleton_head", trophy.GetComponentsInChildren<MeshFilter>()[0].sharedMesh.name);
            // Without ullr_icon.png the icon object is the skeleton's own, the same instance, not
            // a copy.
            Assert.Same(skeleton.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0], trophy.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0]);
        }

        [Fact]
        public void FilesThatCantBeReadOrBatchModeLeaveTheSkeletonsLookAndTheItemIsStillAdded()
        {
            using (var world = new World(start: false))
            {
                File.WriteAllText(Path.Combine(world.OwnFiles, "ullr_icon.png"), "not a picture");
                // An OBJ with no points or faces counts as unreadable, like the text icon; both
                // are logged and the skeleton mesh stays.
                File.WriteAllText(Path.Combine(world.OwnFiles, "ullr_model.obj"), "# no points and no faces\n");
                world.Start();
                Assert.Contains("Ullr Trophy: the icon could not be read", world.Log);
                Assert.Contains("Ullr Trophy: the model could not be read", world.Log);
                Assert.Equal("skeleton_head", World.Prefab("TrophyUllr_SB").GetComponentsInChildren<MeshFilter>()[0].sharedMesh.name);
            }
            using (var world = new World(start: false))
            {
                // Set after the constructor, which resets it to false, and before Start, so
                // loading sees batch mode and no file reading is logged.
                Application.isBatchMode = true;
                world.Start();
                Assert.Equal("skeleton_head", World.Prefab("TrophyUllr_SB").GetComponentsInChildren<MeshFilter>()[0].sharedMesh.name);
                Assert.DoesNotContain("the icon is read", world.Log);
            }
        }

        [Fact]
        public void DestroyingThePluginObjectLeavesTheBallistaVanilla()
        {
            using var world = new World();
            Turret ballista = world.Ballista(Vector3.zero);
            Player player = world.Creature<Player>("player", Vector3.one);
            // Used once while the plug-in is active, so the ballista has taken the trophy before
            // the patches go.
            World.UseTrophy(ballista, player);
            // Destroying the host object removes the patches, after which hover text and UseItem
            // behave as vanilla.
            Object.Destroy(world.Host);
            Assert.False(Harmony.HasAnyPatches(Plugin.ModGuid));
            Assert.DoesNotContain("Ullr", ballista.GetHoverText());
            // The vanilla UseItem takes no trophy.
            Assert.False(World.UseTrophy(ballista, player));
        }
    }
}
