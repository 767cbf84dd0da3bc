/*
 * Takes a mod name, a version and file paths from the command line and publishes them through
 * ModRepository and ServerDefinitions. Both stores are loaded first, so the membership check and
 * revision lookups see the repository's current contents. After the mod is written, every mod is
 * pinned at its newest revision in a new modpack. Both stores are then loaded again and their
 * state is printed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using ServerDeployer.FTP;
using ServerDeployer.ModInfo;
using ServerDeployer.RepositoryControl;
using ServerDeployer.ServerDefinition;

namespace ServerDeployer.Example
{
    /// <summary>
    /// Deploys one server mod: adds it, or pushes a new revision when it is already there, then
    /// pushes a modpack revision holding the newest revision of every mod.
    /// Usage: MODNAME VERSION FILE...
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // The first two arguments are read without a length check, so a call with fewer than
            // two arguments throws IndexOutOfRangeException before anything is uploaded.
            String modName = args[0];
            String version = args[1];
            List<UploadFile> files = new List<UploadFile>();
            for (int i = 2; i < args.Length; i++)
            {
                // Only the file name is kept as the upload destination, so "build/x.jar" is
                // uploaded as "x.jar" and two paths ending in the same name give the same
                // destination.
                files.Add(new UploadFile(Path.GetFileName(args[i]), args[i]));
            }

            try
            {
                ModRepository.Initialize(true);
            }
            catch (WebException)
            {
                // A new repository has no ModList.xml until AddNewMod writes it.
            }
            ServerDefinitions.Initialize();

            // Both lists are checked, so a mod already present as a client mod gets a new revision
            // rather than a second add.
            if (ModRepository.GetModList().Contains(modName) || ModRepository.GetClientModList().Contains(modName))
            {
                ModRepository.PushModRevision(modName, version, new List<String>(), new List<ConfigFile>(), files, new List<UploadFile>());
            }
            else
            {
                // The false flag adds a new mod as a server mod, which puts it in ModList.xml and
                // not in ClientModList.xml.
                ModRepository.AddNewMod(modName, version, false, files, new List<UploadFile>());
            }

            List<Mod> modpack = new List<Mod>();
            // The lists are read after the add, so the new mod is in the modpack; copying into a
            // new list lets AddRange join the two without changing the list ModRepository
            // returned.
            List<String> allMods = new List<String>(ModRepository.GetModList());
            allMods.AddRange(ModRepository.GetClientModList());
            foreach (String name in allMods)
            {
                modpack.Add(new Mod { Name = name, Rev = ModRepository.GetNewestRevision(name).Rev });
            }
            ServerDefinitions.PushNewModpackRevision(modpack);

            // Reloading here makes the printout show what the server now holds.
            ModRepository.Initialize(true);
            ServerDefinitions.Initialize();
            foreach (String name in allMods)
            {
                Revision newest = ModRepository.GetNewestRevision(name);
                Console.WriteLine("{0}: revision {1}, version {2}, files {3}", name, newest.Rev, newest.Version, String.Join(", ", newest.ModFiles.Filename));
            }
            Modpack pack = ServerDefinitions.GetNewestModpackRevision();
            Console.WriteLine("Modpack {0}:", pack.Version);
            foreach (Mod mod in pack.Mods)
            {
                Console.WriteLine("  {0} revision {1}", mod.Name, mod.Rev);
            }
        }
    }
}
