// Stand-in for the maker's updater library RunApp2 (not part of this project, not to be had):
// only the members the launcher calls. DoUpdateOnly downloads the application package
// <RegKey>.zip from the server folder of runApp and unpacks it over the launcher's folder.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;

namespace RunApp2
{
    public class StartControl
    {
        public string RegKey { get; set; }

        public void DoUpdateOnly(string runApp)
        {
            string localDir = AppDomain.CurrentDomain.BaseDirectory;
            Uri package = new Uri(new Uri(runApp), RegKey + ".zip");
            using (WebClient client = new WebClient())
            using (ZipArchive zip = new ZipArchive(new MemoryStream(client.DownloadData(package))))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    string path = Path.Combine(localDir, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    if (entry.Name.Length == 0) { continue; }
                    using (Stream source = entry.Open())
                    using (FileStream target = File.Create(path))
                    {
                        source.CopyTo(target);
                    }
                }
            }
        }
    }
}
