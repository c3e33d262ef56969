/*
 * Wraps the DATEV SDD module with an installation check and fetches of all addressees and all
 * institutions, each copied into a new list.
 */
using DatevClient.DatevSdd;
using DatevClient.DatevSddModel;
using Ninject;
using System;
using System.Collections.Generic;

namespace DatevContactExporterService.Component {

    class DatevSddComponent {

        [Inject]
        public DatevSddModule sddModule { private get; set; }

        /// <summary>
        /// Any exception from Test yields false, whatever its cause.
        /// </summary>
        public Boolean IsDatevSddInstalled() {
            try {
                sddModule.Test();
                return true;
            }
            catch (Exception) {
                return false;
            }
        }

        public List<DatevContact> FetchAddressees() {
            return new List<DatevContact>(sddModule.QueryAddressees(""));
        }

        public List<DatevContact> FetchInstitutions() {
            return new List<DatevContact>(sddModule.QueryInstitutions(""));
        }

    }

}
