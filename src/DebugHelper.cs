/*
 * A singleton holding two debug toggles, one for weapons and one for acceleration.
 */
using VallaNex;

public class DebugHelper : MonoSingleton<DebugHelper>
{
    public bool AllowDebugWeapons;
    public bool AllowDebugAcceleration;
}
