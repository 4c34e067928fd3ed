using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NVCleanstall
{
    /// <summary>
    /// A file of a driver package: its '/'-separated path relative to the package root, and its size.
    /// </summary>
    public class DriverFile
    {
        public string name;
        public long size;

        public DriverFile() { }

        public static DriverFiles FromJson(string json)
        {
            var jFiles = JObject.Parse(json)["files"].Children().ToList();
            var files = new DriverFiles();
            foreach (var jFile in jFiles)
            {
                DriverFile file = new DriverFile();
                file.name = jFile[0].ToString();
                file.size = int.Parse(jFile[1].ToString());
                files.Add(file);
            }
            return files;
        }

        public static DriverFiles FromDisk(string folder)
        {
            var allFiles = new DirectoryInfo(folder).GetFiles("*", SearchOption.AllDirectories);
            DriverFiles driverFiles = new DriverFiles();
            foreach (var f in allFiles)
            {
                DriverFile file = new DriverFile();
                string path = f.FullName.Replace(folder + Path.DirectorySeparatorChar, "");
                path = path.Replace("\\", "/");
                file.name = path;
                file.size = f.Length;
                driverFiles.Add(file);
            }
            return driverFiles;
        }

        public override string ToString()
        {
            return name;
        }
    }

    /// <summary>
    /// All files of a driver package, as a file source lists them.
    /// </summary>
    public class DriverFiles : List<DriverFile> { }
}
