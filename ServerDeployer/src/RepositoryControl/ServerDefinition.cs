/*
 * Keeps the history of modpack revisions in repository2/server_definition.xml and the active
 * modpack and launcher numbers in repository2/version.xml. A single static ModpackController holds
 * the history in memory, and Initialize loads it. PushNewModpackRevision appends a revision
 * numbered one above the highest and uploads the whole history. A lookup that misses in the
 * controller reloads the history from the server once before giving up. The version numbers are
 * read straight from the server on each call.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using ServerDeployer.FTP;
using ServerDeployer.ServerDefinition;
using System.IO;
using System.Net;

namespace ServerDeployer.RepositoryControl
{
    public static class ServerDefinitions
    {
        static String ServerDefinitionURL = "repository2/server_definition.xml";
        static String ServerVersionURL = "repository2/version.xml";

        static XmlSerializer ModpacksXmlSerializer = new XmlSerializer(typeof(ModpacksXML));
        static XmlSerializer VersionXmlSerializer = new XmlSerializer(typeof(ServerDeployer.ServerDefinition.Version));

        /// <summary>
        /// The only controller this class uses; it stays empty until Initialize fills it.
        /// </summary>
        static ServerDeployer.ServerDefinition.ModpackController ModpackController = new ServerDeployer.ServerDefinition.ModpackController(new List<Modpack>());

        public static void Initialize()
        {
            GetModpackListFromServer();
        }

        /// <summary>
        /// A missing file gives an empty history, so the first revision pushed afterwards is 1.
        /// Any other failure is thrown, and the history loaded before is kept.
        /// </summary>
        private static void GetModpackListFromServer()
        {
            try
            {
                ServerDeployer.ServerDefinition.ModpacksXML packs = (ServerDeployer.ServerDefinition.ModpacksXML)ModpacksXmlSerializer.Deserialize(ServerDeployer.FTP.Control.GetFileFromServer(ServerDefinitionURL));
                ModpackController.Modpacks = packs.Modpacks;
            }
            catch (WebException ex) when (((FtpWebResponse)ex.Response)?.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
            {
                ModpackController.Modpacks = new List<Modpack>();
            }
        }

        /// <summary>
        /// Without a prior Initialize the history is empty, so the new revision is numbered 1 and
        /// the uploaded file holds only it. The caller's list is stored as it is, not copied.
        /// </summary>
        public static void PushNewModpackRevision(List<Mod> Modpack)
        {
            ModpackController.AddNewRevision(Modpack);

            ModpacksXML pack = new ModpacksXML();
            pack.Modpacks = ModpackController.Modpacks;

            MemoryStream tempStream = new MemoryStream();
            StreamWriter tempWriter = new StreamWriter(tempStream);

            ModpacksXmlSerializer.Serialize(tempWriter, pack);

            Control.PushStream(tempStream, ServerDefinitionURL);
            tempWriter.Close();
        }

        public static int GetHighestRevisionNumber()
        {
            return ModpackController.GetHighestRevisionNumber();
        }
        public static Modpack GetNewestModpackRevision()
        {
            return ModpackController.GetNewestModpackRevision();
        }
        public static Modpack GetModpackRevision(int revision)
        {
            return ModpackController.GetModpackRevision(revision);
        }

        /// <summary>
        /// Every failure, including a missing file or malformed XML, reads as revision 0.
        /// </summary>
        public static int GetActiveRevisionOnServer()
        {
            try
            {
                ServerDeployer.ServerDefinition.Version ver = (ServerDeployer.ServerDefinition.Version)VersionXmlSerializer.Deserialize(Control.GetFileFromServer(ServerVersionURL));
                return ver.Modpack;
            }
            catch (Exception ex)
            {
                return 0;
            }
        }

        public static int GetNewestLauncherVer()
        {
            try
            {
                ServerDeployer.ServerDefinition.Version ver = (ServerDeployer.ServerDefinition.Version)VersionXmlSerializer.Deserialize(Control.GetFileFromServer(ServerVersionURL));
                return ver.Launcher;
            }
            catch (Exception ex)
            {
                return 0;
            }
        }

        /// <summary>
        /// Reads version.xml first so the Launcher number is written back unchanged. Unlike the
        /// getters, a missing or unreadable file throws here.
        /// </summary>
        public static void SetActiveRevisionOnServer(int newRev)
        {
            ServerDeployer.ServerDefinition.Version ver = (ServerDeployer.ServerDefinition.Version)VersionXmlSerializer.Deserialize(Control.GetFileFromServer(ServerVersionURL));
            ver.Modpack = newRev;

            MemoryStream tempStream = new MemoryStream();
            StreamWriter tempWriter = new StreamWriter(tempStream);

            VersionXmlSerializer.Serialize(tempWriter, ver);
            Control.PushStream(tempStream, ServerVersionURL);
        }
    }
}

namespace ServerDeployer.ServerDefinition
{
    [XmlRoot("Version", Namespace = "http://www.cpandl.com", IsNullable = false)]
    public class Version
    {
        [XmlElement]
        public int Modpack { get; set; }
        [XmlElement]
        public int Launcher { get; set; }
    }

    public class Mod
    {
        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public int Rev { get; set; }
    }

    /// <summary>
    /// Version is the revision number, written as an attribute; Mods holds the name and revision of
    /// each mod in the pack.
    /// </summary>
    public class Modpack
    {
        [XmlAttribute]
        public int Version = 0;

        public List<Mod> Mods = null;
    }

    [XmlRoot("Root", Namespace = "http://www.cpandl.com", IsNullable = false)]
    public class ModpacksXML
    {
        /// <summary>
        /// Without XmlElement the list is written inside one Modpacks element, with one Modpack
        /// element per revision.
        /// </summary>
        public List<Modpack> Modpacks;
    }

    public class ModpackController
    { 
        public List<Modpack> Modpacks;

        public ModpackController(List<Modpack> modpackList)
        {
            Modpacks = modpackList;
        }

        public Modpack GetNewestModpackRevision()
        {
            // With an empty history the highest number is 0, so the lookup misses, reloads once
            // and returns null unless a pack numbered 0 exists.
            int highestRev = GetHighestRevisionNumber();
            return GetModpackRevision(highestRev);
        }

        /// <summary>
        /// Searches the cached history and, on a miss, reloads it through
        /// ServerDefinitions.Initialize and searches again. The reload replaces Modpacks on the
        /// controller ServerDefinitions holds, so the second search sees new data only on that
        /// instance.
        /// </summary>
        public Modpack GetModpackRevision(int revision)
        {
            foreach (Modpack m in Modpacks)
            {
                if(m.Version == revision)
                {
                    return m;
                }
            }
            ServerDeployer.RepositoryControl.ServerDefinitions.Initialize();
            foreach (Modpack m in Modpacks)
            {
                if (m.Version == revision)
                {
                    return m;
                }
            }
            return null;
        }

        /// <summary>
        /// Packs numbered 1, 4, 2 give 4; an empty history gives 0.
        /// </summary>
        public int GetHighestRevisionNumber()
        {
            int rev = 0;
            foreach (Modpack p in Modpacks)
            {
                if (p.Version > rev)
                {
                    rev = p.Version;
                }
            }

            return rev;
        }

        /// <summary>
        /// After packs 1 to 4 the new one is 5; numbers follow the highest present, so gaps are not
        /// refilled.
        /// </summary>
        public void AddNewRevision(List<Mod> Mods)
        {
            int newVersion = GetHighestRevisionNumber() + 1;
            Modpack newPack = new Modpack();
            newPack.Version = newVersion;
            newPack.Mods = Mods;
            Modpacks.Add(newPack);
        }
    }
}
