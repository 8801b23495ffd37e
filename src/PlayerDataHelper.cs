using Newtonsoft.Json.Linq;

/// <summary>
/// Reads and writes the player's kart and character records of the user data:
/// KART is {"id", "skin", "upgrades"}, CHARACTER is a CharacterDef.
/// </summary>
public static class PlayerDataHelper
{
    public static JObject GetKartJson(string kartId, string skinId, int[] upgrades)
    {
        JObject kart = new JObject();
        kart["id"] = kartId;
        kart["skin"] = skinId;
        kart["upgrades"] = new JArray(upgrades);
        return kart;
    }

    public static string LoadKartID(JObject kart)
    {
        return kart.GetValue<string>("id");
    }

    public static JObject GetCharacterJson(CharacterDef character)
    {
        return character != null ? JObject.FromObject(character) : new JObject();
    }

    public static CharacterDef LoadCharacter(JObject character)
    {
        return character != null ? character.ToObject<CharacterDef>() : new CharacterDef();
    }
}
