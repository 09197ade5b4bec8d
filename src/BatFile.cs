/*
 * Pairs a name with a file path, both set once at construction and read-only after.
 */
namespace ScriptedBackupMountChecker
{
    public class BatFile
    {
        public BatFile(string name, string path)
        {
            Name = name;
            Path = path;
        }

        public string Name { get; }
        public string Path { get; }
    }
}
