/*
 * Defines the XmlSerializer shapes of the repository's name list and per-mod files. A mod holds
 * numbered revisions, and each revision lists the mod file names and the config files pinned to
 * their own revision numbers. ModRepository reads and writes ModList.xml and each Mod.xml through
 * these classes.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ServerDeployer.ModInfo
{
    [XmlRoot("Root", Namespace = "http://www.cpandl.com", IsNullable = false)]
    public class ModListXml
    {
        /// <summary>
        /// With XmlElement the list is written as repeated ModNames elements with no wrapping
        /// element.
        /// </summary>
        [XmlElement]
        public List<String> ModNames;
    }

    [XmlRoot("Root", Namespace = "http://www.cpandl.com", IsNullable = false)]
    public class ModInfoXML
    {
        [XmlElement]
        public ModInfo Mod;
    }

    public class ModInfo
    {
        [XmlAttribute]
        public String Name
        {
            get;
            set;
        }

        [XmlAttribute]
        public Boolean ClientMod
        {
            get;
            set;
        }

        [XmlElement("Revision")]
        public List<Revision> Revisions;
    }

    public class Revision
    {
        /// <summary>
        /// The mod's revision number, written as an attribute of its Revision element.
        /// </summary>
        [XmlAttribute]
        public int Rev;

        public string Version;

        public ModFiles ModFiles;
        public Config Config;
    }

    public class ModFiles
    {
        [XmlElement("Filename")]
        public List<String> Filename;
    }

    public class Config
    {
        /// <summary>
        /// Each ConfigFile is written as a Filename element holding Name and Rev child elements,
        /// because those properties carry no attribute markers.
        /// </summary>
        [XmlElement("Filename")]
        public List<ConfigFile> Filename;
    }

    public class ConfigFile
    {
        public String Name
        {
            get;
            set;
        }
        public int Rev
        {
            get;
            set;
        }

        public ConfigFile() { }
        public ConfigFile(String name, int rev)
        {
            Name = name;
            Rev = rev;
        }
    }
}
