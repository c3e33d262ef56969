/*
 * Plain mutable postal address data attached to a contact record.
 */
namespace DatevClient.DatevSddModel {
	public class Address {
		public string Street { get; set; }
		public string ZipCode { get; set; }
		public string City { get; set; }
		public string Nation { get; set; }
	}
}
