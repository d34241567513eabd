using System;
using Ixretix.Validation;
using NUnit.Framework;

namespace Ixretix.Tests
{
    [TestFixture]
    [SetCulture("en-US")]
    public class DatesTests
    {
        private static string Iso(DateTime local)
        {
            return local.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        }

        [Test]
        public void MaskedDateGivesIsoAndMaskedForms()
        {
            Dates.DateValidation date = Dates.Validate("25.12.2020 14:30", "{dd.MM.yyyy HH:mm}", false);
            Assert.That(date.Valid, Is.True);
            Assert.That(date.Iso, Is.EqualTo(Iso(new DateTime(2020, 12, 25, 14, 30, 0, DateTimeKind.Local))));
            Assert.That(date.Masked, Is.EqualTo("25.12.2020 14:30"));
        }

        [Test]
        public void StoredIsoIsReadBackThroughAnyMask()
        {
            DateTime utc = new DateTime(2020, 12, 25, 15, 0, 0, DateTimeKind.Utc);
            // The slash form is what the {TODAY} label writes, with the "d" mask.
            Dates.DateValidation label = Dates.Validate(utc.ToString("yyyy/MM/ddTHH:mm:ss.fffZ"), "d", true);
            Assert.That(label.Masked, Is.EqualTo(utc.ToLocalTime().ToString("d")));
            Dates.DateValidation stored = Dates.Validate("2020-12-25T15:00:00Z", "MM/dd/yyyy", false);
            Assert.That(stored.Iso, Is.EqualTo("2020-12-25T15:00:00.000Z"));
            Assert.That(stored.GetDateTime(), Is.EqualTo(utc));
            Assert.That(stored.GetDateTime().Kind, Is.EqualTo(DateTimeKind.Utc));
        }

        [Test]
        public void MissingTimeNeedsAllowDefaultAndTextIsInvalid()
        {
            Assert.That(Dates.Validate("12/25/2020", "MM/dd/yyyy HH:mm", false).Valid, Is.False);
            Dates.DateValidation defaulted = Dates.Validate("12/25/2020", "MM/dd/yyyy HH:mm", true);
            Assert.That(defaulted.Masked, Is.EqualTo("12/25/2020 00:00"));
            Dates.DateValidation invalid = Dates.Validate("not a date", "MM/dd/yyyy", true);
            Assert.That(invalid.Valid, Is.False);
            Assert.Throws<InvalidOperationException>(() => invalid.GetDateTime());
            Assert.That(Dates.Validate("", "MM/dd/yyyy", false).Valid, Is.True);
        }

        [Test]
        public void TryParseDateWithEmptyMaskUsesCurrentCulture()
        {
            Assert.That(Dates.TryParseDate("2020-12-25", "", out Dates.DateValidation date, false), Is.True);
            Assert.That(date.Masked, Is.EqualTo("12/25/2020 12:00:00 AM"));
            Assert.That(date.Iso, Is.EqualTo(Iso(new DateTime(2020, 12, 25, 0, 0, 0, DateTimeKind.Local))));
            Assert.That(Dates.TryParseDate("13/25/2020", "", out date, true), Is.False);
        }
    }
}
