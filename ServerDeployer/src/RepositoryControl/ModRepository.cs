/*
 * Caches the repository's mod name lists and each mod's ModInfo in static state, and writes
 * changes back to the server. Initialize or the two Initialize*Repo methods must run first. They
 * download ModList.xml and mods/ClientModList.xml, then each listed Mod.xml into ModMap, which
 * every lookup reads. AddNewMod and PushModRevision upload files through Control and add a
 * revision to the ModInfo. They then rewrite the mod's Mod.xml and, as needed, the list files and
 * the ClientMods list, and store the result in ModMap. Regular and client mods share one map keyed
 * by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using ServerDeployer.FTP;
using ServerDeployer.ModInfo;

namespace ServerDeployer.RepositoryControl
{
    public static class ModRepository
    {
        /// <summary>
        /// Each flag lets its list load once per process unless Initialize is forced.
        /// </summary>
        private static bool ClientModRepoInitialized = false;
        private static bool ModRepoInitialized = false;

        private static List<String> ModList = new List<String>();
        private static List<String> ClientModList = new List<String>();

        private static String modListUrl = "repository2/mods/ModList.xml";
        private static String clientModListUrl = "repository2/mods/ClientModList.xml";

        private static XmlSerializer ModListXmlSerializer = new XmlSerializer(typeof(ModListXml));
        private static XmlSerializer ModInfoXmlSerializer = new XmlSerializer(typeof(ModInfoXML));
        private static Dictionary<String, ModInfo.ModInfo> ModMap = new Dictionary<String, ModInfo.ModInfo>();

        /// <summary>
        /// Downloads Mod.xml only for a name in one of the two lists, and both lists use the same
        /// mods/&lt;name&gt;/Mod.xml path. An unknown name returns null without any request.
        /// </summary>
        public static ModInfo.ModInfo RetrieveModInfoFromServer(String modname)
        {
            foreach (String s in ModList)
            {
                if (s == modname)
                {
                    return ((ModInfoXML)ModInfoXmlSerializer.Deserialize(Control.GetFileFromServer("repository2/mods/" + modname + "/Mod.xml"))).Mod;
                }
            }

            foreach (String s in ClientModList)
            {
                if (s == modname)
                {
                    return ((ModInfoXML)ModInfoXmlSerializer.Deserialize(Control.GetFileFromServer("repository2/mods/" + modname + "/Mod.xml"))).Mod;
                }
            }
            return null;
        }

        /// <summary>
        /// Indexes the map directly, so a name that was never loaded throws KeyNotFoundException
        /// rather than returning null. The null checks in callers only catch a stored null.
        /// </summary>
        public static ModInfo.ModInfo GetModInfo(string modname)
        {
            return ModMap[modname];
        }

        /// <summary>
        /// Returns the live list, not a copy, so a caller's edits change what UpdateModListXML
        /// uploads. A reload first empties this object and then swaps in a new one, so a reference
        /// taken earlier ends up empty.
        /// </summary>
        public static List<String> GetModList()
        {
            return ModList;
        }

        public static List<String> GetClientModList()
        {
            return ClientModList;
        }

        /// <summary>
        /// Scans for the largest Rev instead of relying on list order: revisions 1, 3, 2 return 3,
        /// and on a tie the first one stays. First() throws if the mod has no revisions.
        /// </summary>
        public static ModInfo.Revision GetNewestRevision(string modName)
        {
            ModInfo.ModInfo info = GetModInfo(modName);

            if (info == null) return null;

            ModInfo.Revision newest = info.Revisions.First();
            foreach (Revision r in info.Revisions)
            {
                if (newest.Rev < r.Rev)
                {
                    newest = r;
                }
            }

            return newest;
        }

        /// <summary>
        /// If several revisions share the number, the last one in the list is returned; no match
        /// gives null.
        /// </summary>
        public static ModInfo.Revision GetRevision(string modName, int revisionNumber)
        {
            ModInfo.ModInfo info = GetModInfo(modName);
            if (info == null) return null;

            ModInfo.Revision found = null;
            foreach (Revision r in info.Revisions)
            {
                if (r.Rev == revisionNumber)
                {
                    found = r;
                }
            }

            return found;
        }

        /// <summary>
        /// modfiles and configFiles are entries carried into the new revision as they are.
        /// NewModFiles and NewConfigFiles are uploaded first and then appended. The revision number
        /// is the newest plus one, e.g. 4 after 3.
        /// </summary>
        public static void PushModRevision(String modName, String version, List<String> modfiles, List<ServerDeployer.ModInfo.ConfigFile> configFiles, List<ServerDeployer.FTP.UploadFile> NewModFiles, List<ServerDeployer.FTP.UploadFile> NewConfigFiles)
        {
            ModInfo.ModInfo info = GetModInfo(modName);
            if (info == null) return;

            int newRev = GetNewestRevision(modName).Rev + 1;

            Revision newRevision = new Revision();
            newRevision.Rev = newRev;
            newRevision.Version = version;

            newRevision.Config = new Config();
            newRevision.Config.Filename = new List<ConfigFile>();

            newRevision.ModFiles = new ModFiles();
            newRevision.ModFiles.Filename = new List<String>();

            newRevision.ModFiles.Filename.AddRange(modfiles);
            newRevision.Config.Filename.AddRange(configFiles);

            foreach (UploadFile mf in NewModFiles)
            {
                // Mod files are stored by name only, so uploading a name already present
                // overwrites the file that older revisions list too.
                PushModfileInRepository(modName, mf);
                newRevision.ModFiles.Filename.Add(mf.destinationFilename);
            }

            foreach (UploadFile cf in NewConfigFiles)
            {
                // Config files are versioned per file: with revisions 1 and 2 on the server the
                // count is 2, so this upload becomes revision 3.
                int cfgRevision = GetHighestConfigRevision(modName, cf.destinationFilename) + 1;
                PushConfigFileInRepository(modName, cf, cfgRevision);
                newRevision.Config.Filename.Add(new ConfigFile(cf.destinationFilename, cfgRevision));
            }

            // info is the same object ModMap holds, so the cached mod already carries this
            // revision even if one of the uploads below throws.
            info.Revisions.Add(newRevision);

            // Runs for every mod. For a mod not in the client list nothing matches, but that list
            // file is still downloaded and uploaded again.
            ClientMods.Update(modName, version, newRev);

            UpdateModInfoXML(info);

            ModMap[info.Name] = info;
        }

        public static void Initialize(bool force = false)
        {
            // Forcing drops all cached ModInfo and reloads both lists and every Mod.xml; without
            // it each half loads only once.
            if (force) ModMap.Clear();
            InitializeModRepo(force);
            InitializeClientModRepo(force);
        }

        public static void InitializeModRepo(bool force = false)
        {
            if (!ModRepoInitialized || force)
            {
                // GetModListFromServer replaces ModList, and the loop then makes one download per
                // listed mod.
                GetModListFromServer();
                foreach (String modName in ModList)
                {
                    ModMap[modName] = RetrieveModInfoFromServer(modName);
                }

                ModRepoInitialized = true;
            }
        }

        public static void InitializeClientModRepo(bool force=false)
        {
            if (!ClientModRepoInitialized || force)
            {
                GetClientModListFromServer();
                foreach (String modName in ClientModList)
                {
                    ModMap[modName] = RetrieveModInfoFromServer(modName);
                }

                ClientModRepoInitialized = true;
            }
        }

        /// <summary>
        /// Builds revision 1 in memory, with every config file at config revision 1. It then
        /// registers the name, creates the mod's folders, uploads all files and finally writes
        /// Mod.xml and both name lists. The in-memory list gains the name before any upload, so a
        /// failed upload leaves it there.
        /// </summary>
        public static void AddNewMod(String Modname, String ModVersion, bool isClientMod, List<ServerDeployer.FTP.UploadFile> ModFiles, List<ServerDeployer.FTP.UploadFile> ConfigFiles)
        {
            ModInfo.ModInfo newMod = new ModInfo.ModInfo();
            newMod.Name = Modname;
            newMod.ClientMod = isClientMod;
            newMod.Revisions = new List<Revision>();

            Revision newRev = new Revision();
            newRev.Rev = 1;
            newRev.Version = ModVersion;
            newRev.ModFiles = new ModFiles();
            newRev.ModFiles.Filename = new List<String>();

            newRev.Config = new Config();
            newRev.Config.Filename = new List<ConfigFile>();

            foreach (var file in ModFiles)
            {
                newRev.ModFiles.Filename.Add(file.destinationFilename);
            }

            foreach (var file in ConfigFiles)
            {
                newRev.Config.Filename.Add(new ConfigFile(file.destinationFilename, 1));
            }

            newMod.Revisions.Add(newRev);

            if (isClientMod)
            {
                ClientModList.Add(Modname);
                // Client mods are also recorded in the separate ClientMods file, starting at
                // revision 1 with the given version.
                ClientMods.Add(new ClientModInfo(Modname, ModVersion));
            }
            else
            {
                ModList.Add(Modname);
            }
            Control.CreateNewModRepo(Modname);

            foreach (var file in ModFiles)
            {
                PushModfileInRepository(Modname, file);
            }

            foreach (var file in ConfigFiles)
            {
                PushConfigFileInRepository(Modname, file, 1);
            }

            UpdateModInfoXML(newMod);
            // Both list files are rewritten whether the mod is a client mod or not.
            UpdateModListXML();
            UpdateClientModListXML();

            ModMap[newMod.Name] = newMod;
        }

        /// <summary>
        /// For mod "X" and destination "lib/a.jar" the path is
        /// "repository2/mods/X/files/lib/a.jar", and PushFile creates the lib folder.
        /// </summary>
        public static void PushModfileInRepository(String modname, UploadFile modfile)
        {
            string path = "repository2/mods/" + modname + "/files/" + modfile.destinationFilename;
            Control.PushFile(new UploadFile(path, modfile.sourceFilename));
        }

        /// <summary>
        /// The config file name becomes a directory and the revision becomes the file name: "a.cfg"
        /// at revision 2 goes to "repository2/mods/X/config/a.cfg/2".
        /// </summary>
        public static void PushConfigFileInRepository(String modname, UploadFile cfgfile, int revision)
        {
            string path = "repository2/mods/" + modname + "/config/" + cfgfile.destinationFilename + "/" + revision.ToString();
            Control.PushFile(new UploadFile(path, cfgfile.sourceFilename));
        }

        /// <summary>
        /// The trailing slash lists the config file's folder. A config never uploaded yields 0
        /// through the missing-directory case, so its first revision is 1.
        /// </summary>
        public static int GetHighestConfigRevision(String modname, String configname)
        {
            string path = "repository2/mods/" + modname + "/config/" + configname + "/";
            return Control.GetNumFilesInDirectory(path);
        }

        private static void GetModListFromServer()
        {
            // Clearing empties the old list object before it is replaced; if the download or parse
            // throws, the list stays empty.
            ModList.Clear();
            ModListXml list = (ModListXml)ModListXmlSerializer.Deserialize(Control.GetFileFromServer(modListUrl));
            ModList = list.ModNames;
        }

        private static void GetClientModListFromServer()
        {
            ClientModList.Clear();
            ModListXml list = (ModListXml)ModListXmlSerializer.Deserialize(Control.GetFileFromServer(clientModListUrl));
            ClientModList = list.ModNames;
        }

        private static void UpdateModListXML()
        {
            ModListXml list = new ModListXml();
            // Sorts the live list in place with the default string comparer before writing, so the
            // cache and the file share that order.
            ModList.Sort();
            list.ModNames = ModList;

            MemoryStream tempStream = new MemoryStream();
            StreamWriter tempWriter = new StreamWriter(tempStream);

            ModListXmlSerializer.Serialize(tempWriter, list);

            Control.PushStream(tempStream, modListUrl);
            tempWriter.Close();
        }

        private static void UpdateClientModListXML()
        {
            ModListXml list = new ModListXml();
            ClientModList.Sort();
            list.ModNames = ClientModList;

            MemoryStream tempStream = new MemoryStream();
            StreamWriter tempWriter = new StreamWriter(tempStream);

            ModListXmlSerializer.Serialize(tempWriter, list);

            Control.PushStream(tempStream, clientModListUrl);
            tempWriter.Close();
        }

        /// <summary>
        /// Serializes the whole ModInfo, all revisions included, over the mod's existing Mod.xml.
        /// </summary>
        private static void UpdateModInfoXML(ModInfo.ModInfo mod)
        {
            string modInfoUrl = "repository2/mods/" + mod.Name + "/Mod.xml";
            ModInfoXML xmlMod = new ModInfoXML();
            xmlMod.Mod = mod;

            MemoryStream tempStream = new MemoryStream();
            StreamWriter tempWriter = new StreamWriter(tempStream);

            ModInfoXmlSerializer.Serialize(tempWriter, xmlMod);

            Control.PushStream(tempStream, modInfoUrl);
            tempWriter.Close();
        }
    }
}
