// Does the host's part for SyvoTra, with the stand-ins of stubs/ playing the game: it loads the
// plug-in as BepInEx does and runs a little world of a ballista, a chest, a player with the
// Ullr Trophy, a tamed wolf standing in the way and a troll behind it.
using System;
using SyvoTra;
using UnityEngine;

// As BepInEx: the plug-in's component reads BepInEx/config/SyvoTra.cfg, or writes it with the defaults.
new GameObject("BepInEx").AddComponent<Plugin>();
// As the game: ObjectDB makes the vanilla prefabs, and Jotunn tells the plug-in that they exist.
new GameObject("ObjectDB").AddComponent<ObjectDB>();

var ballistaObject = new GameObject("piece_turret");
ballistaObject.AddComponent<ZNetView>();
Turret ballista = ballistaObject.AddComponent<Turret>();
var chestObject = new GameObject("piece_chest_wood");
chestObject.transform.position = new Vector3(4f, 0f, 0f);
Container chest = chestObject.AddComponent<Container>();
chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("TurretBoltWood"), 20);
Player player = Spawn<Player>("Player", new Vector3(-2f, 0f, 0f));
player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("TrophyUllr_SB"), 1);
Character wolf = Spawn<Character>("Wolf (tamed)", new Vector3(0f, 0f, 8f));
wolf.m_tamed = true;
Character troll = Spawn<Character>("Troll", new Vector3(0f, 0f, 16f));

Show("Before");
ballista.UseItem(player, player.GetInventory().GetAllItems()[0]);
// The frame loop: ten seconds of game time.
Time.deltaTime = 0.05f;
for (int frame = 0; frame < 200; frame++)
{
    foreach (GameObject gameObject in UnityEngine.Object.FindObjectsOfType<GameObject>())
    {
        gameObject.SendMessage("Update");
        gameObject.SendMessage("FixedUpdate");
    }
}
Show("After ten seconds");

static T Spawn<T>(string name, Vector3 at) where T : Character, new()
{
    var creature = new GameObject(name);
    creature.transform.position = at;
    return creature.AddComponent<T>();
}

void Show(string when)
{
    Console.WriteLine("--- " + when + " ---");
    Console.WriteLine(ballista.GetHoverText());
    Console.WriteLine("Chest: " + chest.GetInventory().CountItems("$item_turretboltwood") + " TurretBoltWood");
    foreach (Character character in new[] { player, wolf, troll })
    {
        Console.WriteLine(character.name + ": health " + character.m_health);
    }
}
