// STAND-IN FOR THE MAIL SERVER (not part of the product): a small SMTP server on loopback that
// takes DongBoDuLieu's error reports where no mail server can be had. EHLO with STARTTLS, TLS
// through SslStream with the certificate made by scripts/setup.sh, AUTH LOGIN and PLAIN (any
// user and password), MAIL FROM, RCPT TO, DATA, RSET, NOOP, QUIT. Each message is written as it
// came, after its envelope lines, to a file in the mail folder.
// Usage: mono SmtpStub.exe <mail folder> <certificate.pfx> [port, 587 when none]
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class SmtpStub
    {
        static string _MailFolder;
        static X509Certificate2 _Certificate;
        static int _Count;

        public static void Main(string[] args)
        {
            _MailFolder = args[0];
            _Certificate = new X509Certificate2(args[1], "");
            int port = args.Length > 2 ? int.Parse(args[2]) : 587;
            Directory.CreateDirectory(_MailFolder);
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SMTP stand-in listening on 127.0.0.1:{0}, mail in {1}", port, Path.GetFullPath(_MailFolder));
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    Stream stream = client.GetStream();
                    StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                    StreamWriter writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
                    bool tls = false;
                    string from = null, to = "";
                    writer.WriteLine("220 localhost ESMTP stand-in");
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string verb = line.Split(' ')[0].ToUpperInvariant();
                        switch (verb)
                        {
                            case "EHLO":
                            case "HELO":
                                writer.WriteLine("250-localhost");
                                writer.WriteLine(tls ? "250-AUTH LOGIN PLAIN" : "250-STARTTLS");
                                writer.WriteLine("250 8BITMIME");
                                break;
                            case "STARTTLS":
                                writer.WriteLine("220 Ready to start TLS");
                                SslStream ssl = new SslStream(stream);
                                // Mono's SmtpClient offers TLS 1.0 only.
                                ssl.AuthenticateAsServer(_Certificate, false, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);
                                stream = ssl;
                                reader = new StreamReader(stream, Encoding.ASCII);
                                writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
                                tls = true;
                                from = null; to = "";
                                break;
                            case "AUTH":
                                string[] parts = line.Split(' ');
                                if (parts.Length > 1 && parts[1].ToUpperInvariant() == "LOGIN")
                                {
                                    writer.WriteLine("334 VXNlcm5hbWU6");
                                    reader.ReadLine();
                                    writer.WriteLine("334 UGFzc3dvcmQ6");
                                    reader.ReadLine();
                                }
                                else if (parts.Length == 2)
                                {
                                    writer.WriteLine("334 ");
                                    reader.ReadLine();
                                }
                                // Any mechanism gets 235, even before STARTTLS, where AUTH was not
                                // offered, whereas an SMTP server replies 504 to a mechanism it
                                // does not support.
                                writer.WriteLine("235 2.7.0 Authentication successful");
                                break;
                            case "MAIL":
                                from = line.Substring(line.IndexOf(':') + 1).Trim();
                                to = "";
                                writer.WriteLine("250 OK");
                                break;
                            case "RCPT":
                                // The stub accepts RCPT before any MAIL, whereas an SMTP server
                                // following the standard replies 503 to a RCPT without a prior
                                // MAIL.
                                to += (to == "" ? "" : ", ") + line.Substring(line.IndexOf(':') + 1).Trim();
                                writer.WriteLine("250 OK");
                                break;
                            case "DATA":
                                if (from == null || to == "") { writer.WriteLine("503 MAIL FROM and RCPT TO first"); break; }
                                writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                                StringBuilder message = new StringBuilder();
                                message.Append("X-Envelope-From: " + from + "\r\nX-Envelope-To: " + to + "\r\n");
                                while ((line = reader.ReadLine()) != null && line != ".")
                                    message.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                                string file = Path.Combine(_MailFolder, string.Format("{0:yyyyMMdd-HHmmss}-{1}.eml", DateTime.Now, Interlocked.Increment(ref _Count)));
                                File.WriteAllText(file, message.ToString());
                                writer.WriteLine("250 OK queued as " + Path.GetFileName(file));
                                from = null; to = "";
                                break;
                            case "RSET":
                                from = null; to = "";
                                writer.WriteLine("250 OK");
                                break;
                            case "NOOP":
                                writer.WriteLine("250 OK");
                                break;
                            case "QUIT":
                                writer.WriteLine("221 Bye");
                                return;
                            default:
                                writer.WriteLine("502 Command not implemented");
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
        }
    }
}
