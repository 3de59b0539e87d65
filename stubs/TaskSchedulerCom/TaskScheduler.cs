// Stand-in for the Windows Task Scheduler type library (COM interop namespace TaskScheduler): the
// scheduler service, its folders and their registered tasks. No Task Scheduler here: the tasks are
// kept in $VANTAGE_ROOT/TaskScheduler.json (folder path, name, enabled, next and last run time).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evritra.VantageService.Utilities;
using Newtonsoft.Json;

namespace TaskScheduler
{
    public interface IRegisteredTask
    {
        string Name { get; }
        string Path { get; }
        /// <summary>
        /// Setting Enabled changes only this object, never the JSON store; on a COM task it enables
        /// or disables the registered task.
        /// </summary>
        bool Enabled { get; set; }
        DateTime NextRunTime { get; }
        /// <summary>
        /// No task ever runs here, so LastRunTime stays as stored, which is the default for tasks
        /// this stub registers.
        /// </summary>
        DateTime LastRunTime { get; }
    }

    public interface IRegisteredTaskCollection
    {
        int Count { get; }
        /// <summary>1-based, as the COM collection.</summary>
        IRegisteredTask this[object index] { get; }
    }

    public interface ITaskFolder
    {
        IRegisteredTaskCollection GetTasks(int flags);
        IRegisteredTask GetTask(string name);
        IRegisteredTask RegisterTask(string name, DateTime nextRunTime, bool enabled);
        void DeleteTask(string name, int flags);
    }

    public interface ITaskService
    {
        void Connect();
        ITaskFolder GetFolder(string path);
    }

    public class TaskSchedulerClass : ITaskService
    {
        public void Connect()
        {
        }

        /// <summary>
        /// Any path gives a folder here, even before Connect. The COM service throws for a folder
        /// that does not exist or when it is not connected.
        /// </summary>
        public ITaskFolder GetFolder(string path) => new TaskFolder(path.TrimEnd('\\'));
    }

    internal class RegisteredTask : IRegisteredTask
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public bool Enabled { get; set; }
        public DateTime NextRunTime { get; set; }
        public DateTime LastRunTime { get; set; }
    }

    internal class RegisteredTaskCollection : IRegisteredTaskCollection
    {
        private readonly List<RegisteredTask> tasks;

        public RegisteredTaskCollection(List<RegisteredTask> tasks) => this.tasks = tasks;

        public int Count => tasks.Count;

        public IRegisteredTask this[object index] => index is int i ? tasks[i - 1] : tasks.FirstOrDefault(t => t.Name == (string)index);
    }

    internal class TaskFolder : ITaskFolder
    {
        private static readonly object FileLock = new object();
        private readonly string path;

        public TaskFolder(string path) => this.path = path;

        private static string StoreFile => System.IO.Path.Combine(VantageConfigUtil.VantageRoot, "TaskScheduler.json");

        private static List<RegisteredTask> ReadAll() =>
            File.Exists(StoreFile) ? JsonConvert.DeserializeObject<List<RegisteredTask>>(File.ReadAllText(StoreFile)) ?? new List<RegisteredTask>() : new List<RegisteredTask>();

        private static void WriteAll(List<RegisteredTask> tasks)
        {
            Directory.CreateDirectory(VantageConfigUtil.VantageRoot);
            File.WriteAllText(StoreFile, JsonConvert.SerializeObject(tasks, Formatting.Indented));
        }

        public IRegisteredTaskCollection GetTasks(int flags)
        {
            lock (FileLock)
            {
                return new RegisteredTaskCollection(ReadAll().Where(t => t.Path == path + "\\" + t.Name).ToList());
            }
        }

        public IRegisteredTask GetTask(string name)
        {
            lock (FileLock)
            {
                return ReadAll().FirstOrDefault(t => t.Path == path + "\\" + name) ?? throw new FileNotFoundException("The task does not exist", path + "\\" + name);
            }
        }

        public IRegisteredTask RegisterTask(string name, DateTime nextRunTime, bool enabled)
        {
            lock (FileLock)
            {
                var all = ReadAll();
                all.RemoveAll(t => t.Path == path + "\\" + name);
                var task = new RegisteredTask { Name = name, Path = path + "\\" + name, Enabled = enabled, NextRunTime = nextRunTime };
                all.Add(task);
                WriteAll(all);
                return task;
            }
        }

        public void DeleteTask(string name, int flags)
        {
            lock (FileLock)
            {
                var all = ReadAll();
                if (all.RemoveAll(t => t.Path == path + "\\" + name) == 0)
                {
                    throw new FileNotFoundException("The task does not exist", path + "\\" + name);
                }
                WriteAll(all);
            }
        }
    }
}
