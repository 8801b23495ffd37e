using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds character models from a CharacterDef: the soft instance is the bare body, the hard
/// instance adds the pieces. Prefabs are found by their names, the IDs of the def.
/// </summary>
public class CharacterBuilder : MonoSingleton<CharacterBuilder>
{
    public List<GameObject> bodies = new List<GameObject>();
    public List<GameObject> pieces = new List<GameObject>();

    public GameObject GetSoftInstance(CharacterDef def)
    {
        GameObject body = bodies.Find(b => b.name == def.characterID);
        return Instantiate(body != null ? body : bodies[0]);
    }

    public GameObject GetHardInstance(CharacterDef def, GameObject softInstance)
    {
        foreach (string pieceID in def.pieces)
        {
            GameObject piece = pieces.Find(p => p.name == pieceID);
            if (piece != null)
            {
                Instantiate(piece, softInstance.transform, false);
            }
        }
        return softInstance;
    }
}
