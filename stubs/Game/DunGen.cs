// Stand-in for the DunGen dungeon generator that the game builds its interiors with.
using UnityEngine;

namespace DunGen
{
    public class Tile : MonoBehaviour
    {
        // The room's box in world space, as the generator placed it.
        public Bounds Bounds;
    }

    public class DungeonGenerator
    {
        public Graph.DungeonFlow DungeonFlow;
    }

    public class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new();
    }
}

namespace DunGen.Graph
{
    public class DungeonFlow : ScriptableObject
    {
    }
}
