/*
 * Keeps a rolling in-memory log for bug reports: it records Unity log messages from Start onward,
 * adds stack traces for errors and exceptions, and holds at most MaxLines entries. GetText joins
 * them, oldest first.
 */
using System.Collections.Generic;
using System.Text;

using UnityEngine;

namespace Derelicts
{
    public class BugReportLogCollector : MonoBehaviour
    {
        private const int MaxLines = 3000;

        private Queue<string> _log;

        void LogWithStackTrace(string logString, string stackTrace, LogType type)
        {
            // Each enqueue is followed by a trim, so the queue never exceeds MaxLines and the
            // oldest entries are dropped first.
            _log.Enqueue(logString);

            if (_log.Count > MaxLines)
            {
                _log.Dequeue();
            }

            // For errors and exceptions, the Unity-supplied stack trace and the current
            // Environment.StackTrace are stored as extra entries.
            if (type == LogType.Error || type == LogType.Exception)
            {
                Debug.Log("*** stacktrace:");

                _log.Enqueue(stackTrace);

                if (_log.Count > MaxLines)
                {
                    _log.Dequeue();
                }

                Debug.Log("*** system stacktrace:");
                _log.Enqueue(System.Environment.StackTrace);

                if (_log.Count > MaxLines)
                {
                    _log.Dequeue();
                }
            }
        }

        void Start()
        {
            _log = new Queue<string>();
            Debug.unityLogger.logEnabled = true;
            Application.logMessageReceived += LogWithStackTrace;
        }

        public string GetText()
        {
            // Each entry, including multi-line stack traces, is followed by a newline.
            StringBuilder sb = new StringBuilder();

            foreach (var l in _log)
            {
                sb.Append(l);
                sb.Append("\n");
            }

            return sb.ToString();
        }
    }
}
