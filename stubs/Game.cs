// Stand-in for the game's own types that MonsterSounds patches and reads: EnemyParent, Enemy and SemiFunc.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyParent : MonoBehaviour
{
    private string enemyName;
    private Enemy Enemy;

    // What the game's spawner hands a new enemy: its name and its Enemy (null if it has none).
    public void Spawn(string name, Enemy enemy)
    {
        gameObject.name = enemyName = name;
        Enemy = enemy;
    }

    // Called by the game once the enemy is named; MonsterSounds patches it, so it must not be inlined.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup() { }
}

public class Enemy : MonoBehaviour
{
    // A child at the middle of the enemy's body.
    public Transform CenterTransform;

    private void Awake()
    {
        CenterTransform = new GameObject("Center").transform;
        CenterTransform.SetParent(transform, false);
        CenterTransform.localPosition = new Vector3(0f, 1f, 0f);
    }
}

public static class SemiFunc
{
    // Set by the host when this player joins another player's game as a client.
    public static bool IsClientOfAnotherHost;

    public static bool IsMasterClientOrSingleplayer() => !IsClientOfAnotherHost;
}
