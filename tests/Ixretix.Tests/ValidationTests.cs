using Ixretix.Validation;
using Ixretix.Validation.Names;
using NUnit.Framework;

namespace Ixretix.Tests
{
    [TestFixture]
    [SetCulture("en-US")]
    public class ValidationTests
    {
        [Test]
        public void DecimalIsValidatedAndFormattedAgainstEachMaskKind()
        {
            Assert.That(Decimals.ValidateDecimal("1234.5", "C2").Masked, Is.EqualTo("$1,234.50"));
            Assert.That(Decimals.ValidateDecimal("1234.5", "{N1}").Masked, Is.EqualTo("1,234.5"));
            Assert.That(Decimals.ValidateDecimal("1234.5", "$#,###.00").Masked, Is.EqualTo("$1,234.50"));
            Assert.That(Decimals.ValidateDecimal("1234.5", "USD").Masked, Is.EqualTo("USD 1,234.50"));
            Assert.That(Decimals.ValidateDecimal("1234.5", "en-US").GetDecimal(), Is.EqualTo(1234.5m));
            Assert.That(Decimals.ValidateDecimal("12%", "P0").GetDecimal(), Is.EqualTo(0.12m));
        }

        [Test]
        public void DecimalRejectsTextAndBadMasks()
        {
            Assert.That(Decimals.IsValidDecimal("twelve", "USD"), Is.False);
            Assert.That(Decimals.TryParseDecimal("1.5", "zzz", out Decimals.DecimalValidation loose), Is.True);
            Assert.That(loose.Unmasked, Is.EqualTo("1.5"));
            Assert.That(Decimals.IsValidDecimalMask("zzz"), Is.False);
            Assert.That(Decimals.IsValidDecimalMask("eur"), Is.True);
        }

        [Test]
        public void UsernameCheck()
        {
            Assert.That(Usernames.IsValidUsername("jsmith"), Is.True);
            Assert.That(Usernames.IsValidUsername(@"domain\jsmith"), Is.False);
            Assert.That(Usernames.IsValidUsername(""), Is.False);
        }
    }
}
