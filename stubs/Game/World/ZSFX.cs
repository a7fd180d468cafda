// Stands in for the game's ZSFX sound-effect component (plain stand-in, not the real thing): nothing is played.
using UnityEngine;

public class ZSFX : MonoBehaviour
{
}
