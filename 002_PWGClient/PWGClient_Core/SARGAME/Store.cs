/*
 * Mirrors the store catalogue and tutorial list, fetched as XML from the store, and compares store
 * packages with the installed ones in SARGAME.Instance.Packages. FromXml turns a package element
 * into a StorePackage with its modules. CheckForStoreUpdatesUsingXML downloads store.xml again and
 * returns this package's entry only when it is newer, has protocol at most 10 and shares the
 * editor's major version. Uninstall deletes the package folder and reloads the installed list.
 * DownloadTutorials fetches tutorials.xml, saves each thumbnail locally and publishes the list on
 * SARGAME.Instance.Tutorials.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Tabula.PWG.SARGAME
{
    // The store catalogue, <store_url>/store.xml:
    // <store><package id name version protocol price file><module id name/>...</package>...</store>
    public class Store
    {
        public List<StorePackage> packages { get; set; } = new List<StorePackage>();
    }

    public class StorePackage
    {
        public string id;
        public string name { get; set; }
        public string Version { get; set; }
        public int protocol;
        public decimal price;
        public string file;         // the package's zip, relative to the store
        public List<PackageModule> modules = new List<PackageModule>();

        /// <summary>
        /// Matches by package id only; the version is ignored here.
        /// </summary>
        public bool IsInstalled => SARGAME.Instance.Packages.Any(p => p.Package.id == id);

        public bool IsUpdateAvailable
        {
            get
            {
                var installed = SARGAME.Instance.Packages.FirstOrDefault(p => p.Package.id == id);
                // False when the package is not installed or either version string fails to parse.
                // Versions compare numerically, so store "1.10" beats installed "1.2".
                return installed != null && System.Version.TryParse(installed.Package.version, out var iv)
                    && System.Version.TryParse(Version, out var sv) && sv > iv;
            }
        }

        /// <summary>
        /// Missing protocol and price attributes default to 0, and missing string attributes stay
        /// null. Modules built here carry only id and name, with no Package or executable.
        /// </summary>
        internal static StorePackage FromXml(XElement e)
        {
            return new StorePackage()
            {
                id = (string)e.Attribute("id"),
                name = (string)e.Attribute("name"),
                Version = (string)e.Attribute("version"),
                protocol = (int?)e.Attribute("protocol") ?? 0,
                price = (decimal?)e.Attribute("price") ?? 0,
                file = (string)e.Attribute("file"),
                modules = e.Elements("module").Select(m => new PackageModule() { id = (string)m.Attribute("id"), name = (string)m.Attribute("name") }).ToList()
            };
        }

        // the store's entry for this package when it is newer than this one and runs in this editor, else null
        public async Task<(StorePackage, SARGAME.StoreOperationResult)> CheckForStoreUpdatesUsingXML(Version editor_version, bool log)
        {
            try
            {
                var xml = await SARGAME.GetXml(SARGAME.Instance.StoreUri("store.xml"));
                // Only the first package element with this id is used; later duplicates are
                // ignored.
                var e = xml.Root.Elements("package").FirstOrDefault(p => (string)p.Attribute("id") == id);
                if (e != null)
                {
                    var sp = FromXml(e);
                    // Version.Parse throws on a malformed version, which lands in the catch as
                    // Error. For example, local 1.4.0 against store 1.5.0 with protocol 3 is an
                    // update for a 1.x editor, but gives NoUpdatesAvailable for a 2.0 editor.
                    if (System.Version.Parse(sp.Version) > System.Version.Parse(Version) && sp.protocol <= 10 && Utils.VersionChecker.IsCompatibleVersion(editor_version, sp.Version))
                    {
                        if (log)
                            SARGAME.App.log($"Store update for {id}: {Version} -> {sp.Version}");
                        return (sp, SARGAME.StoreOperationResult.Success);
                    }
                }
                // Also the result when the store does not list this package at all.
                return (null, SARGAME.StoreOperationResult.NoUpdatesAvailable);
            }
            catch (Exception ex)
            {
                SARGAME.App.logException($"CheckForStoreUpdatesUsingXML({id})", ex);
                return (null, SARGAME.StoreOperationResult.Error);
            }
        }

        // 1: removed; -1: error
        public async Task<int> Uninstall()
        {
            try
            {
                // Deletes <packages folder>/<id> recursively on a worker thread; the store's file
                // attribute plays no part in the path.
                await Task.Run(() => Directory.Delete(Path.Combine(SARGAME.Instance.PackagesFolder, id), true));
            }
            catch (Exception e)
            {
                SARGAME.App.logException($"Uninstall({id})", e);
                return -1;
            }
            // Reloaded only after a successful delete, so the installed list reflects what is left
            // on disk.
            SARGAME.Instance.LoadInstalledPackagesAndModules();
            return 1;
        }
    }

    // <store_url>/tutorials.xml: <tutorials><tutorial title thumbnail url/>...</tutorials>, paths relative to the store
    public class TutorialEntry
    {
        public string title { get; set; }
        public string tutorial_url;
        public string ThumbnailPath { get; set; }     // downloaded into <app folder>/tutorials

        /// <summary>
        /// Declared async void, so callers cannot await it. The result appears only when
        /// sargame.Tutorials is assigned at the end, and failures are only logged.
        /// </summary>
        public static async void DownloadTutorials()
        {
            var sargame = SARGAME.Instance;
            try
            {
                var xml = await SARGAME.GetXml(sargame.StoreUri("tutorials.xml"));
                var folder = Path.Combine(SARGAME.App.RootFolder, "tutorials");
                Directory.CreateDirectory(folder);
                var list = new List<TutorialEntry>();
                foreach (var e in xml.Root.Elements("tutorial"))
                {
                    // The tutorial url is resolved against the store in the same way as the
                    // thumbnail.
                    var t = new TutorialEntry() { title = (string)e.Attribute("title"), tutorial_url = sargame.StoreUri((string)e.Attribute("url")).ToString() };
                    var thumb = (string)e.Attribute("thumbnail");
                    if (!string.IsNullOrEmpty(thumb))
                    {
                        // Only the file name of the store path is kept, so all thumbnails sit flat
                        // in the tutorials folder.
                        t.ThumbnailPath = Path.Combine(folder, Path.GetFileName(thumb));
                        File.WriteAllBytes(t.ThumbnailPath, await SARGAME.Http.GetByteArrayAsync(sargame.StoreUri(thumb)));
                    }
                    list.Add(t);
                }
                // Assigned only after every thumbnail has downloaded; an exception anywhere leaves
                // the previous list in place.
                sargame.Tutorials = list;
            }
            catch (Exception ex)
            {
                SARGAME.App.logException("DownloadTutorials()", ex);
            }
        }
    }
}
