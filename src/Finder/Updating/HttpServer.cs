/*
 * Serves the extracted update files over HTTP by overriding the GET and POST handlers of the base
 * server class. A GET resolves the requested URL under UpdateArchiveProcessor.folderPath, refuses
 * any path that ends up outside that folder, and then sends plain headers followed by the file's
 * raw bytes.
 */
using Bend.Util;
using System;
using System.IO;

namespace cytelio.Finder.Updating
{
    class HttpServer : Bend.Util.HttpServer
    {
        public HttpServer(int port) : base(port)
        {
        }

        public override void handleGETRequest(HttpProcessor p)
        {
            // Trimming and then re-adding the separator leaves exactly one at the end, so a
            // sibling folder such as "ASU2" cannot pass the prefix check below.
            string basePath = Path.GetFullPath(UpdateArchiveProcessor.folderPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath collapses ".." segments, so a URL like "/../x" is resolved outside the
            // folder before the check runs.
            string filePath = Path.GetFullPath(UpdateArchiveProcessor.folderPath + p.http_url);

            if (!filePath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("The requested file is not part of the update folder.");
            }

            var fileRaw = File.ReadAllBytes(filePath);

            p.outputStream.WriteLine("HTTP/1.0 200 OK");
            p.outputStream.WriteLine("Accept-Ranges: bytes");
            p.outputStream.WriteLine("Content-Type: application/octet-stream");
            p.outputStream.WriteLine("Content-Length: " + fileRaw.Length.ToString());
            p.outputStream.WriteLine("");

            // The headers must be flushed before writing to BaseStream, or buffered header text
            // could land after the file bytes.
            p.outputStream.Flush();

            p.outputStream.BaseStream.Write(fileRaw, 0, fileRaw.Length);
        }

        public override void handlePOSTRequest(HttpProcessor p, StreamReader inputData)
        {
            Console.WriteLine("POST request: {0}", p.http_url);
            string data = inputData.ReadToEnd();

            p.writeSuccess("text/html");
            p.outputStream.WriteLine("<html><body><h1>test server</h1>");
            p.outputStream.WriteLine("<a href=/test>return</a><p>");
            p.outputStream.WriteLine("postbody: <pre>{0}</pre>", data);
        }
    }
}
