/*
 * Checks how the data module reads addressees and institutions from the installed test data, and
 * the rules of the Contact and Phonenumber models. Each module test installs the data in its
 * constructor, and the first query runs under the de-DE culture, which is restored in finally.
 * ContactTest searches for two ids whose hash codes collide to show that equality rests on the id.
 * PhonenumberTest traces several spellings of a number to their normalised forms and checks which
 * inputs are rejected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DatevClient.DatevSdd;
using DatevClient.DatevSddModel;
using Xunit;

namespace Datev.Tests
{
    public class DatevSddModuleTest
    {
        private readonly DatevSddModule module = new DatevSddModule();

        public DatevSddModuleTest()
        {
            SddData.Install();
        }

        [Fact]
        public void ReadsAddresseesWithNormalisedNumbersAndSingleAddressAndEmail()
        {
            var culture = CultureInfo.CurrentCulture;
            // Queries run under de-DE, where the institution's nation counts as domestic and is
            // dropped, while the addressee's foreign nation is kept.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            List<Addressee> addressees;
            try
            {
                addressees = module.QueryAddressees("");
                // A foreign nation is kept, the domestic one is not.
                Assert.Null(module.QueryInstitutions("")[0].Address.Nation);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            Assert.Equal(new[] { "4711", "4712" }, addressees.Select(a => a.Id));
            var anna = addressees[0];
            Assert.Equal("Anna Muster", anna.Name);
            Assert.Equal("Person", anna.Type);
            // Numbers come back as "00" followed by the country code and the number.
            Assert.Equal(new[] { "004989123456" }, anna.Phonenumbers);
            Assert.Equal("Wien", anna.Address.City);
            // The expected nation is the upper-cased display name of region "AT" as the framework
            // gives it.
            Assert.Equal(new RegionInfo("AT").DisplayName.ToUpper(), anna.Address.Nation);
            Assert.False(anna.MultipleAddresses);
            Assert.Equal("anna@example.org", anna.Email);
            Assert.False(anna.MultipleEmails);

            var bernd = addressees[1];
            Assert.Equal(new[] { "0049401111111" }, bernd.Phonenumbers);
            // With several addresses or emails, none is picked: the value stays null and its
            // Multiple flag is set.
            Assert.Null(bernd.Address);
            Assert.True(bernd.MultipleAddresses);
            Assert.Null(bernd.Email);
            Assert.True(bernd.MultipleEmails);
        }

        [Fact]
        public void ReadsInstitutions()
        {
            var institution = Assert.Single(module.QueryInstitutions(""));

            Assert.Equal("FA-2741", institution.Id);
            Assert.Equal("Finanzamt Hamburg", institution.Name);
            Assert.Equal(DataSource.DATEV_Institutions, institution.DataSource);
            Assert.Equal(new[] { "0049401111111", "00492215550000" }, institution.Phonenumbers);
        }
    }

    public class ContactTest
    {
        [Fact]
        public void ContactsAreEqualByIdNotByHashCode()
        {
            // Two ids whose hash codes collide.
            var ids = new Dictionary<int, string>();
            string id = null, other = null;
            // The dictionary is keyed by hash code; the loop stops at the first id whose hash
            // already belongs to an earlier id, or after a million tries.
            for (int i = 0; other == null && i < 1000000; i++)
            {
                id = "A" + i;
                ids.TryGetValue(id.GetHashCode(), out other);
                ids[id.GetHashCode()] = id;
            }

            // Ids with the same hash are still unequal, and equal ids with different names are
            // equal.
            Assert.NotEqual(new Addressee(id, "", null), new Addressee(other, "", null));
            Assert.Equal(new Addressee(id, "", null), new Addressee(id, "Other name", null));
        }
    }

    public class PhonenumberTest
    {
        [Theory]
        [InlineData("+49 (0)89 123456", "4989123456")]
        [InlineData("0049 89 123456", "4989123456")]
        [InlineData("089/123456", "4989123456")]
        public void Normalises(string input, string expected)
        {
            // "+49 (0)", "0049" and a domestic leading "0" with the default country 49 all reduce
            // to country code plus number.
            var number = new Phonenumber(input);

            Assert.Equal(expected, number.ToString());
            // ToFQTN adds "+" and ToStarfaceNumber adds "00" to the same digits.
            Assert.Equal("+" + expected, number.ToFQTN());
            Assert.Equal("00" + expected, number.ToStarfaceNumber());
        }

        [Fact]
        public void UsesGivenCountryCode()
        {
            // The domestic leading "0" is replaced by the given country code "43".
            Assert.Equal("+43112345", new Phonenumber("0112345", "43").ToFQTN());
        }

        [Fact]
        public void KeepsAnonymousNumber()
        {
            // A lone "0" counts as anonymous: it has no FQTN and stays "0" in ToStarfaceNumber.
            var number = new Phonenumber("0");

            Assert.True(number.IsAnonymous());
            Assert.Equal("", number.ToFQTN());
            Assert.Equal("0", number.ToStarfaceNumber());
        }

        [Theory]
        [InlineData(null)]
        [InlineData("0001234567")]
        [InlineData("12345")]
        public void Rejects(string input)
        {
            // Each of these inputs, null included, throws instead of giving a number.
            Assert.Throws<Phonenumber.IllegalPhonenumberException>(() => new Phonenumber(input));
        }
    }
}
