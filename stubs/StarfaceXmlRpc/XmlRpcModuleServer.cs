// Stand-in for the phone system's XML-RPC contact module (a server that cannot be had here): a
// small HTTPS server on 127.0.0.1 that keeps the addressee and institution phonebooks
// (number -> name) in memory and answers the eight methods the exporter calls. A request whose
// auth parameter does not fit the login and password it was started with gets faultCode 5.
// Its self-signed certificate is made at start. Mono's HttpClient does not ask
// ServicePointManager's validation callback, so the certificate is also put into Mono's per-user
// trust store while the server runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Security;
using System.Threading;
using System.Xml;
using Mono.Security.X509.Extensions;

namespace StarfaceXmlRpc
{
    public class XmlRpcModuleServer : IDisposable
    {
        private const string HOST = "127.0.0.1";
        /// <summary>OpenSSL subject-name hash of CN=127.0.0.1, the name Mono's trust store looks up.</summary>
        private const string TRUST_FILE_NAME = "88d0bdcb.0";
        private const string AUTH_PARAMETER = "de.vertico.starface.auth=";

        private readonly string login;
        private readonly string password;
        private readonly TcpListener listener;
        private readonly X509Certificate2 certificate;
        private readonly string trustFile;
        private readonly object lockObj = new object();

        public readonly SortedDictionary<string, string> Addressees = new SortedDictionary<string, string>();
        public readonly SortedDictionary<string, string> Institutions = new SortedDictionary<string, string>();

        /// <summary>Called after each answered method with its name, for a log.</summary>
        public Action<string> MethodCalled;

        public XmlRpcModuleServer(string login, string password, int port = 0)
        {
            this.login = login;
            this.password = password;
            byte[] rawCertificate;
            do certificate = CreateCertificate(out rawCertificate);
            while (!HasUsableKey(certificate));
            string trustFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust");
            Directory.CreateDirectory(trustFolder);
            trustFile = Path.Combine(trustFolder, TRUST_FILE_NAME);
            File.WriteAllText(trustFile, "-----BEGIN CERTIFICATE-----\n"
                + Convert.ToBase64String(rawCertificate, Base64FormattingOptions.InsertLineBreaks)
                + "\n-----END CERTIFICATE-----\n");
            listener = new TcpListener(IPAddress.Parse(HOST), port);
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>The value for the exporter's StarfaceHost setting.</summary>
        public string Host => $"{HOST}:{Port}";

        public void Dispose()
        {
            listener.Stop();
            File.Delete(trustFile);
        }

        private static X509Certificate2 CreateCertificate(out byte[] raw)
        {
            var rsa = new RSACryptoServiceProvider(2048);
            var builder = new Mono.Security.X509.X509CertificateBuilder(3)
            {
                SerialNumber = Guid.NewGuid().ToByteArray(),
                IssuerName = "CN=" + HOST,
                SubjectName = "CN=" + HOST,
                NotBefore = DateTime.UtcNow.AddDays(-1),
                NotAfter = DateTime.UtcNow.AddYears(1),
                SubjectPublicKey = rsa,
                Hash = "SHA256"
            };
            builder.Extensions.Add(new SubjectAltNameExtension(null, new[] { HOST }, new[] { HOST }, null));
            builder.Extensions.Add(new BasicConstraintsExtension { CertificateAuthority = true });
            raw = builder.Sign(rsa);
            var pkcs12 = new Mono.Security.X509.PKCS12 { Password = "stand-in" };
            pkcs12.AddCertificate(new Mono.Security.X509.X509Certificate(raw));
            pkcs12.AddPkcs8ShroudedKeyBag(rsa);
            return new X509Certificate2(pkcs12.GetBytes(), "stand-in");
        }

        /// <summary>
        /// Mono now and then reads a made certificate back with a private key that it cannot use,
        /// and every handshake with it fails; such a certificate is made anew.
        /// </summary>
        private static bool HasUsableKey(X509Certificate2 certificate)
        {
            try
            {
                return certificate.PrivateKey != null;
            }
            catch (NullReferenceException)
            {
                return false;
            }
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var ssl = new SslStream(client.GetStream()))
            {
                try
                {
                    ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    string requestLine = ReadLine(ssl);
                    int length = 0;
                    string line;
                    // Only a Content-Length body is read. A body sent with chunked transfer
                    // coding, which HTTP/1.1 allows, leaves length at 0 and the body empty in this
                    // stub.
                    while ((line = ReadLine(ssl)) != "")
                    {
                        if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                            length = int.Parse(line.Substring(15).Trim());
                    }
                    byte[] body = new byte[length];
                    for (int read = 0; read < length;)
                        read += ssl.Read(body, read, length - read);

                    byte[] answer = Encoding.UTF8.GetBytes(Answer(requestLine, Encoding.UTF8.GetString(body)));
                    // Each connection gets exactly one answer and is then closed with Connection:
                    // close, whereas HTTP/1.1 otherwise keeps a connection open for further
                    // requests.
                    byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/xml\r\nContent-Length: "
                        + answer.Length + "\r\nConnection: close\r\n\r\n");
                    ssl.Write(header, 0, header.Length);
                    ssl.Write(answer, 0, answer.Length);
                    ssl.Flush();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("XML-RPC stand-in: " + e.Message);
                }
            }
        }

        private static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
            {
                if (b != '\r') line.Append((char)b);
            }
            return line.ToString();
        }

        private string Answer(string requestLine, string body)
        {
            var request = new XmlDocument();
            request.LoadXml(body);
            string methodName = request.SelectSingleNode("/methodCall/methodName").InnerText;
            XmlNode valueNode = request.SelectSingleNode("/methodCall/params/param/value");
            var parameters = valueNode == null ? new Dictionary<string, object>() : (Dictionary<string, object>)ReadValue(valueNode);

            if (!IsAuthorized(requestLine))
                return Fault(5, "Access denied");

            string method = methodName.Substring(methodName.LastIndexOf('.') + 1);
            Dictionary<string, object> result;
            lock (lockObj)
            {
                switch (method)
                {
                    case "getAddressees": result = Get(Addressees, "addressees", parameters); break;
                    case "getInstitutions": result = Get(Institutions, "institutions", parameters); break;
                    case "addAddressees": result = Add(Addressees, "addressees", parameters); break;
                    case "addInstitutions": result = Add(Institutions, "institutions", parameters); break;
                    case "removeAddressees": result = Remove(Addressees, "addressees", parameters); break;
                    case "removeInstitutions": result = Remove(Institutions, "institutions", parameters); break;
                    case "removeAllAddressees": result = RemoveAll(Addressees); break;
                    case "removeAllInstitutions": result = RemoveAll(Institutions); break;
                    default: return Fault(1, $"No such method {methodName}");
                }
            }
            MethodCalled?.Invoke(method);
            return "<?xml version=\"1.0\"?><methodResponse><params><param>" + WriteValue(result) + "</param></params></methodResponse>";
        }

        private bool IsAuthorized(string requestLine)
        {
            int start = requestLine.IndexOf(AUTH_PARAMETER, StringComparison.Ordinal);
            if (start < 0) return false;
            string auth = Uri.UnescapeDataString(requestLine.Substring(start + AUTH_PARAMETER.Length).Split(' ', '&')[0]);
            return auth == $"{login}:{Sha512(login + "*" + Sha512(password))}";
        }

        private static string Sha512(string input)
        {
            using (var sha = SHA512.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
        }

        private static Dictionary<string, object> Get(SortedDictionary<string, string> phonebook, string name, Dictionary<string, object> parameters)
        {
            int offset = (int)parameters["offset"];
            int limit = (int)parameters["limit"];
            var page = phonebook.Skip(offset).Take(limit).ToDictionary(e => e.Key, e => (object)e.Value);
            return new Dictionary<string, object>
            {
                { "success", true },
                { name, page },
                { "hasNext", offset + limit < phonebook.Count }
            };
        }

        private static Dictionary<string, object> Add(SortedDictionary<string, string> phonebook, string name, Dictionary<string, object> parameters)
        {
            foreach (var entry in (Dictionary<string, object>)parameters[name])
                phonebook[entry.Key] = (string)entry.Value;
            return new Dictionary<string, object> { { "success", true } };
        }

        private static Dictionary<string, object> Remove(SortedDictionary<string, string> phonebook, string name, Dictionary<string, object> parameters)
        {
            foreach (var number in (List<object>)parameters[name])
                phonebook.Remove((string)number);
            return new Dictionary<string, object> { { "success", true } };
        }

        private static Dictionary<string, object> RemoveAll(SortedDictionary<string, string> phonebook)
        {
            int deleted = phonebook.Count;
            phonebook.Clear();
            return new Dictionary<string, object> { { "success", true }, { "deleted", deleted } };
        }

        private static string Fault(int code, string message)
        {
            var fault = new Dictionary<string, object> { { "faultCode", code }, { "faultString", message } };
            return "<?xml version=\"1.0\"?><methodResponse><fault>" + WriteValue(fault) + "</fault></methodResponse>";
        }

        /// <summary>
        /// Of the XML-RPC value types only int, i4, boolean, array and struct are parsed. double,
        /// dateTime.iso8601 and base64 values are kept as their raw text instead of being decoded
        /// as the standard defines.
        /// </summary>
        private static object ReadValue(XmlNode value)
        {
            XmlNode typed = value.FirstChild;
            if (typed == null || typed is XmlText) return value.InnerText;
            switch (typed.Name)
            {
                case "int":
                case "i4":
                    return int.Parse(typed.InnerText);
                case "boolean":
                    return typed.InnerText == "1";
                case "array":
                    return typed.SelectNodes("data/value").Cast<XmlNode>().Select(ReadValue).ToList();
                case "struct":
                    return typed.SelectNodes("member").Cast<XmlNode>()
                        .ToDictionary(m => m.SelectSingleNode("name").InnerText, m => ReadValue(m.SelectSingleNode("value")));
                default:
                    return typed.InnerText;
            }
        }

        /// <summary>
        /// Writes only boolean, int, struct and string values, fewer types than XML-RPC defines.
        /// The answers of the eight methods and the faults use no others.
        /// </summary>
        private static string WriteValue(object value)
        {
            switch (value)
            {
                case bool b:
                    return $"<value><boolean>{(b ? 1 : 0)}</boolean></value>";
                case int i:
                    return $"<value><int>{i}</int></value>";
                case Dictionary<string, object> map:
                    return "<value><struct>" + string.Concat(map.Select(m => $"<member><name>{SecurityElement.Escape(m.Key)}</name>{WriteValue(m.Value)}</member>")) + "</struct></value>";
                default:
                    return $"<value><string>{SecurityElement.Escape((string)value)}</string></value>";
            }
        }
    }
}
