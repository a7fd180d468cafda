// Stand-in for the game's Ship (only as the type Player.GetStandingOnShip returns); a plain stand-in, not the real thing.
using UnityEngine;

public class Ship : MonoBehaviour
{
}
