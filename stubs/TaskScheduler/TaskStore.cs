// Stand-in for the Windows Task Scheduler 2.0 COM interop (TaskScheduler, from taskschd.dll): records tasks in a file, never runs them.
namespace TaskScheduler
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// The record file: one tab-separated line per event, "time, event, folder, task name, details".
    /// "registered" lines carry the action (path, arguments, working directory) and the triggers;
    /// "run requested" lines say that IRegisteredTask.Run was called.
    /// </summary>
    internal static class TaskStore
    {
        private const string Registered = "registered";
        private static readonly object Sync = new object();

        private static string FilePath
        {
            get { return Environment.GetEnvironmentVariable("PRISARIX_TASKS_FILE") ?? Path.Combine(Path.GetTempPath(), "PrisaRixTasks.txt"); }
        }

        public static IEnumerable<string> Names(string folder)
        {
            lock (Sync)
            {
                return Records().Where(r => r[2] == folder && r[1] == Registered).Select(r => r[3]).Distinct().ToList();
            }
        }

        public static void Register(string folder, string name, TaskDefinition definition)
        {
            var fields = new List<string> { Registered, folder, name };
            foreach (var action in ((ActionCollection)definition.Actions).Items)
            {
                fields.Add("path=" + action.Path);
                fields.Add("arguments=" + action.Arguments);
                fields.Add("workdir=" + action.WorkingDirectory);
            }
            foreach (var trigger in ((TriggerCollection)definition.Triggers).Items)
            {
                fields.Add(string.Format("trigger=time {0} to {1}, limit {2}, enabled {3}", trigger.StartBoundary, trigger.EndBoundary, trigger.ExecutionTimeLimit, trigger.Enabled));
            }
            lock (Sync)
            {
                // TASK_CREATE_OR_UPDATE: a new registration replaces the task's earlier records.
                Delete(folder, name);
                Append(fields);
            }
        }

        public static void RecordRun(string folder, string name)
        {
            lock (Sync)
            {
                Append(new List<string> { "run requested", folder, name });
            }
        }

        public static void Delete(string folder, string name)
        {
            lock (Sync)
            {
                var kept = Records().Where(r => r[2] != folder || r[3] != name).Select(r => string.Join("\t", r));
                File.WriteAllLines(FilePath, kept.ToArray());
            }
        }

        private static IEnumerable<string[]> Records()
        {
            return File.Exists(FilePath) ? File.ReadAllLines(FilePath).Select(l => l.Split('\t')).ToList() : new List<string[]>();
        }

        private static void Append(List<string> fields)
        {
            fields.Insert(0, DateTime.Now.ToString("s"));
            File.AppendAllText(FilePath, string.Join("\t", fields) + Environment.NewLine);
        }
    }
}
