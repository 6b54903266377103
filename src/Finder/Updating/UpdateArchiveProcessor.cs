/*
 * Unpacks an update zip into a fixed temp folder and reads the firmware versions listed in its
 * update.xml. UnzipArchive empties any earlier extraction, recreates the folder, extracts the
 * archive and then fills the four version properties, which HttpServer's file root depends on.
 * Every exception is swallowed and reported as false, so a version property set before a failure
 * keeps its new value.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Xml;

namespace cytelio.Finder.Updating
{
    class UpdateArchiveProcessor
    {
        /// <summary>
        /// GetTempPath ends with a separator, so this names a folder "ASU" directly under the temp
        /// folder.
        /// </summary>
        public static readonly string folderPath = Path.GetTempPath() + "ASU";
        public string RpsUpdateFileVersion { get; private set; } = "";
        public Version MsxUpdateFileVersion { get; private set; } = new Version();
        public Version MsxFpgaUpdateFileVersion { get; private set;  } = new Version();
        public Version MsxIoxUpdateFileVersion { get; private set; } = new Version();

        public bool UnzipArchive(string path)
        {
            try
            {
                // Old files must go because ExtractToDirectory without an overwrite flag throws
                // when a target file already exists; empty subfolders left behind do no harm.
                if (Directory.Exists(folderPath))
                {
                    CleanUp();
                }

                Directory.CreateDirectory(folderPath);

                // A missing archive still returns false after the folder has been emptied.
                if (File.Exists(path))
                {
                    ZipFile.ExtractToDirectory(path, folderPath);
                    GetFirmwareVersion();
                    return true;
                }
            }
            catch (Exception)
            { }
            return false;
        }

        private void CleanUp()
        {
            DirectoryInfo root = new DirectoryInfo(folderPath);
            SetAtrributesToNormal(root);
            DeleteAllFolderContents(root);
        }

        /// <summary>
        /// Only files are deleted; the directory tree itself stays in place.
        /// </summary>
        private void DeleteAllFolderContents(DirectoryInfo dirInfo)
        {
            foreach (FileInfo fi in dirInfo.GetFiles())
            {
                fi.Delete();
            }

            foreach (DirectoryInfo di in dirInfo.GetDirectories())
            {
                DeleteAllFolderContents(di);
            }
        }

        /// <summary>
        /// File and folder attributes that are not normal cannot be deleted.
        /// </summary>
        /// <param name="dirInfo"></param>
        private void SetAtrributesToNormal(DirectoryInfo dirInfo)
        {
            foreach (DirectoryInfo subDirInfo in dirInfo.GetDirectories())
            {
                SetAtrributesToNormal(subDirInfo);
                subDirInfo.Attributes = FileAttributes.Normal;
            }
            foreach (FileInfo fileInfo in dirInfo.GetFiles())
            {
                fileInfo.Attributes = FileAttributes.Normal;
            }

            dirInfo.Attributes = FileAttributes.Normal;
        }

        /// <summary>
        /// Version needs at least "major.minor", such as "1.2"; a bare "3" or a missing node
        /// throws, and UnzipArchive catches that. The rps version is kept as a raw string, so it
        /// needs no such format.
        /// </summary>
        private void GetFirmwareVersion()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(folderPath + "\\update.xml");

            RpsUpdateFileVersion = doc.SelectSingleNode("/FwUpdateDefinition/rps/version").InnerText;
            MsxUpdateFileVersion = new Version(doc.SelectSingleNode("/FwUpdateDefinition/msx/version").InnerText);
            MsxFpgaUpdateFileVersion = new Version(doc.SelectSingleNode("/FwUpdateDefinition/fpga/version").InnerText);
            MsxIoxUpdateFileVersion = new Version(doc.SelectSingleNode("/FwUpdateDefinition/ioboard/version").InnerText);
        }
    }
}
