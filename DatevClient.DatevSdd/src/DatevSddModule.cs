/*
 * Queries the SDD data service through the Proxy singleton for contact records and institution
 * records, and turns the returned XML into model objects. Both public query methods follow the
 * same path. They build a collection read request from an element name, a contract identifier, the
 * data environment and the caller's filter, then execute it and load the response as XML. They
 * then walk the matching elements, handing sub-nodes to the private readers for phone numbers,
 * addresses and emails. A missing response or a response without data is logged as a warning and
 * returns an empty list. The readers take the namespace from the node they receive, so lookups
 * match whatever namespace the response uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Datev.Sdd.Data.ClientInterfaces;
using Datev.Sdd.Data.ClientPlugIn;
using log4net;
using System.Reflection;
using System.Xml.Linq;
using System.Globalization;
using DatevClient.DatevSddModel;

namespace DatevClient.DatevSdd
{
    /// <summary>
    /// Has no per-instance fields; each query fetches the request helper and handler from
    /// Proxy.Instance again, so one instance can serve repeated queries.
    /// </summary>
    public class DatevSddModule
    {
        /// <summary>
        /// Shared by all instances; used only for warnings about empty responses and skipped phone
        /// numbers.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// This element contains contact information
        /// </summary>
        private const string ELEMENT_NAME_ADDRESSEE = "KontaktDetail";

        /// <summary>
        /// The contract identifier between the client and the SDD
        /// </summary>
        private const string CONTRACT_IDENTIFIER_ADDRESSEE = "Datev.Sdd.Contract.Browse.1.2";

        /// <summary>
        /// Element name of the institutions
        /// </summary>
        private const string ELEMENT_NAME_INSTITUTION = "TELEFONIE";

        /// <summary>
        /// We need to specify this contract as well
        /// </summary>
        private const string CONTRACT_IDENTIFIER_INSTITUTION = "Datev.Inst.Contract.1.0";

        /// <summary>
        /// This identifier specifies which DATEV SDD database to use
        /// </summary>
        private const string DATA_ENVIRONMENT = "Datev.DataEnvironment.Default";

        /// <summary>
        /// This is just a test method to examine whether the DLL can be called from this code or not.
        /// </summary>
        public void Test()
        {
            IRequestHelper requestHelper = Proxy.Instance.RequestHelper;
            IRequestHandler requestHandler = Proxy.Instance.RequestHandler;
        }
     
        /// <summary>
        /// This function will return a list of all Addressees and their telephone numbers.
        /// </summary>
        public List<Addressee> QueryAddressees(string filter)
        {
            IRequestHelper requestHelper = Proxy.Instance.RequestHelper;
            IRequestHandler requestHandler = Proxy.Instance.RequestHandler;
            // The filter is passed unchanged into the request, and ELEMENT_NAME_ADDRESSEE names
            // both the requested collection and the elements searched for in the returned XML.
            Request request = requestHelper.CreateDataObjectCollectionAccessReadRequest(ELEMENT_NAME_ADDRESSEE, CONTRACT_IDENTIFIER_ADDRESSEE, DATA_ENVIRONMENT, filter);
            // The using block disposes the response on every exit, including each early return.
            using (Response response = requestHandler.Execute(request))
            {
                // Each failure path returns a fresh empty list, so a caller sees the same result
                // for a failed query as for a query with no matches.
                if (response == null)
                {
                    log.Warn("No response from DATEV SDD.");
                    return new List<Addressee>();
                }
                if (!response.HasData)
                {
                    log.Warn("Response from DATEV SDD has no data.");
                    return new List<Addressee>();
                }
                // XElement.Load reads the whole response into memory before the response is
                // disposed at the end of the using block.
                XElement root = XElement.Load(response.CreateReader());
                if (root == null)
                {
                    log.Warn("Could not query DATEV SDD.");
                    return new List<Addressee>();
                }
                // Element names below are qualified with the root's namespace, because unqualified
                // names would not match namespaced elements.
                XNamespace ns = root.Name.Namespace;
                // Descendants searches at any depth, and only elements whose ID attribute is
                // present and non-empty are kept; the query is lazy and runs inside the foreach.
                var contactsInXml = root.Descendants(ns + ELEMENT_NAME_ADDRESSEE).Where(el => !string.IsNullOrEmpty((string)el.Attribute("ID")));

                var addressees = new List<Addressee>();

                foreach (var contact in contactsInXml)
                {
                    string uniqueId = (string)contact.Attribute("ID");
                    // A contact is expected to have a Kontakt child with a Langname; if either is
                    // absent, the next lines throw on a null reference and the whole query fails.
                    XElement contactDetails = contact.Element(ns + "Kontakt");
                    string longName = (string)contactDetails.Element(ns + "Langname");
                    var telephones = ReadPhonenumbers(contactDetails.Element(ns + "Kommunikationen"));
                    // ID and name are trimmed, and the phone list is handed to the constructor as
                    // read.
                    var addressee = new Addressee(uniqueId.Trim(), longName.Trim(), telephones);

                    // The explicit string cast gives null when Typbezeichnung is missing.
                    addressee.Type = (string)contactDetails.Element(ns + "Typbezeichnung");

                    // With two or more addresses only the flag is set and Address stays unset.
                    // With exactly one, Address is filled and the flag is false. With none, both
                    // stay empty and the flag is false.
                    var addresses = ReadAddresses(contactDetails.Element(ns + "Anschriften"));
                    if (addresses.Count > 1)
                        addressee.MultipleAddresses = true;
                    else 
                    {
                        if (addresses.Count == 1) addressee.Address = addresses[0];
                        addressee.MultipleAddresses = false;
                    }

                    // Emails come from the same Kommunikationen node as the phones, told apart by
                    // a different Medium value, and follow the same one-versus-many rule as
                    // addresses.
                    var emails = ReadEmails(contactDetails.Element(ns + "Kommunikationen"));
                    if (emails.Count > 1)
                        addressee.MultipleEmails = true;
                    else
                    {
                        if (emails.Count == 1) addressee.Email = emails[0];
                        addressee.MultipleEmails = false;
                    }

                    addressees.Add(addressee);
                }

                return addressees;
            }
        }



        /// <summary>
        /// This function will return a list of all Institutions and their telephone numbers.
        /// </summary>
        public List<Institution> QueryInstitutions(string filter)
        {
            IRequestHelper requestHelper = Proxy.Instance.RequestHelper;
            IRequestHandler requestHandler = Proxy.Instance.RequestHandler;
            // Same flow as QueryAddressees, but with the institution element name and the
            // institution contract.
            Request request = requestHelper.CreateDataObjectCollectionAccessReadRequest(ELEMENT_NAME_INSTITUTION, CONTRACT_IDENTIFIER_INSTITUTION, DATA_ENVIRONMENT, filter);
            using (Response response = requestHandler.Execute(request))
            {
                if (response == null)
                {
                    log.Warn("No response from DATEV SDD.");
                    return new List<Institution>();
                }
                if (!response.HasData)
                {
                    log.Warn("Response from DATEV SDD has no data.");
                    return new List<Institution>();
                }
                XElement root = XElement.Load(response.CreateReader());
                if (root == null)
                {
                    log.Warn("Could not query DATEV SDD.");
                    return new List<Institution>();
                }
                XNamespace ns = root.Name.Namespace;
                var institutionsXml = root.Descendants(ns + ELEMENT_NAME_INSTITUTION).Where(el => !string.IsNullOrEmpty((string)el.Attribute("ID")));
                var institutions = new List<Institution>();

                foreach (var institution in institutionsXml)
                {
                    string uniqueId = (string)institution.Attribute("ID");
                    // Unlike contacts, an institution's name is a direct Name child rather than
                    // nested in Kontakt; a missing Name makes Trim throw.
                    string name = (string)institution.Element(ns + "Name");
                    var telephones = ReadPhonenumbers(institution.Element(ns + "Kommunikationen"));
                    var inst = new Institution(uniqueId.Trim(), name.Trim(), telephones);

                    var addresses = ReadAddresses(institution.Element(ns + "Anschriften"));
                    if (addresses.Count > 1)
                        inst.MultipleAddresses = true;
                    else 
                    {
                        if (addresses.Count == 1) inst.Address = addresses[0];
                        inst.MultipleAddresses = false;
                    }

                    var emails = ReadEmails(institution.Element(ns + "Kommunikationen"));
                    if (emails.Count > 1)
                        inst.MultipleEmails = true;
                    else
                    {
                        if (emails.Count == 1) inst.Email = emails[0];
                        inst.MultipleEmails = false;
                    }

                    institutions.Add(inst);
                }

                return institutions;
            }
        }

        /// <summary>
        /// Keeps Kommunikation entries whose Medium parses to 1. The nullable int cast gives null
        /// for a missing Medium, which excludes that entry, but non-numeric Medium text throws a
        /// FormatException.
        /// </summary>
        private List<string> ReadPhonenumbers(XElement startNode)
        {
            var phones = new List<string>();
            if (startNode == null) return phones;

            var nameSpace = startNode.Name.Namespace;
            var comms = startNode.Elements(nameSpace + "Kommunikation").Where(el => (int?)el.Element(nameSpace + "Medium") == 1);
            foreach (var comm in comms)
            {
                var number = (string)comm.Element(nameSpace + "Nummer");
                try
                {
                    // Each number is parsed by Phonenumber and stored in its ToStarfaceNumber
                    // form. Numbers rejected with IllegalPhonenumberException are logged and
                    // skipped, so the list can be shorter than the matching entries; any other
                    // exception propagates.
                    var phoneNumber = new Phonenumber(number);
                    phones.Add(phoneNumber.ToStarfaceNumber());
                }
                catch (Phonenumber.IllegalPhonenumberException)
                {
                    log.Warn(string.Format("{0} is not a phonenumber. Skipping.", number));
                }
               
            }
            return phones;
        }

        /// <summary>
        /// Builds one Address per Anschrift child, in document order; the string casts leave
        /// Street, ZipCode or City null when their element is missing.
        /// </summary>
        private List<Address> ReadAddresses(XElement startNode)
        {
            var addresses = new List<Address>();
            if (startNode == null) return addresses;
            var nameSpace = startNode.Name.Namespace;
            var addrs = startNode.Elements(nameSpace + "Anschrift");
            foreach (var addr in addrs)
            {
                Address a = new Address();
                a.Street = (string)addr.Element(nameSpace + "StrassePostfach");
                a.ZipCode = (string)addr.Element(nameSpace + "PLZ");
                a.City = (string)addr.Element(nameSpace + "Ort");
                try
                {
                    // Nation is read as a region code. It is kept only when it differs from the
                    // current UI language. For example, "DE" on a German system gives "de" ==
                    // "de", so domestic addresses carry no nation. Other nations, such as "AT",
                    // get the upper-cased region display name.
                    RegionInfo region = new RegionInfo((string)addr.Element(nameSpace + "Nation"));
                    if (!region.TwoLetterISORegionName.ToLower().Equals(CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToLower()))
                    {
                        a.Nation = region.DisplayName.ToUpper();
                    }
                }
                catch (Exception) {} 

                addresses.Add(a);
            }
            return addresses;
        }

        /// <summary>
        /// Returns one entry per Finanzamtsbeziehung child, including a null entry when its
        /// Steuernummer element is missing.
        /// </summary>
        private List<string> ReadTaxIds(XElement startNode)
        {
            var taxIds = new List<string>();
            if (startNode == null) return taxIds;
            var nameSpace = startNode.Name.Namespace;
            var refs = startNode.Elements(nameSpace + "Finanzamtsbeziehung");
            foreach (var r in refs)
            {
                taxIds.Add((string)r.Element(nameSpace + "Steuernummer"));
            }
            return taxIds;
        }

        /// <summary>
        /// Keeps Kommunikation entries whose Medium is 2 and takes the address text from their
        /// Nummer element, the same element phones use. Values are not validated, and a missing
        /// Nummer adds a null entry.
        /// </summary>
        private List<string> ReadEmails(XElement startNode)
        {
            var mails = new List<string>();
            if (startNode == null) return mails;

            var nameSpace = startNode.Name.Namespace;
            var comms = startNode.Elements(nameSpace + "Kommunikation").Where(el => (int?)el.Element(nameSpace + "Medium") == 2);
            foreach (var comm in comms)
            {
                mails.Add((string)comm.Element(nameSpace + "Nummer"));
            }
            return mails;
        }

    }
}
