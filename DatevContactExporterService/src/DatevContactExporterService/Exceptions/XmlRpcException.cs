/*
 * Exception type that SyncComponent logs as a warning instead of an error.
 */
using System;

namespace DatevContactExporterService.Exceptions {
    class XmlRpcException : Exception {

        public XmlRpcException() {}

        public XmlRpcException(string msg) : base(msg) {}

    }

}
