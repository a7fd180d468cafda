// Stand-in for the game's PieceTable (the list of pieces a build tool can place); a plain stand-in, not the real thing.
using System.Collections.Generic;
using UnityEngine;

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}
