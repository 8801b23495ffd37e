/*
 * Collects Unity log messages raised on any thread into a list read on the main thread. The
 * handler registered in Initialize adds entries to threadedLogs under a lock; LateUpdate moves
 * them into logs and then raises OnLogsReceived once per frame when any arrived. GetLogs returns
 * the live list, not a copy.
 */
using System.Collections.Generic;
using UnityEngine;
public class LogItem
{
    public string message;
    public string stacktrace;
    public LogType type;
    public LogItem(string message, string stacktrace, LogType type)
    {
        this.message = message;
        this.stacktrace = stacktrace;
        this.type = type;
    }
}
public class LogReceiverCore : MonoBehaviour
{
    void Awake()
    {
        Initialize();
    }
    public void Initialize()
    {
        Application.logMessageReceivedThreaded += CaptureLogThread;
    }
    public static event System.Action OnLogsReceived;
    List<LogItem> logs = new List<LogItem>();
    List<LogItem> threadedLogs = new List<LogItem>();
    public List<LogItem> GetLogs()
    {
        return logs;
    }
    void LateUpdate()
    {
        if (threadedLogs.Count > 0)
        {
            lock (threadedLogs)
            {
                for (int i = 0; i < threadedLogs.Count; i++)
                {
                    LogItem threadedLog = threadedLogs[i];
                    LogItem log = new LogItem(threadedLog.message, threadedLog.stacktrace, threadedLog.type);
                    logs.Add(log);
                }
                // Clearing inside the same lock keeps an entry added during the copy from being
                // lost.
                threadedLogs.Clear();
            }
            if (OnLogsReceived != null)
            {
                OnLogsReceived();
            }
        }
    }

    /// <summary>
    /// Can run on a background thread, so it only appends under the lock and leaves the main list
    /// untouched.
    /// </summary>
    void CaptureLogThread(string condition, string stacktrace, LogType type)
    {
        var log = new LogItem(condition, stacktrace, type);
        lock (threadedLogs)
        {
            threadedLogs.Add(log);
        }
    }
}
