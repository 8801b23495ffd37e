/// <summary>
/// The drag area over the garage kart: a horizontal drag turns the kart.
/// </summary>
public class KartRotateHelper : DragRotateHelper<KartRotateHelper>
{
}
