/*
 * Describes each driver component from the packages.xml embedded in the assembly, which is loaded
 * once per process. A component's folder name is looked up by package id to fill a COMPONENT_INFO.
 * Ids with no entry get an unknown placeholder. ParseComponents builds components from folder
 * names and sorts them by where their ids appear in packages.xml.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Reflection;

namespace NVCleanstall
{
    ///<summary>
    ///Options and APIs for components that are stored in driver.
    ///</summary>
    public class InstallableComponent
    {
        public class COMPONENT_INFO
        {
            public string Name { get; set; }

            public string Title { get; set; }

            public string Description { get; set; }

            public bool Required { get; set; }

            public bool IsGfeComponent { get; set; }

            public bool IsUnknownComponent { get; set; }

            public COMPONENT_INFO[] Dependencies { get; set; }
        }

        public COMPONENT_INFO Info { get; }

        /// <summary>
        /// Shared by every instance. The static constructor loads it before its first use.
        /// </summary>
        private static readonly XmlDocument packages;
        static InstallableComponent() {
            // Load the packages.xml embedded into this application
            packages = new XmlDocument();
            using (var stream = typeof(InstallableComponent).Assembly.GetManifestResourceStream("NVCleanstall.packages.xml")) {
                using (var reader = new StreamReader(stream)) {
                    packages.LoadXml(reader.ReadToEnd());
                }
            }
        }

        public InstallableComponent(string folderName)
        {
            Info = GetComponentInfo(folderName);
        }

        public override string ToString()
        {
            return Info.Title;
        }

        private COMPONENT_INFO GetComponentInfo(string name, bool skipDependencies = false)
        {
            var node = packages.SelectSingleNode("//package[@id='" + name + "']");
            if (node == null) {
                // The placeholder keeps the folder name as the title and has an empty dependency
                // array, so the list and validation code can read it like any other component.
                return new COMPONENT_INFO() {
                    Name = "",
                    Title = name,
                    Description = "Unknown",
                    Required = false,
                    IsGfeComponent = false,
                    IsUnknownComponent = true,
                    Dependencies = new COMPONENT_INFO[0],
            };
            }
            // Known packages must have description and title children. An empty description is
            // shown as Unknown.
            string desc = node.SelectSingleNode("description").InnerText;
            if (desc == "")
            {
                desc = "Unknown";
            }
            bool required = false;
            var n = node.SelectSingleNode("required");
            if (n != null)
            {
                // Boolean.Parse accepts true or false in any letter case and throws for any other
                // text.
                required = Boolean.Parse(n.InnerText);
            }
            bool isGfeComponent = false;
            n = node.SelectSingleNode("isGfeComponent");
            if (n != null)
            {
                isGfeComponent = Boolean.Parse(n.InnerText);
            }
            var depList = new List<COMPONENT_INFO>();

            n = node.SelectSingleNode("dependencies");
            if (!skipDependencies && n != null)
            {
                foreach(XmlNode d in n.SelectNodes("dependency"))
                {
                    // Dependencies are resolved one level deep. The true flag gives each
                    // dependency's info an empty Dependencies array, which stops the recursion.
                    depList.Add(GetComponentInfo(d.InnerText, true));
                }
            }

            return new COMPONENT_INFO() {
                Name = node.Attributes["id"].Value,
                Title = node.SelectSingleNode("title").InnerText,
                Description = desc,
                Required = required,
                IsGfeComponent = isGfeComponent,
                IsUnknownComponent = false,
                Dependencies = depList.ToArray(),
            };
        }

        public static InstallableComponent[] ParseComponents(string[] directories)
        {
            var componentsList = new List<InstallableComponent>();
            foreach (var directory in directories) {
                var dirName = Path.GetFileName(directory);
                // NVI2 is the installer core. SelectFilesToCopy always queues it, so it is not
                // offered as a component.
                if (dirName == "NVI2") {
                    continue;
                }
                componentsList.Add(new InstallableComponent(dirName));
            }
            return SortComponents(componentsList).ToArray();
        }

        public static List<InstallableComponent> SortComponents(List<InstallableComponent> components)
        {
            var packagesNode = packages.SelectSingleNode("//packages");
            var sortOrder = new List<string>();
            foreach (XmlNode i in packagesNode.ChildNodes)
            {
                sortOrder.Add(i.Attributes["id"].Value);
            }
            // Known ids follow their packages.xml order, and unknown ones come after them, sorted
            // by title. For example, with the order Display.Driver, HDAudio, PhysX, comparing
            // PhysX (2) with HDAudio (1) gives 1, so HDAudio comes first.
            components.Sort((a, b) => {
                int t1 = sortOrder.IndexOf(a.Info.Name);
                int t2 = sortOrder.IndexOf(b.Info.Name);
                if (t1 == -1 && t2 == -1)
                {
                    return a.Info.Title.CompareTo(b.Info.Title);
                }
                if (t1 == -1)
                {
                    return 1;
                }
                if (t2 == -1)
                {
                    return -1;
                }
                return t1 - t2;
            });
            // The list is sorted in place, and the same list object is returned.
            return components;
        }
    }
}
