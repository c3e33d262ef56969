/*
 * Defines source tag strings and the shared contact base. Each concrete subclass supplies its own
 * DataSource. A contact's identity is its runtime type plus its DataSource and Id, not its name,
 * address or other details.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace DatevClient.DatevSddModel {
	public class DataSource {
		public static readonly string DATEV_Addressees = "DATEV_Adressaten";
		public static readonly string DATEV_Institutions = "DATEV_Institutionen";
		public static readonly string STARFACE_Contacts = "STARFACE_Kontakte";
		public static readonly string STARFACE_Users = "STARFACE_Benutzer";
	}

	public abstract class DatevContact {
		public readonly string Id;
		public string Name { get; set; }
		public Address Address { get; set; } = null;
		public bool MultipleAddresses { get; set; } = false;
		public string Email { get; set; } = null;
		public bool MultipleEmails { get; set; } = false;
		public readonly List<string> Phonenumbers;

		public abstract string DataSource { get; }

		public DatevContact(string id, string name, List<string> phonenumbers) {
			Id = id;
			Name = name;
			Phonenumbers = phonenumbers;
		}

		/// <summary>
		/// Equal only for the same runtime type, DataSource and Id.
		/// </summary>
		public override bool Equals(object obj) {
			// Checking the exact runtime type first makes the casts below safe. It also keeps an
			// Addressee and an Institution with the same Id unequal.
			if (obj == null || this.GetType() != obj.GetType()) {
				return false;
			}

			return DataSource.Equals(((DatevContact)obj).DataSource) && Id.Equals(((DatevContact)obj).Id);
		}

		public override int GetHashCode() {
			// Equal contacts share DataSource and Id, so summing their hashes keeps hash codes
			// consistent with Equals.
			return DataSource.GetHashCode() + Id.GetHashCode();
		}

		public override string ToString() {
			return new JavaScriptSerializer().Serialize(this);
		}
	}
}
