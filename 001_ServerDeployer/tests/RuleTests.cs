using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using ServerDeployer.FTP;
using ServerDeployer.RepositoryControl;
using ServerDeployer.ServerDefinition;
using Xunit;
using static ServerDeployer.Tests.FtpServer;

namespace ServerDeployer.Tests
{
    [Collection("FTP")]
    public class RuleTests
    {
        FtpServer server;

        public RuleTests(FtpServer server)
        {
            this.server = server;
        }

        [Fact]
        public void MissingFilesGiveDefaults()
        {
            File.Delete(Path.Combine(server.Root, "repository2/ClientModList.xml"));
            File.Delete(Path.Combine(server.Root, "repository2/version.xml"));

            Assert.Empty(ClientMods.LoadList());
            Assert.Equal(0, ServerDefinitions.GetActiveRevisionOnServer());
            Assert.Equal(0, ServerDefinitions.GetNewestLauncherVer());
            Assert.Throws<WebException>(() => ServerDefinitions.SetActiveRevisionOnServer(1));
            Assert.Equal(0, Control.GetNumFilesInDirectory("repository2/missing/"));
        }

        [Fact]
        public void UnknownModsAndRevisionsAreNotFound()
        {
            ModRepository.AddNewMod("LookupMod", "1.0", false, new List<UploadFile> { Local("a.jar", "a") }, new List<UploadFile>());

            Assert.Throws<KeyNotFoundException>(() => ModRepository.GetModInfo("NoSuchMod"));
            Assert.Null(ModRepository.GetRevision("LookupMod", 5));
        }

        [Fact]
        public void ModpackVersionsOfZeroOrBelowAreIgnored()
        {
            ModpackController controller = new ModpackController(new List<Modpack> { new Modpack { Version = -3 }, new Modpack { Version = 0 } });

            Assert.Equal(0, controller.GetHighestRevisionNumber());
            controller.AddNewRevision(new List<Mod>());
            Assert.Equal(1, controller.GetHighestRevisionNumber());
        }
    }
}
