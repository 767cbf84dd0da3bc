/*
 * Integration tests that drive ModRepository, ClientMods, ServerDefinitions and Control against
 * the shared FTP fixture. Each test writes through the library, then checks either the raw files
 * under server.Root or the values read back, often after Initialize reloads them. The repository
 * lives for the whole collection, so each test uses its own mod names and measures modpack numbers
 * from the highest one present before it. Some tests damage repository files to reach error paths
 * and write the saved text back afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using ServerDeployer.FTP;
using ServerDeployer.ModInfo;
using ServerDeployer.RepositoryControl;
using ServerDeployer.ServerDefinition;
using Xunit;
using static ServerDeployer.Tests.FtpServer;

namespace ServerDeployer.Tests
{
    [Collection("FTP")]
    public class RepositoryTests
    {
        FtpServer server;

        public RepositoryTests(FtpServer server)
        {
            this.server = server;
        }

        [Fact]
        public void AddNewModUploadsFilesConfigAndLists()
        {
            // The destination "sub/dir/a.jar" stays nested under files/, and config is stored as
            // config/<name>/<revision>, here revision 1.
            ModRepository.AddNewMod("AddServer", "1.0", false, new List<UploadFile> { Local("sub/dir/a.jar", "jar") }, new List<UploadFile> { Local("server.cfg", "cfg") });
            ModRepository.AddNewMod("AddClient", "2.0", true, new List<UploadFile> { Local("b.jar", "b") }, new List<UploadFile>());

            Assert.Equal("jar", server.ReadFile("repository2/mods/AddServer/files/sub/dir/a.jar"));
            Assert.Equal("cfg", server.ReadFile("repository2/mods/AddServer/config/server.cfg/1"));
            Assert.Contains("Name=\"AddServer\"", server.ReadFile("repository2/mods/AddServer/Mod.xml"));
            // Server mods are listed in mods/ModList.xml and client mods in
            // mods/ClientModList.xml; client mods also get an entry in
            // repository2/ClientModList.xml.
            Assert.Contains("<ModNames>AddServer</ModNames>", server.ReadFile("repository2/mods/ModList.xml"));
            Assert.Contains("<ModNames>AddClient</ModNames>", server.ReadFile("repository2/mods/ClientModList.xml"));
            Assert.Contains("<Name>AddClient</Name>", server.ReadFile("repository2/ClientModList.xml"));
        }

        [Fact]
        public void InitializeLoadsWhatWasAdded()
        {
            ModRepository.AddNewMod("LoadServer", "1.0", false, new List<UploadFile> { Local("a.jar", "a") }, new List<UploadFile> { Local("server.cfg", "cfg") });
            ModRepository.AddNewMod("LoadClient", "1.0", true, new List<UploadFile> { Local("b.jar", "b") }, new List<UploadFile>());

            // Reloading makes the assertions read what the server holds.
            ModRepository.Initialize(true);

            Assert.Contains("LoadServer", ModRepository.GetModList());
            Assert.Contains("LoadClient", ModRepository.GetClientModList());
            ModInfo.ModInfo info = ModRepository.GetModInfo("LoadServer");
            Assert.False(info.ClientMod);
            Assert.Equal("a.jar", Assert.Single(info.Revisions[0].ModFiles.Filename));
            Assert.Equal("server.cfg", Assert.Single(info.Revisions[0].Config.Filename).Name);
            Assert.True(ModRepository.GetModInfo("LoadClient").ClientMod);
        }

        [Fact]
        public void RevisionsAreLookedUpByNumber()
        {
            ModRepository.AddNewMod("RevMod", "1.0", false, new List<UploadFile> { Local("a.jar", "a") }, new List<UploadFile>());
            // A push with all lists empty still creates a revision; revisions count from 1, so
            // "1.0" is revision 1 and "1.1" is revision 2.
            ModRepository.PushModRevision("RevMod", "1.1", new List<String>(), new List<ConfigFile>(), new List<UploadFile>(), new List<UploadFile>());

            Assert.Equal(2, ModRepository.GetNewestRevision("RevMod").Rev);
            Assert.Equal("1.0", ModRepository.GetRevision("RevMod", 1).Version);
            Assert.Equal("1.1", ModRepository.GetRevision("RevMod", 2).Version);
        }

        [Fact]
        public void PushModRevisionUploadsAndUpdatesClientEntry()
        {
            ModRepository.AddNewMod("PushMod", "1.0", true, new List<UploadFile> { Local("a.jar", "a") }, new List<UploadFile> { Local("server.cfg", "old") });

            // Revision 2 lists a.jar and then b.jar, and the re-uploaded server.cfg is stored as
            // config/server.cfg/2 with its entry moved to Rev 2.
            ModRepository.PushModRevision("PushMod", "1.1", new List<String> { "a.jar" }, new List<ConfigFile>(), new List<UploadFile> { Local("b.jar", "b") }, new List<UploadFile> { Local("server.cfg", "new") });

            ModRepository.Initialize(true);
            Revision newest = ModRepository.GetNewestRevision("PushMod");
            Assert.Equal(2, newest.Rev);
            Assert.Equal(new List<String> { "a.jar", "b.jar" }, newest.ModFiles.Filename);
            Assert.Equal(2, Assert.Single(newest.Config.Filename).Rev);
            Assert.Equal("b", server.ReadFile("repository2/mods/PushMod/files/b.jar"));
            Assert.Equal("new", server.ReadFile("repository2/mods/PushMod/config/server.cfg/2"));
            // Because PushMod was added as a client mod, the push also rewrites its ClientModList
            // entry to version 1.1 and newest revision 2.
            ClientModInfo entry = Assert.Single(ClientMods.LoadList(), c => c.Name == "PushMod");
            Assert.Equal("1.1", entry.Version);
            Assert.Equal(2, entry.NewestRevision);
        }

        [Fact]
        public void ClientModListKeepsAddedAndUpdatedEntries()
        {
            ClientMods.Add(new ClientModInfo("ListMod", "1.0"));
            ClientMods.Update("ListMod", "1.5", 4);

            ClientModInfo entry = Assert.Single(ClientMods.LoadList(), c => c.Name == "ListMod");
            Assert.Equal("1.5", entry.Version);
            Assert.Equal(4, entry.NewestRevision);

            // A list that can't be read is not replaced by an empty one.
            String listPath = Path.Combine(server.Root, "repository2/ClientModList.xml");
            String saved = File.ReadAllText(listPath);
            // Cutting the file to half its length leaves malformed XML.
            File.WriteAllText(listPath, saved.Substring(0, saved.Length / 2));
            Assert.Throws<InvalidOperationException>(() => ClientMods.Add(new ClientModInfo("LostMod", "1.0")));
            // Writing the saved text back keeps later tests in the collection working.
            File.WriteAllText(listPath, saved);
        }

        [Fact]
        public void ModpackHistorySurvivesReload()
        {
            ServerDefinitions.Initialize();
            // Other tests push into the same history, so numbers are relative: with before = 5 the
            // two pushes become 6 and 7.
            int before = ServerDefinitions.GetHighestRevisionNumber();

            ServerDefinitions.PushNewModpackRevision(new List<Mod> { new Mod { Name = "PackMod", Rev = 1 } });
            ServerDefinitions.PushNewModpackRevision(new List<Mod> { new Mod { Name = "PackMod", Rev = 2 } });
            ServerDefinitions.Initialize();

            Assert.Equal(before + 2, ServerDefinitions.GetHighestRevisionNumber());
            Assert.Equal(2, ServerDefinitions.GetNewestModpackRevision().Mods[0].Rev);
            Assert.Equal(1, ServerDefinitions.GetModpackRevision(before + 1).Mods[0].Rev);

            // A revision pushed from elsewhere since is found by reloading the history.
            String definitionPath = Path.Combine(server.Root, "repository2/server_definition.xml");
            String saved = File.ReadAllText(definitionPath);
            // Inserting before the closing tag appends revision before+3 directly to the file; no
            // Initialize precedes the lookup.
            File.WriteAllText(definitionPath, saved.Replace("</Modpacks>", "<Modpack Version=\"" + (before + 3) + "\"><Mods><Mod Name=\"PackMod\" Rev=\"3\" /></Mods></Modpack></Modpacks>"));
            Assert.Equal(3, ServerDefinitions.GetModpackRevision(before + 3).Mods[0].Rev);

            // A history that can't be read is not taken for an empty one.
            File.WriteAllText(definitionPath, saved.Substring(0, saved.Length / 2));
            Assert.Throws<InvalidOperationException>(() => ServerDefinitions.Initialize());
            File.WriteAllText(definitionPath, saved);
        }

        [Fact]
        public void SettingActiveModpackKeepsLauncher()
        {
            // Only Modpack changes from 1 to 3; Launcher stays 7.
            File.WriteAllText(Path.Combine(server.Root, "repository2/version.xml"), "<Version xmlns=\"http://www.cpandl.com\"><Modpack>1</Modpack><Launcher>7</Launcher></Version>");

            ServerDefinitions.SetActiveRevisionOnServer(3);

            Assert.Equal(3, ServerDefinitions.GetActiveRevisionOnServer());
            Assert.Equal(7, ServerDefinitions.GetNewestLauncherVer());
        }

        [Fact]
        public void FilesAreFetchedAndDownloaded()
        {
            ModRepository.AddNewMod("FetchMod", "1.0", false, new List<UploadFile> { Local("sub/a.jar", "jar") }, new List<UploadFile> { Local("server.cfg", "cfg") });
            // No folders are created here, so the downloads themselves create the mods and config
            // subfolders under this unique path.
            String local = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

            Control.DownloadModFile("FetchMod", "sub/a.jar", Path.Combine(local, "mods", "a.jar"));
            Control.DownloadConfigFile("FetchMod", "server.cfg", 1, Path.Combine(local, "config", "server.cfg"));

            Assert.Equal("jar", new StreamReader(Control.GetModFile("FetchMod", "sub/a.jar")).ReadToEnd());
            Assert.Equal("cfg", new StreamReader(Control.GetConfigFile("FetchMod", "server.cfg", 1)).ReadToEnd());
            Assert.Equal("jar", File.ReadAllText(Path.Combine(local, "mods", "a.jar")));
            Assert.Equal("cfg", File.ReadAllText(Path.Combine(local, "config", "server.cfg")));
            Directory.Delete(local, true);
        }

        // The rules and error paths the jobs rest on.

        [Fact]
        public void MissingFilesGiveDefaults()
        {
            // These deletions are not undone; SettingActiveModpackKeepsLauncher writes version.xml
            // itself.
            File.Delete(Path.Combine(server.Root, "repository2/ClientModList.xml"));
            File.Delete(Path.Combine(server.Root, "repository2/version.xml"));

            Assert.Empty(ClientMods.LoadList());
            Assert.Equal(0, ServerDefinitions.GetActiveRevisionOnServer());
            Assert.Equal(0, ServerDefinitions.GetNewestLauncherVer());
            // Reads of missing files give an empty list or 0, but setting the active revision
            // throws WebException instead of creating version.xml.
            Assert.Throws<WebException>(() => ServerDefinitions.SetActiveRevisionOnServer(1));
            Assert.Equal(0, Control.GetNumFilesInDirectory("repository2/missing/"));
        }

        [Fact]
        public void UnknownModsAndRevisionsAreNotFound()
        {
            ModRepository.AddNewMod("LookupMod", "1.0", false, new List<UploadFile> { Local("a.jar", "a") }, new List<UploadFile>());

            // An unknown mod throws KeyNotFoundException, whereas an unknown revision of a known
            // mod returns null.
            Assert.Throws<KeyNotFoundException>(() => ModRepository.GetModInfo("NoSuchMod"));
            Assert.Null(ModRepository.GetRevision("LookupMod", 5));
        }

        [Fact]
        public void ModpackVersionsOfZeroOrBelowAreIgnored()
        {
            // Versions -3 and 0 do not count, so the highest number is 0 and the next revision
            // gets 1.
            ModpackController controller = new ModpackController(new List<Modpack> { new Modpack { Version = -3 }, new Modpack { Version = 0 } });

            Assert.Equal(0, controller.GetHighestRevisionNumber());
            controller.AddNewRevision(new List<Mod>());
            Assert.Equal(1, controller.GetHighestRevisionNumber());
        }
    }
}
