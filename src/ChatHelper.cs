/// <summary>
/// The chat connection: a NetClient of its own beside GameHelper's and MatchmakingHelper's, which the
/// debug tools drop and fail together with theirs.
/// </summary>
public class ChatHelper : NetHelper<ChatHelper>
{
}
