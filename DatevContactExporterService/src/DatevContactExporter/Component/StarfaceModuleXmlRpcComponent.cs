/*
 * Performs one blocking XML-RPC call over HTTPS for each CallMethod invocation. It builds a
 * methodCall document whose single param is the parameter map, encoded recursively by CreateValue,
 * and posts it to the host's /xml-rpc path. It then parses the reply and turns its value tree back
 * into dictionaries, lists and primitives through GetValue. A new HttpClient is created and
 * disposed for every call. When a user name is given, the URL carries that name together with a
 * hash derived from the name and the password.
 */
using DatevContactExporterService.Exceptions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

namespace DatevContactExporter.Component
{
    internal class StarfaceModuleXmlRpcComponent
    {
        /// <summary>
        /// BASE_URL is used when no user name is given; AUTH_URL adds the string built by
        /// CreateAuthString as a query value.
        /// </summary>
        private const string BASE_URL = "https://{0}/xml-rpc";
        private const string AUTH_URL = "https://{0}/xml-rpc?de.vertico.starface.auth={1}";
        private const string USER_AGENT = "zalladex.com DatevContactExporter";
        /// <summary>
        /// Milliseconds, so each HttpClient is given a 30 second timeout.
        /// </summary>
        private const int TIMEOUT = 30000;

        /// <summary>
        /// Blocks on .Result for both the post and the body read, so timeouts and network errors
        /// surface as AggregateException rather than XmlRpcException. A successful status returns
        /// the decoded top-level struct, and the cast inside CreateResponseMap throws when that
        /// value is not a struct.
        /// </summary>
        public Dictionary<string, object> CallMethod(string host, string instance, string method, IDictionary<string, object> parameters, string userName, string passwd)
        {
            using (HttpClient httpClient = CreateAcceptSelfSignedCertificateClient(true))
            {
                httpClient.DefaultRequestHeaders.Add("User-Agent", USER_AGENT);
                httpClient.DefaultRequestHeaders.Add("Accept", "text/xml");
                httpClient.DefaultRequestHeaders.Add("Cache-Control", "no-cache");
                httpClient.DefaultRequestHeaders.Add("Pragma", "no-cache");
                httpClient.DefaultRequestHeaders.Add("Connection", "keep-alive");

                using (var postResult = httpClient.PostAsync(CreateServerURL(host, userName, passwd), new StringContent(CreateQueryString(instance, method, parameters), Encoding.UTF8, "text/xml")).Result)
                {
                    if (postResult.IsSuccessStatusCode)
                    {
                        string resultContent = postResult.Content.ReadAsStringAsync().Result;

                        XmlDocument xmlResponse = new XmlDocument();
                        xmlResponse.LoadXml(resultContent);

                        return CreateResponseMap(xmlResponse);
                    }
                }
            }

            // Reached only when the HTTP status is not a success code, because every successful
            // path returns inside the using blocks.
            throw new XmlRpcException();
        }

        #region Create Response

        /// <summary>
        /// ChildNodes[1] expects the XML declaration as the first node and methodResponse as the
        /// second. Whitespace between elements does not count, because XmlDocument drops it by
        /// default. For a fault, the child of resultNode is the value itself. For a normal reply
        /// the path is params/param/value, which is why one more FirstChild is taken.
        /// </summary>
        private Dictionary<string, object> CreateResponseMap(XmlDocument response)
        {
            XmlNode resultNode = response.ChildNodes[1].FirstChild;
            XmlNode resultNodeChild = resultNode.FirstChild;

            return (Dictionary<string, object>)GetValue("fault".Equals(resultNode.Name) ? resultNodeChild : resultNodeChild.FirstChild);
        }

        /// <summary>
        /// Anything that is not an XmlNode comes back unchanged. A node must be named value, and
        /// its first child's tag picks the decoding. Untyped text such as
        /// &lt;value&gt;abc&lt;/value&gt; has a first child named "#text", so it falls to the
        /// default case and returns "abc". An empty &lt;value/&gt; has no first child and throws
        /// NullReferenceException.
        /// </summary>
        private object GetValue(object obj)
        {
            if (obj is XmlNode)
            {
                XmlNode node = (XmlNode)obj;

                if (!"value".Equals(node.Name))
                    throw new Exception(node.Name);

                XmlNode nodeChild = node.FirstChild;

                switch (nodeChild.Name)
                {
                    case "boolean":
                        // Only the exact text "1" counts as true; "0", "true" or anything else
                        // decodes to false.
                        return "1".Equals(nodeChild.InnerText);
                    case "int":
                        return int.Parse(nodeChild.InnerText);
                    case "double":
                        // InvariantCulture makes "1.5" parse as one and a half regardless of the
                        // machine's culture settings.
                        return double.Parse(nodeChild.InnerText, CultureInfo.InvariantCulture);
                    case "dateTime.iso8601":
                        // RoundtripKind keeps a trailing Z or an explicit offset in the resulting
                        // DateTime's Kind instead of converting the value to local time.
                        return DateTime.Parse(nodeChild.InnerText, null, DateTimeStyles.RoundtripKind);
                    case "array":
                        {
                            if (!"data".Equals(nodeChild.FirstChild.Name))
                                throw new Exception();

                            XmlNode arrayDataNode = nodeChild.FirstChild;

                            IList<object> result = new List<object>(arrayDataNode.ChildNodes.Count);

                            foreach (XmlNode d in arrayDataNode.ChildNodes)
                            {
                                result.Add(GetValue(d));
                            }

                            return result;
                        }
                    case "struct":
                        {
                            XmlNode structNode = nodeChild;

                            IDictionary<string, object> result = new Dictionary<string, object>(structNode.ChildNodes.Count);

                            foreach (XmlNode d in structNode.ChildNodes)
                            {
                                if (!"member".Equals(d.Name))
                                    throw new Exception();

                                // The member name is taken from its first child's text and the
                                // value from its second child, so a struct with a repeated name
                                // throws from Dictionary.Add.
                                result.Add(d.ChildNodes[0].InnerText, GetValue(d.ChildNodes[1]));
                            }

                            return result;
                        }
                    default:
                        // Covers string and every tag not handled above, returning the raw inner
                        // text.
                        return nodeChild.InnerText;
                }
            }

            return obj;
        }

        #endregion

        #region Create Query

        private string CreateQueryString(string instance, string method, IDictionary<string, object> parameters)
        {
            return CreateQuery(instance, method, parameters).OuterXml;
        }

        /// <summary>
        /// Produces methodCall, then methodName as "instance.method", then params/param/value. The
        /// whole parameter map becomes a single struct parameter, not one param per entry.
        /// </summary>
        private XmlDocument CreateQuery(string instance, string method, IDictionary<string, object> parameters)
        {
            XmlDocument request = new XmlDocument();
            XmlNode callNode = request.AppendChild(request.CreateElement("methodCall"));

            callNode.AppendChild(request.CreateElement("methodName")).InnerText = CreateMethodName(instance, method);

            callNode.AppendChild(request.CreateElement("params")).AppendChild(request.CreateElement("param")).AppendChild(CreateValue(request, parameters));

            return request;
        }

        /// <summary>
        /// The type tests run in order, and anything that matches none of them is cast to string. A
        /// long, for example, therefore throws InvalidCastException. List&lt;object&gt; matches
        /// IList and Dictionary&lt;string, object&gt; matches IDictionary, which is how the
        /// component's arrays and structs are produced.
        /// </summary>
        private XmlNode CreateValue(XmlDocument doc, object obj)
        {
            XmlNode valueNode = doc.CreateElement("value");

            if (obj is bool)
            {
                valueNode.AppendChild(doc.CreateElement("boolean")).InnerText = ((bool)obj) ? "1" : "0";
            }
            else if (obj is int)
            {
                valueNode.AppendChild(doc.CreateElement("int")).InnerText = ((int)obj).ToString();
            }
            else if (obj is double)
            {
                valueNode.AppendChild(doc.CreateElement("double")).InnerText = ((double)obj).ToString(CultureInfo.InvariantCulture);
            }
            else if (obj is DateTime)
            {
                DateTime date = (DateTime)obj;
                // The "s" pattern gives the local date and time without fractions, and "zzz"
                // appends the local offset in a form like +01:00.
                valueNode.AppendChild(doc.CreateElement("dateTime.iso8601")).InnerText = date.ToString("s") + date.ToString("zzz");
            }
            else if (obj is IList)
            {
                IList list = (IList)obj;
                XmlNode arrayDataNode = valueNode.AppendChild(doc.CreateElement("array")).AppendChild(doc.CreateElement("data"));

                foreach (object e in list)
                {
                    arrayDataNode.AppendChild(CreateValue(doc, e));
                }
            }
            else if (obj is IDictionary)
            {
                IDictionary map = (IDictionary)obj;
                XmlNode structNode = valueNode.AppendChild(doc.CreateElement("struct"));

                // Each key is cast to string, so a dictionary with non-string keys throws here.
                foreach (string key in map.Keys)
                {
                    XmlNode memberNode = structNode.AppendChild(doc.CreateElement("member"));

                    memberNode.AppendChild(doc.CreateElement("name")).InnerText = key;
                    memberNode.AppendChild(CreateValue(doc, map[key]));
                }
            }
            else
            {
                valueNode.AppendChild(doc.CreateElement("string")).InnerText = (string)obj;
            }

            return valueNode;
        }

        private string CreateMethodName(string instance, string method)
        {
            return string.Format("{0}.{1}", instance, method);
        }

        #endregion

        #region Url

        /// <summary>
        /// A null or empty user name gives the plain URL; the password is then ignored.
        /// </summary>
        private string CreateServerURL(string host, string userName, string passwd)
        {
            if (string.IsNullOrEmpty(userName))
                return string.Format(BASE_URL, host);

            return string.Format(AUTH_URL, host, CreateAuthString(userName, passwd));
        }

        private string CreateAuthString(string userName, string passwd)
        {
            // Produces "user:" followed by the lowercase SHA-512 hex of "user*" plus the lowercase
            // SHA-512 hex of the password. A null password makes the inner hash null, so ToLower
            // throws NullReferenceException.
            return string.Format("{0}:{1}", userName, CreateSha512Hash(string.Format("{0}*{1}", userName, CreateSha512Hash(passwd).ToLower()).ToLower()));
        }

        #endregion

        /// <summary>
        /// Sets the process-wide ServicePointManager protocol and certificate callback on every
        /// call, so these settings also apply to any other HTTP traffic in the process. The
        /// allowAllHosts flag is captured by the callback.
        /// </summary>
        private HttpClient CreateAcceptSelfSignedCertificateClient(bool allowAllHosts)
        {
            HttpClient httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromMilliseconds(TIMEOUT);

            ServicePointManager.SecurityProtocol = (SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12);

            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, sslPolicyErrors) =>
            {
                switch (sslPolicyErrors)
                {
                    case SslPolicyErrors.None:
                        return true;

                    case SslPolicyErrors.RemoteCertificateNameMismatch:
                    case SslPolicyErrors.RemoteCertificateNameMismatch | SslPolicyErrors.RemoteCertificateChainErrors:
                        return allowAllHosts;

                    case SslPolicyErrors.RemoteCertificateChainErrors:
                        return true;

                    case SslPolicyErrors.RemoteCertificateNotAvailable:
                        return false;

                    default:
                        return false;
                }
            };

            return httpClient;
        }

        /// <summary>
        /// Returns null for null input; otherwise returns the 128-character lowercase hex form of
        /// the SHA-512 hash of the input's UTF-8 bytes.
        /// </summary>
        private string CreateSha512Hash(string input)
        {
            if (input == null)
                return null;

            StringBuilder sb = new StringBuilder();

            using (SHA512 hash = SHA512.Create())
            {
                byte[] result = hash.ComputeHash(Encoding.UTF8.GetBytes(input));
                
                foreach (byte b in result)
                {
                    sb.Append(b.ToString("x2"));
                }
            }

            return sb.ToString();
        }
    }
}
