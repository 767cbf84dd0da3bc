/*
 * Keeps repository2/ClientModList.xml, a list of client mods with version, newest revision,
 * launcher default and description. Each change loads the whole list from the server, edits it in
 * memory and uploads it back in full, so nothing is cached between calls. LoadList treats a
 * missing file as empty, which lets Add create the file.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using ServerDeployer.FTP;
using System.IO;
using System.Net;

namespace ServerDeployer.RepositoryControl
{
    public static class ClientMods
    {
        /// <summary>
        /// This file sits beside the mods folder and is a separate file from
        /// repository2/mods/ClientModList.xml, which ModRepository keeps as a names-only list.
        /// </summary>
        const string ClientModInfoUrl = "repository2/ClientModList.xml";
        /// <summary>
        /// A missing file gives an empty list, so the next save starts the file from scratch. Any
        /// other failure is thrown, so Update and Add never upload over a list they could not read.
        /// </summary>
        public static List<ClientModInfo> LoadList()
        {
            XmlSerializer mySerializer = new XmlSerializer(typeof(ClientModInfoXML));
            try
            {
                Stream stream = Control.GetFileFromServer(ClientModInfoUrl);
                ClientModInfoXML clientModInfoXml = (ClientModInfoXML)mySerializer.Deserialize(stream);
                stream.Close();
                return clientModInfoXml.clientModList;
            }
            catch (WebException ex) when (((FtpWebResponse)ex.Response)?.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
            {
                return new List<ClientModInfo>();
            }
        }

        public static void SaveList(List<ClientModInfo> clientModList)
        {
            XmlSerializer mySerializer = new XmlSerializer(typeof(ClientModInfoXML));
            ClientModInfoXML clientModXML = new ClientModInfoXML();
            clientModXML.clientModList = clientModList;

            MemoryStream tempStream = new MemoryStream();
            StreamWriter tempWriter = new StreamWriter(tempStream);

            mySerializer.Serialize(tempWriter, clientModXML);
            // PushStream rewinds the memory stream itself, so no seek is needed after serializing.
            Control.PushStream(tempStream, ClientModInfoUrl);
            tempStream.Close();
        }

        /// <summary>
        /// Every entry whose name matches is updated, duplicates included. When none matches,
        /// nothing is added and the list is still uploaded unchanged.
        /// </summary>
        public static void Update(string Name, string Version, int newRev)
        {
            List<ClientModInfo> clientInfoList = LoadList();

            foreach (ClientModInfo info in clientInfoList)
            {
                if (info.Name == Name)
                {
                    info.NewestRevision = newRev;
                    info.Version = Version;
                }
            }

            SaveList(clientInfoList);
        }

        /// <summary>
        /// There is no duplicate check: adding a name already present leaves two entries, and
        /// Update then changes both.
        /// </summary>
        public static void Add(ClientModInfo clientMod)
        {
            List<ClientModInfo> clientInfoList = LoadList();
            clientInfoList.Add(clientMod);
            SaveList(clientInfoList);
        }
    }
}

namespace ServerDeployer
{
    [XmlRoot("Root", Namespace = "http://www.cpandl.com", IsNullable = false)]
    public class ClientModInfoXML
    {
        [XmlElement("ClientMod")]
        public List<ClientModInfo> clientModList;
    }

    public class ClientModInfo
    {
        [XmlElement]
        public string Name;
        [XmlElement]
        public string Version;
        [XmlElement]
        public int NewestRevision;
        [XmlElement]
        public bool DefaultLauncherEnabled;
        [XmlElement]
        public string Description;

        /// <summary>
        /// XmlSerializer needs this constructor. Elements absent from the file keep these defaults,
        /// and NewestRevision 1 matches the first revision AddNewMod creates.
        /// </summary>
        public ClientModInfo()
        {
            Name = "";
            Version = "";
            NewestRevision = 1;
            DefaultLauncherEnabled = true;
            Description = "";
        }

        public ClientModInfo(string name, string version)
        {
            Name = name;
            Version = version;
            NewestRevision = 1;
            DefaultLauncherEnabled = true;
            Description = "";
        }
    }
}
