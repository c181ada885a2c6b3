/*
 * Keeps a Chromium snapshot in the executable's folder up to date by comparing a remote change
 * number with the one stored in Version.txt. The remote value is fetched first, from
 * CHROMIUM_VERSION_URL or a default URL. It is then compared as a raw string against the file's
 * contents. On a mismatch the zip is downloaded, the chrome-win folder emptied, the archive
 * extracted and deleted, and only then is the new number written back. Version.txt is the only
 * state carried between runs.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Reflection;

class Program
{
    static void Main()
    {
        String VersionPageURL = Environment.GetEnvironmentVariable("CHROMIUM_VERSION_URL") ?? "https://www.googleapis.com/download/storage/v1/b/chromium-browser-snapshots/o/Win_x64%2FLAST_CHANGE?&alt=media";

        Console.WriteLine("Chromium Downloader 0.1 (c) 2024 by Sam Sample https:///www.downloader-author.example");

        // The whole response body becomes the version string without trimming, so any trailing
        // whitespace from the server takes part in the comparison.
        using (StreamReader sr = new StreamReader(System.Net.WebRequest.Create(VersionPageURL).GetResponse().GetResponseStream()))
        {
            String baseDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // Grab the online version number
            String NetChromiumVersion = sr.ReadToEnd();

            // When no Version.txt exist create an very old fake verion
            if (!File.Exists(baseDirectory + "/Version.txt"))
            {
                // Seeding the file with 0 makes the comparison fail on a first run, so a download
                // is forced.
                StreamWriter sw2 = File.CreateText(baseDirectory + "/Version.txt");
                sw2.WriteLine('0');
                sw2.Close();
            }

            // Open the Version.txt to compare
            using (StreamReader sr2 = new StreamReader(baseDirectory + "/Version.txt"))
            {
                // Read the Version.txt an remove (possible) LF+CR from the string
                String OldChromiumVersion = sr2.ReadToEnd().Replace(Environment.NewLine, "");
                Console.WriteLine("Old version: " + OldChromiumVersion + " New version: " + NetChromiumVersion);

                // When both version are difrent, update chromium
                if (OldChromiumVersion != NetChromiumVersion)
                {
                    // Closing the reader here means Version.txt is no longer held open when it is
                    // rewritten further down.
                    sr2.Close();
                    using (WebClient client = new WebClient())
                    {
                        Console.WriteLine("Downloading new version, please patient");
                        // Get chromium and put as zip into the base folder
                        client.DownloadFile(Environment.GetEnvironmentVariable("CHROMIUM_DOWNLOAD_URL") ?? "https://download-chromium.appspot.com/dl/Win_x64?type=snapshots", baseDirectory + "/chrome_win.zip");
                        String startPath = baseDirectory;
                        String zipPath = startPath + "/chrome_win.zip";
                        // Empty the existing chrome-win folder before extracting the zip
                        if (Directory.Exists(startPath + "/chrome-win"))
                        {
                            // ExtractToDirectory throws if an extracted file already exists, so
                            // the old contents are deleted first; the chrome-win folder itself is
                            // kept.
                            DirectoryInfo dir = new DirectoryInfo(startPath + "/chrome-win");

                            foreach (FileInfo file in dir.EnumerateFiles())
                            {
                                file.Delete();
                            }

                            foreach (DirectoryInfo subDirectory in dir.EnumerateDirectories())
                            {
                                subDirectory.Delete(true);
                            }
                        }
                        // Extract zip to target folder
                        ZipFile.ExtractToDirectory(zipPath, startPath);
                        if (File.Exists(zipPath))
                        {
                            File.Delete(zipPath);
                        }
                    }
                    // Write the new version to Version.txt
                    StreamWriter sw = File.CreateText(baseDirectory + "/Version.txt");
                    // This is reached only after download and extraction succeed, so any exception
                    // leaves the old number and the next run retries. WriteLine appends a newline,
                    // which the reader strips again.
                    sw.WriteLine(NetChromiumVersion);
                    sw.Close();
                    return;
                }
                // The versions match, so nothing is downloaded.
                sr2.Close();
            }
        }
    }
}
