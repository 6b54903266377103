// Stand-in for the outside HTTP server library (Bend.Util) that the update server derives from.
// Written from its callers only: a small HTTP/1.0 server with the members they use.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Bend.Util
{
    public class HttpProcessor
    {
        public string http_url;
        public StreamWriter outputStream;

        private readonly TcpClient socket;
        private readonly HttpServer srv;

        public HttpProcessor(TcpClient socket, HttpServer srv)
        {
            this.socket = socket;
            this.srv = srv;
        }

        public void process()
        {
            Stream stream = socket.GetStream();
            outputStream = new StreamWriter(stream) { NewLine = "\r\n" };
            try
            {
                try
                {
                    string[] request = readLine(stream).Split(' ');
                    http_url = request[1];
                    int contentLength = 0;
                    string header;
                    // Only Content-Length is kept, and every other header line is read and
                    // dropped; Bend.Util instead stores each header in its httpHeaders table.
                    while ((header = readLine(stream)) != "")
                    {
                        if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        {
                            contentLength = int.Parse(header.Substring(15).Trim());
                        }
                    }

                    if (request[0] == "POST")
                    {
                        // The body size is taken from Content-Length with no upper bound in this
                        // stub, whereas Bend.Util rejects POST bodies larger than its
                        // MAX_POST_SIZE.
                        byte[] body = new byte[contentLength];
                        for (int read = 0, n; read < contentLength; read += n)
                        {
                            if ((n = stream.Read(body, read, contentLength - read)) == 0)
                            {
                                throw new EndOfStreamException();
                            }
                        }
                        srv.handlePOSTRequest(this, new StreamReader(new MemoryStream(body)));
                    }
                    else
                    {
                        srv.handleGETRequest(this);
                    }
                }
                catch (Exception)
                {
                    outputStream.WriteLine("HTTP/1.0 404 File not found");
                    outputStream.WriteLine("Connection: close");
                    outputStream.WriteLine("");
                }
                outputStream.Flush();
            }
            catch (IOException)
            {
                // The client has gone; there is no one left to answer.
            }
            socket.Close();
        }

        private static string readLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            int c;
            while ((c = stream.ReadByte()) != '\n')
            {
                if (c == -1)
                {
                    throw new EndOfStreamException();
                }
                if (c != '\r')
                {
                    line.Append((char)c);
                }
            }
            return line.ToString();
        }

        public void writeSuccess(string contentType)
        {
            outputStream.WriteLine("HTTP/1.0 200 OK");
            outputStream.WriteLine("Content-Type: " + contentType);
            outputStream.WriteLine("Connection: close");
            outputStream.WriteLine("");
        }
    }

    public abstract class HttpServer
    {
        private readonly int port;

        public HttpServer(int port)
        {
            this.port = port;
        }

        public void listen()
        {
            TcpListener listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            while (true)
            {
                HttpProcessor processor = new HttpProcessor(listener.AcceptTcpClient(), this);
                new Thread(processor.process).Start();
            }
        }

        public abstract void handleGETRequest(HttpProcessor p);
        public abstract void handlePOSTRequest(HttpProcessor p, StreamReader inputData);
    }
}
