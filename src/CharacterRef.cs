/*
 * Holds lookup tables from character piece types and accessory types to their attach transforms,
 * alongside the root armature. Both tables start empty.
 */
using System.Collections.Generic;
using UnityEngine;

public class CharacterRef : MonoBehaviour
{
    //the root armature (armature)
    public Transform armature;

    //Piece transforms
    public Dictionary <characterPieceType, Transform> pieceSlots = new Dictionary <characterPieceType, Transform>();

    //Accessory transforms
    public Dictionary <accessoryType, Transform> accessorySlots = new Dictionary<accessoryType, Transform>();

}
