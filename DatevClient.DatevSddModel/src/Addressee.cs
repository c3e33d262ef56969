/*
 * A DatevContact variant that reports the DATEV addressee source tag and has an optional Type
 * string, which defaults to null.
 */
using System;
using System.Collections.Generic;

namespace DatevClient.DatevSddModel {
	public class Addressee : DatevContact {
		public override string DataSource { get { return DatevSddModel.DataSource.DATEV_Addressees; } }
		public string Type { get; set; } = null;

		public Addressee(string id, string name, List<string> phonenumbers) : base(id, name, phonenumbers) {
		}
	}
}
