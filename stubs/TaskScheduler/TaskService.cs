// Stand-in for the Windows Task Scheduler service, which Linux machines lack: the TaskScheduler
// package cannot reach a scheduler there. It reads the tasks from the folder that the environment
// variable TASKS_DIR names, laid out as Windows keeps them (System32\Tasks): each file is a task of
// its folder, named by its file name and holding the task XML; each subfolder is a task folder.
// Only the members that src/Program.cs calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    public sealed class TaskService
    {
        public static TaskService Instance { get; } = new TaskService();

        public TaskFolder RootFolder => new TaskFolder(Environment.GetEnvironmentVariable("TASKS_DIR"));

        public IEnumerable<Task> AllTasks => RootFolder.AllTasks;
    }

    public sealed class TaskFolder
    {
        private readonly string directory;

        internal TaskFolder(string directory)
        {
            this.directory = directory;
        }

        public IEnumerable<Task> Tasks => Directory.GetFiles(directory).Order(StringComparer.Ordinal).Select(file => new Task(file));

        // This folder's tasks first, then each subfolder's.
        public IEnumerable<Task> AllTasks => Tasks.Concat(Directory.GetDirectories(directory).Order(StringComparer.Ordinal)
            .SelectMany(subfolder => new TaskFolder(subfolder).AllTasks));
    }

    public class Task
    {
        internal static readonly XNamespace Xmlns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

        internal Task(string file)
        {
            var xml = XDocument.Load(file).Root;

            Name = Path.GetFileName(file);
            Enabled = (bool?)xml.Element(Xmlns + "Settings")?.Element(Xmlns + "Enabled") ?? true;
            Definition = new TaskDefinition(xml);
        }

        public string Name { get; }
        public bool Enabled { get; }
        public TaskDefinition Definition { get; }
    }

    public sealed class TaskDefinition
    {
        internal TaskDefinition(XElement xml)
        {
            Actions = new ActionCollection(xml.Element(Task.Xmlns + "Actions")?.Elements()
                .Where(action => action.Name.LocalName is "Exec" or "ComHandler")
                .Select(action => action.Name.LocalName == "ComHandler" ? new ComHandlerAction()
                    : (Action)new ExecAction((string)action.Element(Task.Xmlns + "Command"))) ?? Enumerable.Empty<Action>());
        }

        public ActionCollection Actions { get; }
    }

    public sealed class ActionCollection : IEnumerable<Action>
    {
        private readonly List<Action> actions;

        internal ActionCollection(IEnumerable<Action> actions)
        {
            this.actions = actions.ToList();
        }

        public Action this[int index] => actions[index];

        public bool ContainsType(Type actionType) => actions.Any(action => action.GetType() == actionType);

        public IEnumerator<Action> GetEnumerator() => actions.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Action
    {
        public abstract TaskActionType ActionType { get; }
    }

    public class ExecAction : Action
    {
        internal ExecAction(string path)
        {
            Path = path;
        }

        public override TaskActionType ActionType => TaskActionType.Execute;
        public string Path { get; }
    }

    public class ComHandlerAction : Action
    {
        public override TaskActionType ActionType => TaskActionType.ComHandler;
    }

    public enum TaskActionType
    {
        Execute,
        ComHandler = 5
    }
}
