/// <summary>
/// The drag area over the garage character: a horizontal drag turns the character.
/// </summary>
public class CharacterRotateHelper : DragRotateHelper<CharacterRotateHelper>
{
}
