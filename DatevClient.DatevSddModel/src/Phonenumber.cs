/*
 * Normalizes raw phone input at construction into digits that include the country code but no
 * prefix, then renders that one stored form in several dial formats. Invalid input throws the
 * nested IllegalPhonenumberException, and "0" marks an anonymous number.
 */
using System;
using System.Text.RegularExpressions;

namespace DatevClient.DatevSddModel {
	public class Phonenumber {

		private const string DEFAULT_COUNTRYCODE = "49";
		private const string FILTER_REGEX = "[^0-9]";

		private readonly string countryCode;
		private readonly string number;

		public Phonenumber(string number) {
			this.countryCode = DEFAULT_COUNTRYCODE;
			this.number = ValidatePhonenumber(number);
		}

		public Phonenumber(string number, string countryCode) {
			this.countryCode = countryCode;
			this.number = ValidatePhonenumber(number);
		}

		/// <summary>
		/// With the default "49": "+49 (0)30 123456" drops "(0)" and filters to "4930123456"; "030
		/// 123456" becomes "49" + "30123456"; "004930123456" loses its leading "00".
		/// </summary>
		private string ValidatePhonenumber(string number) {
			string telno;
			try {
				telno = number.Trim();
			} catch (NullReferenceException) {
				throw new IllegalPhonenumberException("Null is not a valid phone number");
			}

			// '0' (the anonymous number) is a valid phone number
			if (string.IsNullOrEmpty(telno) || telno.Equals("0")) {
				return "0";
			}

			if (telno.StartsWith("+")) {
				telno = telno.Replace("(0)", "");
			}

			telno = Regex.Replace(telno, FILTER_REGEX, "");

			if (telno.StartsWith("000")) {
				throw new IllegalPhonenumberException($"'{number}' is not a valid phone number");
			}

			if(telno.StartsWith("00")) {
				telno = telno.Substring(2);
			} else if(telno.StartsWith("0")) {
				telno = countryCode + telno.Substring(1);
			}

			// Results that are still too short after normalization, such as "12345", are rejected.
			if(telno.Length < 6) {
				throw new IllegalPhonenumberException($"'{number}' is not a valid phone number");
			} else {
				return telno;
			}
		}

		public bool IsAnonymous() {
			return number.Equals("0");
		}

		/// <summary>
		/// Stored digits carry no prefix, so each format adds its own: "+" here and "00" for
		/// Starface. The anonymous number maps to an empty string here or to "0" for Starface.
		/// </summary>
		public string ToFQTN() {
			if(IsAnonymous()) {
				return "";
			} else {
				return $"+{number}";
			}
		}

		public string ToStarfaceNumber() {
			if(IsAnonymous()) {
				return "0";
			} else {
				return $"00{number}";
			}
		}

		public override string ToString() {
			if(IsAnonymous()) {
				return "";
			} else {
				return number;
			}
		}

		public class IllegalPhonenumberException : Exception {
			public IllegalPhonenumberException(string msg) : base(msg) {
			}
		}
	}
}
