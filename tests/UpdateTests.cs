/*
 * Builds a small zip in a per-test temp folder and checks that UnzipArchive reads the update.xml
 * versions and unpacks rps/fw.bin into the shared static folderPath. It then starts the HTTP
 * server on a free loopback port and sends raw HTTP/1.0 requests to check GET file serving,
 * refused paths and the POST page. The GET test unpacks an archive first because the server serves
 * from that same folder.
 */
using cytelio.Finder.Updating;
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace cytelio.Tests
{
    // All tests that use UpdateArchiveProcessor.folderPath stay in this one class, so they never run side by side.
    public class UpdateTests : IDisposable
    {
        private const string UpdateXml = "<FwUpdateDefinition><rps><version>1.2.3</version></rps><msx><version>2.0.1</version></msx>"
            + "<fpga><version>3.4</version></fpga><ioboard><version>5.6.7.8</version></ioboard></FwUpdateDefinition>";
        /// <summary>
        /// Because of the CR LF pair and the 0xFF byte, the file only compares equal if it passes
        /// through unzip and HTTP without any text conversion.
        /// </summary>
        private static readonly byte[] Firmware = { 0x00, 0xFF, 0x0D, 0x0A, 0x42 };
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own GUID-named folder,
        /// and Dispose deletes that folder with its contents.
        /// </summary>
        private readonly string workPath = Path.Combine(Path.GetTempPath(), "cytelio-tests-" + Guid.NewGuid());

        public UpdateTests()
        {
            Directory.CreateDirectory(workPath);
        }

        public void Dispose()
        {
            Directory.Delete(workPath, true);
        }

        private string MakeZip(bool withUpdateXml)
        {
            // Create mode opens the file with FileMode.CreateNew, so this helper can run only once
            // per test before update.zip already exists.
            string zipPath = Path.Combine(workPath, "update.zip");
            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                if (withUpdateXml)
                {
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry("update.xml").Open()))
                    {
                        writer.Write(UpdateXml);
                    }
                }
                using (Stream stream = zip.CreateEntry("rps/fw.bin").Open())
                {
                    stream.Write(Firmware, 0, Firmware.Length);
                }
            }
            return zipPath;
        }

        [Fact]
        public void UnzipArchive_ReadsTheVersionsAndUnpacksTheFiles_AlsoOverAnEarlierUpdate()
        {
            string zipPath = MakeZip(true);
            // The second round unpacks over the files the first round left behind, so overwriting
            // an existing fw.bin must succeed.
            for (int i = 0; i < 2; i++)
            {
                UpdateArchiveProcessor processor = new UpdateArchiveProcessor();
                Assert.True(processor.UnzipArchive(zipPath));
                Assert.Equal("1.2.3", processor.RpsUpdateFileVersion);
                Assert.Equal(new Version(2, 0, 1), processor.MsxUpdateFileVersion);
                Assert.Equal(new Version(3, 4), processor.MsxFpgaUpdateFileVersion);
                Assert.Equal(new Version(5, 6, 7, 8), processor.MsxIoxUpdateFileVersion);
                Assert.Equal(Firmware, File.ReadAllBytes(Path.Combine(UpdateArchiveProcessor.folderPath, "rps", "fw.bin")));
            }
        }

        [Fact]
        public void UnzipArchive_FailsForAMissingArchiveOrOneWithoutUpdateXml()
        {
            Assert.False(new UpdateArchiveProcessor().UnzipArchive(Path.Combine(workPath, "missing.zip")));
            // This archive still contains rps/fw.bin, so the false result comes from the missing
            // update.xml alone.
            Assert.False(new UpdateArchiveProcessor().UnzipArchive(MakeZip(false)));
        }

        private static int StartServer()
        {
            // Binding port 0 makes the OS pick a free port, whose number is read back and then
            // released so the server can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            new Thread(new HttpServer(port).listen) { IsBackground = true }.Start();
            return port;
        }

        private static string Request(int port, string request, out byte[] body)
        {
            // Failed connects are retried while the server thread may not be listening yet:
            // attempts 0 to 49 sleep 100 ms each, and the 51st failure escapes the filter and
            // fails the test.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (TcpClient client = new TcpClient("127.0.0.1", port))
                    using (MemoryStream response = new MemoryStream())
                    {
                        Stream stream = client.GetStream();
                        byte[] raw = Encoding.ASCII.GetBytes(request);
                        stream.Write(raw, 0, raw.Length);
                        // This reads until the server closes the connection, which it does after
                        // every response.
                        stream.CopyTo(response);
                        byte[] received = response.ToArray();
                        string text = Encoding.ASCII.GetString(received);
                        // ASCII decoding gives one char per byte, so the index just past the blank
                        // line is also the body's offset in the byte array.
                        int headerEnd = text.IndexOf("\r\n\r\n") + 4;
                        body = new byte[received.Length - headerEnd];
                        Array.Copy(received, headerEnd, body, 0, body.Length);
                        return text.Substring(0, headerEnd);
                    }
                }
                catch (SocketException) when (attempt < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        [Fact]
        public void Get_ServesOnlyFilesOfTheUpdateFolder()
        {
            Assert.True(new UpdateArchiveProcessor().UnzipArchive(MakeZip(true)));
            int port = StartServer();
            byte[] body;

            // The first path uses .. to step out of the served folder toward this test's work
            // folder, and the second names a file the archive lacks; both must give a 404 with an
            // empty body.
            foreach (string path in new[] { "/../" + Path.GetFileName(workPath) + "/update.zip", "/rps/missing.bin" })
            {
                Assert.StartsWith("HTTP/1.0 404", Request(port, "GET " + path + " HTTP/1.0\r\n\r\n", out body));
                Assert.Empty(body);
            }

            string headers = Request(port, "GET /rps/fw.bin HTTP/1.0\r\nHost: localhost\r\n\r\n", out body);
            Assert.StartsWith("HTTP/1.0 200 OK\r\n", headers);
            Assert.Contains("Content-Length: 5\r\n", headers);
            Assert.Equal(Firmware, body);
        }

        [Fact]
        public void Post_AnswersTheTestPageWithTheBody()
        {
            byte[] body;
            // A Content-Length of 7 covers exactly "a=1&b=2", so the whole body reaches
            // handlePOSTRequest.
            string headers = Request(StartServer(), "POST /form HTTP/1.0\r\nContent-Length: 7\r\n\r\na=1&b=2", out body);
            Assert.StartsWith("HTTP/1.0 200 OK\r\nContent-Type: text/html\r\n", headers);
            Assert.Contains("<h1>test server</h1>", Encoding.ASCII.GetString(body));
            Assert.Contains("postbody: <pre>a=1&b=2</pre>", Encoding.ASCII.GetString(body));
        }
    }
}
