/*
 * Fixed numeric codes for communication channel kinds; the numbering skips 4.
 */
namespace DatevClient.DatevSddModel {
	public enum CommunicationMedia {
		PHONE = 1,
		E_MAIL = 2,
		WEB = 3,
		FAX = 5,
		OTHER = 6
	};
}
