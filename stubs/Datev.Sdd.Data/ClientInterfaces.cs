// Stand-in for the accounting suite's data-service client interfaces (outside code that cannot be
// had here). Only the members that DatevClient.DatevSdd calls; see Proxy.cs for how data is found.
using System;
using System.IO;
using System.Xml;

namespace Datev.Sdd.Data.ClientInterfaces
{
    public class Request
    {
        public Request(string elementName, string contractIdentifier, string dataEnvironment, string filter)
        {
            ElementName = elementName;
            ContractIdentifier = contractIdentifier;
            DataEnvironment = dataEnvironment;
            Filter = filter;
        }

        public string ElementName { get; }
        public string ContractIdentifier { get; }
        public string DataEnvironment { get; }
        public string Filter { get; }
    }

    public class Response : IDisposable
    {
        private readonly string file;
        private XmlReader reader;

        public Response(string file)
        {
            this.file = file;
        }

        public bool HasData => file != null && File.Exists(file) && new FileInfo(file).Length > 0;

        public XmlReader CreateReader()
        {
            if (!HasData) throw new InvalidOperationException("The response has no data.");
            reader?.Dispose();
            reader = XmlReader.Create(file);
            return reader;
        }

        public void Dispose()
        {
            reader?.Dispose();
            reader = null;
        }
    }

    public interface IRequestHelper
    {
        Request CreateDataObjectCollectionAccessReadRequest(string elementName, string contractIdentifier, string dataEnvironment, string filter);
    }

    public interface IRequestHandler
    {
        Response Execute(Request request);
    }
}
