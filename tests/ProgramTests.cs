using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ScriptedBackupMountChecker.Tests
{
    /// <summary>
    /// Starts the built program as its users do, with TASKS_DIR naming a temporary folder of task
    /// files for the stand-in Task Scheduler; the scripts they run lie beside that folder.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        // A GUID's hex digits cannot spell "backup", "script" or "dwm" into the scripts' paths.
        private readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public ProgramTests()
        {
            Directory.CreateDirectory(Path.Combine(root, "tasks"));
        }

        public void Dispose()
        {
            // The recursive delete removes the scripts, the task files and any subfolders
            // together.
            Directory.Delete(root, true);
        }

        [Fact]
        public void PlainRunListsTheDrivesOnOneLine()
        {
            WriteTask("Nightly Backup", WriteScript("nightly.bat", "net use Z: \\\\server\\data", "net use Y: \\\\server\\backup"));

            // The plain output joins the drive letters with ", " in the order the script mounts
            // them.
            Assert.Equal("Script is mounting drives:\nZ:, Y:\n", Run());
        }

        [Fact]
        public void VerboseRunNamesTheTaskAndListsEachDrive()
        {
            WriteTask("Nightly Backup", WriteScript("nightly.bat", "net use Z: \\\\server\\data", "net use Y: \\\\server\\backup"));

            Assert.Equal("Scripted backup active with taskname Nightly Backup. Checking for mounts.\n"
                + "Appears to be mounting the following drives:\nZ:\nY:\n", Run("-verbose"));
        }

        [Fact]
        public void DisabledTaskIsSkipped()
        {
            WriteTask("Backup", WriteScript("nightly.bat", "net use Z: \\\\server\\data"), "false");

            Assert.Equal("No scripted backups here.\n", Run("-verbose"));
        }

        [Fact]
        public void TaskIsFoundByItsActionPathWhenItsNameDoesNotMatch()
        {
            WriteTask("Nightly", WriteScript("copy.bat", "net use Y: \\\\server\\data"));
            // In ordinal order "Nightly" comes first, yet the expected output names Weekly, whose
            // action path ends in backup.bat.
            WriteTask("Weekly", WriteScript("backup.bat", "net use Z: \\\\server\\data"));

            Assert.Equal("Scripted backup active with taskname Weekly. Checking for mounts.\n"
                + "Appears to be mounting the following drives:\nZ:\n", Run("-verbose"));
        }

        [Fact]
        public void TaskInASubfolderIsNotExamined()
        {
            Directory.CreateDirectory(Path.Combine(root, "tasks", "Maintenance"));
            // The relative name puts the task file inside Maintenance, so only a walk into
            // subfolders would reach it.
            WriteTask(Path.Combine("Maintenance", "Backup"), WriteScript("nightly.bat", "net use Z: \\\\server\\data"));

            Assert.Equal("No scripted backups here.\n", Run("-verbose"));
        }

        [Fact]
        public void ScriptWithoutNetUseMountsNothing()
        {
            WriteTask("Backup", WriteScript("nightly.bat", "robocopy C:\\data D:\\backup /MIR"));

            Assert.Equal("Scripted backup active with taskname Backup. Checking for mounts.\n"
                + "Scripted backup isn't mounting any drives.\n", Run("-verbose"));
            Assert.Equal("Nothing to do here.\n", Run());
        }

        [Fact]
        public void NetUseDrivesAreListedOnceAndOtherLinesAreIgnored()
        {
            // Expected "Z:, X:, Y:": the second Z line is not listed again, subst and the "::"
            // line are not counted, and upper case and a tab separator still match.
            WriteTask("Backup", WriteScript("nightly.bat", "net use Z: \\\\server\\data", "subst W: C:\\data",
                "net use Z: /delete", ":: net use", "NET USE X: \\\\s\\a", "net use\tY: \\\\s\\b"));

            Assert.Equal("Script is mounting drives:\nZ:, X:, Y:\n", Run());
        }

        [Fact]
        public void FirstActionThatIsNotExecutableMountsNothing()
        {
            // The ComHandler element comes before the Exec, so the first action is a
            // ComHandlerAction.
            WriteTask("Nightly", WriteScript("backup.bat", "net use Z: \\\\server\\data"), firstAction: "<ComHandler><ClassId>{0}</ClassId></ComHandler>");

            Assert.Equal("Scripted backup active with taskname Nightly. Checking for mounts.\n"
                + "Scripted backup isn't mounting any drives.\n", Run("-verbose"));
        }

        [Fact]
        public void ActionPathIsUnquotedAndExpandedAndAMissingFileMountsNothing()
        {
            WriteScript("nightly.bat", "net use Z: \\\\server\\data");
            // Run sets TASKS_DIR to root/tasks, so once the quotes are stripped and the variable
            // is expanded, "../nightly.bat" reaches the script in root.
            WriteTask("Backup", "\"%TASKS_DIR%/../nightly.bat\"");

            Assert.Equal("Script is mounting drives:\nZ:\n", Run());

            // This overwrites the same task file, so the second run sees only the new command.
            WriteTask("Backup", "cmd.exe");

            Assert.Equal("Nothing to do here.\n", Run());
        }

        private string WriteScript(string fileName, params string[] lines)
        {
            var path = Path.Combine(root, fileName);
            File.WriteAllLines(path, lines);
            return path;
        }

        private void WriteTask(string name, string command, string enabled = "true", string firstAction = "")
        {
            File.WriteAllText(Path.Combine(root, "tasks", name),
                $@"<Task xmlns=""http://schemas.microsoft.com/windows/2004/02/mit/task"">
  <Settings><Enabled>{enabled}</Enabled></Settings>
  <Actions>{firstAction}<Exec><Command>{command}</Command></Exec></Actions>
</Task>");
        }

        private string Run(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ScriptedBackupMountChecker.dll"));
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            // Only the child process gets this variable, so parallel tests each read their own
            // folder.
            start.Environment["TASKS_DIR"] = Path.Combine(root, "tasks");

            using var process = Process.Start(start);
            // Reading the pipe to its end before WaitForExit keeps a full output buffer from
            // stalling the child.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }
}
