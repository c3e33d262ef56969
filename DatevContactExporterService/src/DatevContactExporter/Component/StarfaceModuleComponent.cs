/*
 * Wraps the remote module's XML-RPC methods for two kinds of entries, addressees and institutions,
 * each keyed by a string id that maps to a string value. Every public method decrypts the stored
 * password through the injected encryption service. It then passes host, method name, a parameter
 * struct, login and password to the injected XML-RPC component, which returns the decoded response
 * struct. Reads page through results 1000 at a time with offset and limit, while adds and removes
 * collect their input into batches of 1000 and send each full batch, then the remainder. A
 * response that contains faultString is turned into an XmlRpcException, and fault code 5 is
 * reported as a credentials problem.
 */
using DatevContactExporter.Commons.Api;
using DatevContactExporter.Commons.Api.Model;
using DatevContactExporterService.Exceptions;
using Ninject;
using System.Collections.Generic;
using System.Linq;

namespace DatevContactExporter.Component
{
    internal class StarfaceModuleComponent
    {
        /// <summary>
        /// Joined with a dot in front of every remote method name by the XML-RPC component, so all
        /// calls in this class address the same module instance.
        /// </summary>
        private const string MODULE_INSTANCE_NAME = "DATEV Client";
        /// <summary>
        /// Serves both as the page size for reads and as the batch size for writes, so a single
        /// request never carries more than 1000 entries.
        /// </summary>
        private const int MAX_REQUEST_SIZE = 1000;

        /// <summary>
        /// Ninject fills both properties after construction, so the public methods only work on
        /// instances resolved through the kernel; the getters are private, so nothing outside this
        /// class can read the services back.
        /// </summary>
        [Inject]
        public IEncryptionService encryptionService { private get; set; }
        [Inject]
        public StarfaceModuleXmlRpcComponent xmlRpcComponent { private get; set; }

        /// <summary>
        /// Merges every page into one id-to-value dictionary. Page i asks for offset i*1000 with
        /// limit 1000, so i=2 requests entries 2000 to 2999. Because i runs from 0 to 100, at most
        /// 101 requests are made and at most 101,000 entries are read. The loop stops early when
        /// the server reports success false or hasNext false. An id that appears on two pages
        /// throws from Dictionary.Add.
        /// </summary>
        public IDictionary<string, string> GetAddressees(Configuration config)
        {
            var password = encryptionService.Decrypt(config.StarfacePassword);
            IDictionary<string, string> addressees = new Dictionary<string, string>();

            for (var i = 0; i <= 100; i++)
            {
                IDictionary<string, object> parameter = new Dictionary<string, object>(2);
                parameter.Add("offset", i * MAX_REQUEST_SIZE);
                parameter.Add("limit", MAX_REQUEST_SIZE);

                IDictionary<string, object> response = xmlRpcComponent.CallMethod(config.StarfaceHost, MODULE_INSTANCE_NAME, "getAddressees", parameter, config.StarfaceLogin, password);

                // A fault reply is a struct carrying faultCode and faultString instead of the
                // normal members, so it must be checked before success is read. The (int) cast
                // relies on GetValue decoding an int-tagged faultCode to int.
                if (response.ContainsKey("faultString"))
                {
                    if ((int)response["faultCode"] == 5)
                        throw new XmlRpcException("Access denied. Please check your credentials.");

                    throw new XmlRpcException((string)response["faultString"]);
                }

                // Success false ends paging without an exception and returns whatever was gathered
                // so far, which can be an empty dictionary.
                if (!((bool)response["success"]))
                    break;

                // Each value is cast to string, so a member that decodes to any other type throws
                // InvalidCastException.
                foreach (KeyValuePair<string, object> entry in ((IDictionary<string, object>)response["addressees"]))
                    addressees.Add(entry.Key, (string)entry.Value);

                if (!((bool)response["hasNext"]))
                    break;
            }

            return addressees;
        }

        /// <summary>
        /// Sends the given pairs as XML-RPC structs under the key "addressees". With 2500 input
        /// entries, the loop sends two full batches of 1000 and the final call sends the remaining
        /// 500. Empty input sends no request at all.
        /// </summary>
        public void AddAddressees(Configuration config, IDictionary<string, string> addressees)
        {
            string password = encryptionService.Decrypt(config.StarfacePassword);
            IDictionary<string, object> addresseesToAdd = new Dictionary<string, object>(MAX_REQUEST_SIZE);

            foreach (var entry in addressees)
            {
                addresseesToAdd.Add(entry.Key, entry.Value);

                // The batch is not full yet, so the method keeps collecting before making any
                // call.
                if (addresseesToAdd.Count < MAX_REQUEST_SIZE)
                    continue;

                IDictionary<string, object> parameter = new Dictionary<string, object>(1);
                parameter.Add("addressees", addresseesToAdd);

                IDictionary<string, object> response = xmlRpcComponent.CallMethod(config.StarfaceHost, MODULE_INSTANCE_NAME, "addAddressees", parameter, config.StarfaceLogin, password);

                if (response.ContainsKey("faultString"))
                {
                    if ((int)response["faultCode"] == 5)
                        throw new XmlRpcException("Access denied. Please check your credentials.");

                    throw new XmlRpcException((string)response["faultString"]);
                }

                if (!((bool)response["success"]))
                    break;

                // The batch is cleared only after the server accepted it. Reusing the same
                // dictionary is possible because CallMethod serialises the parameters to XML
                // before it returns.
                addresseesToAdd.Clear();
            }

            // Nothing is left when the input was empty or its count was an exact multiple of 1000;
            // for example, 2000 entries leave the loop as two sent batches.
            if (addresseesToAdd.Count == 0)
                return;

            IDictionary<string, object> parameters = new Dictionary<string, object>(1);
            parameters.Add("addressees", addresseesToAdd);

            // This last call checks only for a fault; the success flag of the reply is not read.
            IDictionary<string, object> remainingResponse = xmlRpcComponent.CallMethod(config.StarfaceHost, MODULE_INSTANCE_NAME, "addAddressees", parameters, config.StarfaceLogin, password);

            if (remainingResponse.ContainsKey("faultString"))
            {
                if ((int)remainingResponse["faultCode"] == 5)
                    throw new XmlRpcException("Access denied. Please check your credentials.");

                throw new XmlRpcException((string)remainingResponse["faultString"]);
            }
        }

        /// <summary>
        /// Batches ids exactly as AddAddressees batches pairs. The ids are held in a
        /// List&lt;object&gt;, so CreateValue encodes them as an XML-RPC array rather than a
        /// struct.
        /// </summary>
        public void RemoveAddressees(Configuration config, IList<string> addressees)
        {
            string password = encryptionService.Decrypt(config.StarfacePassword);
            IList<object> addresseesToRemove = new List<object>(MAX_REQUEST_SIZE);

            foreach (var entry in addressees)
            {
                addresseesToRemove.Add(entry);

                if (addresseesToRemove.Count < MAX_REQUEST_SIZE)
                    continue;

                IDictionary<string, object> parameter = new Dictionary<string, object>(1);
                parameter.Add("addressees", addresseesToRemove);

                IDictionary<string, object> response = xmlRpcComponent.CallMethod(config.StarfaceHost, MODULE_INSTANCE_NAME, "removeAddressees", parameter, config.StarfaceLogin, password);

                if (response.ContainsKey("faultString"))
                {
                    if ((int)response["faultCode"] == 5)
                        throw new XmlRpcException("Access denied. Please check your credentials.");

                    throw new XmlRpcException((string)response["faultString"]);
                }

                if (!((bool)response["success"]))
                    break;

                addresseesToRemove.Clear();
            }

            if (addresseesToRemove.Count == 0)
                return;

            IDictionary<string, object> parameters = new Dictionary<string, object>(1);
            parameters.Add("addressees", addresseesToRemove);

            IDictionary<string, object> remainingResponse = xmlRpcComponent.CallMethod(config.StarfaceHost, MODULE_INSTANCE_NAME, "removeAddressees", parameters, config.StarfaceLogin, password);

            if (remainingResponse.ContainsKey("faultString"))
            {
                if ((int)remainingResponse["faultCode"] == 5)
                    throw new XmlRpcException("Access denied. Please check your credentials.");

                throw new XmlRpcException((string)remainingResponse["faultString"]);
            }
        }

        /// <summary>
        /// Makes one call with an empty struct and returns the deleted count. Only the text before
        /// the first '.' is parsed, so a double reply shown as "1234.0" yields 1234, and an int
        /// reply is parsed unchanged.
        /// </summary>
        public int RemoveAllAddressees(Configuration config)
        {
            string password = encryptionService.Decrypt(config.StarfacePassword);
            IDictionary<string, object> parameter = new Dictionary<string, object>(0);

            IDictionary<string, object> response = xmlRpcComponent.CallMethod(config.StarfaceHost, MODULE_INSTANCE_NAME, "removeAllAddressees", parameter, config.StarfaceLogin, password);

            if (response.ContainsKey("faultString"))
            {
                if ((int)response["faultCode"] == 5)
                    throw new XmlRpcException("Access denied. Please check your credentials.");

                throw new XmlRpcException((string)response["faultString"]);
            }

            return int.Parse(response["deleted"].ToString().Split('.')[0]);
        }

        /// <summary>
        /// Uses the same paging as GetAddressees, with the same cap of 101 pages, and reads the
        /// "institutions" member of each reply.
        /// </summary>
        public IDictionary<string, string> GetInstitutions(Configuration config)
        {
            var password = encryptionService.Decrypt(config.StarfacePassword);
            IDictionary<string, string> institutions = new Dictionary<string, string>();

            for (var i = 0; i <= 100; i++)
            {
                IDictionary<string, object> parameter = new Dictionary<string, object>(2);
                parameter.Add("offset", i * MAX_REQUEST_SIZE);
                parameter.Add("limit", MAX_REQUEST_SIZE);

                IDictionary<string, object> response = xmlRpcComponent.CallMethod(config.StarfaceHost, MODULE_INSTANCE_NAME, "getInstitutions", parameter, config.StarfaceLogin, password);

                if (response.ContainsKey("faultString"))
                {
                    if ((int)response["faultCode"] == 5)
                        throw new XmlRpcException("Access denied. Please check your credentials.");

                    throw new XmlRpcException((string)response["faultString"]);
                }

                if (!((bool)response["success"]))
                    break;

                foreach (KeyValuePair<string, object> entry in ((IDictionary<string, object>)response["institutions"]))
                    institutions.Add(entry.Key, (string)entry.Value);

                if (!((bool)response["hasNext"]))
                    break;
            }

            return institutions;
        }

        /// <summary>
        /// Batches pairs like AddAddressees, but sends them under the "institutions" key to
        /// addInstitutions.
        /// </summary>
        public void AddInstitutions(Configuration config, IDictionary<string, string> institutions)
        {
            string password = encryptionService.Decrypt(config.StarfacePassword);
            IDictionary<string, object> institutionsToAdd = new Dictionary<string, object>(MAX_REQUEST_SIZE);

            foreach (var entry in institutions)
            {
                institutionsToAdd.Add(entry.Key, entry.Value);

                if (institutionsToAdd.Count < MAX_REQUEST_SIZE)
                    continue;

                IDictionary<string, object> parameter = new Dictionary<string, object>(1);
                parameter.Add("institutions", institutionsToAdd);

                IDictionary<string, object> response = xmlRpcComponent.CallMethod(config.StarfaceHost, MODULE_INSTANCE_NAME, "addInstitutions", parameter, config.StarfaceLogin, password);

                if (response.ContainsKey("faultString"))
                {
                    if ((int)response["faultCode"] == 5)
                        throw new XmlRpcException("Access denied. Please check your credentials.");

                    throw new XmlRpcException((string)response["faultString"]);
                }

                if (!((bool)response["success"]))
                    break;

                institutionsToAdd.Clear();
            }

            if (institutionsToAdd.Count == 0)
                return;

            IDictionary<string, object> parameters = new Dictionary<string, object>(1);
            parameters.Add("institutions", institutionsToAdd);

            IDictionary<string, object> remainingResponse = xmlRpcComponent.CallMethod(config.StarfaceHost, MODULE_INSTANCE_NAME, "addInstitutions", parameters, config.StarfaceLogin, password);

            if (remainingResponse.ContainsKey("faultString"))
            {
                if ((int)remainingResponse["faultCode"] == 5)
                    throw new XmlRpcException("Access denied. Please check your credentials.");

                throw new XmlRpcException((string)remainingResponse["faultString"]);
            }
        }

        /// <summary>
        /// Batches ids like RemoveAddressees, but sends them as an array under "institutions".
        /// </summary>
        public void RemoveInstitutions(Configuration config, IList<string> institutions)
        {
            string password = encryptionService.Decrypt(config.StarfacePassword);
            IList<object> institutionsToRemove = new List<object>(MAX_REQUEST_SIZE);

            foreach (var entry in institutions)
            {
                institutionsToRemove.Add(entry);

                if (institutionsToRemove.Count < MAX_REQUEST_SIZE)
                    continue;

                IDictionary<string, object> parameter = new Dictionary<string, object>(1);
                parameter.Add("institutions", institutionsToRemove);

                IDictionary<string, object> response = xmlRpcComponent.CallMethod(config.StarfaceHost, MODULE_INSTANCE_NAME, "removeInstitutions", parameter, config.StarfaceLogin, password);

                if (response.ContainsKey("faultString"))
                {
                    if ((int)response["faultCode"] == 5)
                        throw new XmlRpcException("Access denied. Please check your credentials.");

                    throw new XmlRpcException((string)response["faultString"]);
                }

                if (!((bool)response["success"]))
                    break;

                institutionsToRemove.Clear();
            }

            if (institutionsToRemove.Count == 0)
                return;

            IDictionary<string, object> parameters = new Dictionary<string, object>(1);
            parameters.Add("institutions", institutionsToRemove);

            IDictionary<string, object> remainingResponse = xmlRpcComponent.CallMethod(config.StarfaceHost, MODULE_INSTANCE_NAME, "removeInstitutions", parameters, config.StarfaceLogin, password);

            if (remainingResponse.ContainsKey("faultString"))
            {
                if ((int)remainingResponse["faultCode"] == 5)
                    throw new XmlRpcException("Access denied. Please check your credentials.");

                throw new XmlRpcException((string)remainingResponse["faultString"]);
            }
        }

        /// <summary>
        /// Same single call and count parsing as RemoveAllAddressees, against
        /// removeAllInstitutions.
        /// </summary>
        public int RemoveAllInstitutions(Configuration config)
        {
            string password = encryptionService.Decrypt(config.StarfacePassword);
            IDictionary<string, object> parameter = new Dictionary<string, object>(0);

            IDictionary<string, object> response = xmlRpcComponent.CallMethod(config.StarfaceHost, MODULE_INSTANCE_NAME, "removeAllInstitutions", parameter, config.StarfaceLogin, password);

            if (response.ContainsKey("faultString"))
            {
                if ((int)response["faultCode"] == 5)
                    throw new XmlRpcException("Access denied. Please check your credentials.");

                throw new XmlRpcException((string)response["faultString"]);
            }

            return int.Parse(response["deleted"].ToString().Split('.')[0]);
        }
    }
}
