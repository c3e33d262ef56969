/*
 * Flattens DATEV contacts into a map from phone number to contact name, with one entry per number.
 */
using DatevClient.DatevSddModel;
using System.Collections.Generic;

namespace DatevContactExporterService.Component {

    class ConverterComponent {

        public IDictionary<string, string> Convert(List<DatevContact> contacts) {
            IDictionary<string, string> result = new Dictionary<string, string>();
            foreach (DatevContact contact in contacts) {
                foreach (string phonenumber in contact.Phonenumbers) {
                    // When two contacts share a number, the later contact's name overwrites the
                    // earlier one.
                    result[phonenumber] = contact.Name;
                }
            }

            return result;
        }

    }

}
