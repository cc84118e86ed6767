// Stand-in for DunGen, the dungeon generator the game builds its interiors with. The plug-in only
// names its namespace; the generator component is here so that the namespace exists.
using UnityEngine;

namespace DunGen
{
    public class RuntimeDungeon : MonoBehaviour { }
}
