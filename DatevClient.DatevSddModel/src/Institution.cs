/*
 * A DatevContact variant whose DataSource reports the DATEV institution tag; all other state comes
 * from the base class.
 */
using System.Collections.Generic;

namespace DatevClient.DatevSddModel {
	public class Institution : DatevContact {
		public override string DataSource { get { return DatevSddModel.DataSource.DATEV_Institutions; } }

		public Institution(string id, string name, List<string> phonenumbers) : base(id, name, phonenumbers) {
		}
	}
}
