// Starts the phone system's XML-RPC module stand-in (see XmlRpcModuleServer.cs) until Enter, or
// until it is ended when it has no standard input: StarfaceXmlRpc.exe LOGIN PASSWORD [PORT]
using System;
using System.Linq;

namespace StarfaceXmlRpc
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (var server = new XmlRpcModuleServer(args[0], args[1], args.Length > 2 ? int.Parse(args[2]) : 0))
            {
                server.MethodCalled = method =>
                {
                    Console.WriteLine($"{method}: addressees {Format(server.Addressees)}; institutions {Format(server.Institutions)}");
                };
                Console.WriteLine($"XML-RPC stand-in listening on {server.Host}");
                if (Console.ReadLine() == null)
                    System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }

        private static string Format(System.Collections.Generic.IDictionary<string, string> phonebook)
        {
            return "{" + string.Join(", ", phonebook.Select(e => $"{e.Key}={e.Value}")) + "}";
        }
    }
}
