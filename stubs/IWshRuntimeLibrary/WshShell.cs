// Stand-in for the Windows Script Host object model (IWshRuntimeLibrary), which only Windows has.
// A shortcut's Save writes a plain text file at its path holding its target, description and icon.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string Description { get; set; }
        string IconLocation { get; set; }
        void Save();
    }

    public class WshShellClass
    {
        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut(pathLink);
        }
    }

    internal class WshShortcut : IWshShortcut
    {
        private readonly string fullName;

        internal WshShortcut(string fullName)
        {
            this.fullName = fullName;
        }

        public string TargetPath { get; set; }
        public string Description { get; set; }
        public string IconLocation { get; set; }

        public void Save()
        {
            File.WriteAllLines(fullName, new string[] { "TargetPath=" + TargetPath, "Description=" + Description, "IconLocation=" + IconLocation });
        }
    }
}
