using Ixretix.Objects;
using NUnit.Framework;

namespace Ixretix.Tests
{
    [TestFixture]
    public class ObjectsTests
    {
        [Test]
        public void ResourceKeyAllowsEverythingBelowItsFirstOpenLevel()
        {
            ResourceIdentityKey archiveKey = new ResourceIdentityKey(3, 5, null);
            Assert.That(archiveKey.AllowsResource(3, 5, 99), Is.True);
            Assert.That(archiveKey.AllowsResource(3, 6, 99), Is.False);
            Assert.That(archiveKey.AllowsResource(4, 5), Is.False);
            Assert.That(new ResourceIdentityKey().AllowsResource(8), Is.True);
            Assert.That(new ResourceIdentityKey(3, 5, 7).AllowsResource(3, 5, 8), Is.False);
        }
    }
}
