using System;
using System.Collections.Generic;

/// <summary>
/// A player's character: its body and the pieces worn on it, by ID.
/// </summary>
[Serializable]
public class CharacterDef
{
    public string characterID = "";
    public List<string> pieces = new List<string>();
}
