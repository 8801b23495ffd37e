/// <summary>
/// Stages of an HTTP request: not started, running, succeeded or failed.
/// </summary>
public enum HttpRequestState
{
    INIT,
    STARTED,
    SUCCESS,
    ERROR
}
