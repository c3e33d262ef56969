/*
 * Phonebook names used to choose sync branches and in log messages.
 */
using System;

namespace DatevContactExporterService.Model {
	class Phonebook {

		public const String ADDRESSEES = "addressees";
		public const String INSTITUTIONS = "institutions";

	}

}
