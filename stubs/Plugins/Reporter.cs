// Stand-in for the Unity Logs Viewer asset: a Reporter that keeps the logs it receives and counts its draws.
using System.Collections.Generic;
using UnityEngine;

public class Reporter : MonoBehaviour
{
    public class Log
    {
        public string condition;
        public string stacktrace;
        public LogType logType;
    }

    public readonly List<Log> logs = new List<Log>();
    public int drawCount;
    public int lastDrawnLines;

    void OnEnable()
    {
        Application.logMessageReceivedThreaded += CaptureLogThread;
    }

    void OnDisable()
    {
        Application.logMessageReceivedThreaded -= CaptureLogThread;
    }

    void CaptureLogThread(string condition, string stacktrace, LogType type)
    {
        lock (logs)
        {
            logs.Add(new Log { condition = condition, stacktrace = stacktrace, logType = type });
        }
    }

    public void OnGUIDraw()
    {
        lock (logs)
        {
            lastDrawnLines = logs.Count;
        }
        drawCount++;
    }
}
