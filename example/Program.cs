// Plays BepInEx's and the game's part: loads the plug-in from this program's own folder, spawns an
// enemy for each name on the command line and walks them all for five seconds of game time.
// Usage: Example [--client] "enemy name" ...
using System.Collections.Generic;
using System.Linq;
using MonsterSounds;
using UnityEngine;

SemiFunc.IsClientOfAnotherHost = args.Contains("--client");
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

var enemies = new List<Transform>();
foreach (var name in args.Where(a => a != "--client"))
{
    var enemy = new GameObject(name);
    var parent = enemy.AddComponent<EnemyParent>();
    parent.Spawn(name, enemy.AddComponent<Enemy>());
    parent.Setup();
    enemies.Add(enemy.transform);
}

// 60 frames a second, every enemy walking 2 units a second.
const float frame = 1f / 60f;
for (var i = 0; i < 5 * 60; i++)
{
    foreach (var enemy in enemies)
        enemy.position += new Vector3(2f * frame, 0f, 0f);
    MonoBehaviour.RunFrame(frame);
}
