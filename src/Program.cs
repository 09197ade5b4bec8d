/*
 * Reports which drive letters a scheduled backup script maps with "net use". Main first asks
 * SiteMayHaveScriptedBackups for the first enabled root-folder task whose name or program path
 * looks backup-like. GetScriptedBackupFile then looks that task up again by name to get the
 * program path of its first action. LookForMountedDrives scans that file line by line for drive
 * tokens. Results go to the console in colour: -verbose gives longer messages and one drive per
 * line, while otherwise the drives are joined on one line. The scheduler is reached through the
 * shared TaskService.Instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32.TaskScheduler;

namespace ScriptedBackupMountChecker
{
    class Program
    {
        /// <summary>
        /// These are matched as substrings of lower-cased text, so a task named "NightlyBackup" or
        /// a path ending in "dwm.bat" qualifies; the entries must stay lower-case to match.
        /// </summary>
        private static string[] backupLikeText = { "backup", "script", "dwm" };
        static void Main(string[] args)
        {
            // Only the exact, case-sensitive argument "-verbose" turns this on; any other
            // arguments are ignored.
            var verbose = args.Contains("-verbose");
            
            if (SiteMayHaveScriptedBackups(out var taskName))
            {
                if (verbose)
                {
                    WriteColour($"Scripted backup active with taskname {taskName}. Checking for mounts.", ConsoleColor.Green);
                }

                if (LookForMountedDrives(GetScriptedBackupFile(taskName).Path, out var mountedDrives))
                {
                    if (verbose)
                    {
                        WriteColour("Appears to be mounting the following drives:", ConsoleColor.Green);

                        foreach (var drive in mountedDrives)
                        {
                            WriteColour($"{drive}", ConsoleColor.Yellow);
                        }
                    }
                    else
                    {
                        WriteColour("Script is mounting drives:", ConsoleColor.Green);
                        // With drives Z: and Y: found in that order, this prints "Z:, Y:".
                        WriteColour(string.Join(", ", mountedDrives), ConsoleColor.Yellow);
                    }
                }
                else
                {
                    if (verbose)
                    {
                        WriteColour($"Scripted backup isn't mounting any drives.", ConsoleColor.Green);
                    }
                    else
                    {
                        WriteColour($"Nothing to do here.", ConsoleColor.Green);
                    }
                }
            }
            else
            {
                if (verbose)
                {
                    WriteColour($"No scripted backups here.", ConsoleColor.Red);
                }
                else
                {
                    // Without -verbose, finding no task and finding a task that maps no drives
                    // print the same message.
                    WriteColour($"Nothing to do here.", ConsoleColor.Green);
                }
            }
        }

        static bool LookForMountedDrives(string scriptedBackupPath, out List<string> drives)
        {
            var mountedDrives = new List<string>();
            
            // A task may run a program that isn't a file here, or no program at all.
            if (!File.Exists(scriptedBackupPath))
            {
                drives = mountedDrives;

                return false;
            }

            using (StreamReader sr = new StreamReader(scriptedBackupPath))
            {
                var line = "";
                while ((line = sr.ReadLine()) != null)
                {
                    // Batch commands ignore case, so "NET USE" counts too.
                    if (line.Contains("net use", StringComparison.OrdinalIgnoreCase))
                    {
                        // Any whitespace, tabs included, separates tokens.
                        var splits = line.Split();

                        // In "net use Z: \\srv\share /persistent:no", only "Z:" is two characters
                        // long with a letter and a colon, so it alone is kept.
                        foreach (var split in splits)
                        {
                            // Keeps a letter and a colon, such as "Z:", and not a "::" comment;
                            // each letter is listed once, in first-seen order.
                            if (split.Length == 2 && char.IsLetter(split[0]) && split[1] == ':' && !mountedDrives.Contains(split))
                            {
                                mountedDrives.Add(split);
                            }
                        }
                    }
                }
            }

            // drives is an empty list, never null, when nothing was found, and the result is true
            // only when at least one drive was kept.
            drives = mountedDrives;

            return mountedDrives.Count != 0;
        }

        static BatFile GetScriptedBackupFile(string taskName)
        {
            // Searches every folder, not only the root folder that SiteMayHaveScriptedBackups
            // scans, and keeps the first task with exactly this name.
            var task = TaskService.Instance.AllTasks
                    .Where(task => task.Name == taskName)
                    .FirstOrDefault();

            // Only the first action is read here, whichever action made the task match earlier.
            var action = task.Definition.Actions[0] as ExecAction;
            // The scheduler strips quotes and expands environment variables; a first action that
            // isn't executable leaves no path.
            var path = action == null ? null : Environment.ExpandEnvironmentVariables(action.Path.Trim('"'));

            return new BatFile(task.Name, path);
        }

        static bool SiteMayHaveScriptedBackups(out string scriptedTaskName)
        {
            // Only tasks directly in the root folder are checked, in enumeration order, and the
            // first match ends the search.
            foreach (var task in TaskService.Instance.RootFolder.Tasks)
            {
                // Disabled tasks are skipped even when their names look backup-like.
                if (task.Enabled)
                {
                    var name = task.Name.ToLower();

                    if (name != null && HasBackupLikeText(name))
                    {
                        scriptedTaskName = task.Name;

                        return true;
                    }

                    // When the name doesn't match, each Execute action's program path is tested
                    // against the same keywords.
                    if (task.Definition != null && task.Definition.Actions != null && task.Definition.Actions.ContainsType(typeof(ExecAction)))
                    {
                        // The ActionType filter lets each cast to ExecAction succeed.
                        foreach (ExecAction action in task.Definition.Actions.Where(action => action.ActionType == TaskActionType.Execute))
                        {
                            if (HasBackupLikeText(action.Path))
                            {
                                scriptedTaskName = task.Name;

                                return true;
                            }
                        }
                    }
                }
            }

            // Callers read the name only when true is returned.
            scriptedTaskName = string.Empty;

            return false;
        }

        static bool HasBackupLikeText(string text)
        {
            // Lower-cases the input so that "BACKUP" matches, then tries each keyword as a
            // substring until one hits.
            return backupLikeText.Any(text.ToLower().Contains);
        }

        static void Write(string msg)
        {
            Console.WriteLine(msg);
        }

        static void WriteColour(string msg, ConsoleColor color)
        {
            Console.ForegroundColor = color;
            Write(msg);
            // The colour goes back to white rather than to the console's earlier colour, so all
            // later output is white.
            Console.ForegroundColor = ConsoleColor.White;
        }
    }
}
