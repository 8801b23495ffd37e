using Newtonsoft.Json.Linq;

/// <summary>
/// The backend's shared configuration (settings, chest types, blueprint counts), fetched at login.
/// </summary>
public class Shared : MonoSingleton<Shared>
{
    public JObject Data = new JObject();

    public int GetBlueprintCount(string kartId)
    {
        return Data.GetValue<JObject>("Blueprints", new JObject()).GetValue<int>(kartId);
    }
}
