// Stand-in for the accounting suite's data-service plug-in (outside code that cannot be had here).
// The data store is a folder named by the environment variable DATEV_SDD_DATA, holding one XML
// file per element name that is read (KontaktDetail.xml, TELEFONIE.xml). Without that folder the
// plug-in counts as not installed: Proxy.Instance throws. The filter of a read request is not
// applied.
using System;
using System.IO;
using Datev.Sdd.Data.ClientInterfaces;

namespace Datev.Sdd.Data.ClientPlugIn
{
    public class Proxy : IRequestHelper, IRequestHandler
    {
        public const string DATA_FOLDER_VARIABLE = "DATEV_SDD_DATA";

        private readonly string folder;

        private Proxy(string folder)
        {
            this.folder = folder;
        }

        public static Proxy Instance
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable(DATA_FOLDER_VARIABLE);
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                    throw new InvalidOperationException("The DATEV SDD client plug-in is not installed.");
                return new Proxy(folder);
            }
        }

        public IRequestHelper RequestHelper => this;

        public IRequestHandler RequestHandler => this;

        public Request CreateDataObjectCollectionAccessReadRequest(string elementName, string contractIdentifier, string dataEnvironment, string filter)
        {
            return new Request(elementName, contractIdentifier, dataEnvironment, filter);
        }

        public Response Execute(Request request)
        {
            return new Response(Path.Combine(folder, request.ElementName + ".xml"));
        }
    }
}
