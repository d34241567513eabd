using Ixretix.Objects;
using NUnit.Framework;

namespace Ixretix.Tests
{
    [TestFixture]
    public class SortColumnTests
    {
        [Test]
        public void SortColumnsGiveTheColumnsAndAliasesOfTheArchiveDataQuery()
        {
            SortColumn hits = new SortColumn("-HITS", SortColumn.SortFieldType.ContentSearchHit);
            Assert.That(hits.GetSqlColumnWithSort(), Is.EqualTo("cs.HITS desc"));
            Assert.That(hits.GetSqlColumn() + " as " + hits.GetSqlFieldAlias(), Is.EqualTo("cs.HITS as CSHits"));

            SortColumn multiValue = new SortColumn("12", SortColumn.SortFieldType.MultiValue);
            Assert.That(multiValue.FieldID, Is.EqualTo(12));
            Assert.That(multiValue.GetSqlColumnWithSort(), Is.EqualTo("mv.Field12 asc"));
            Assert.That(new SortColumn("-7", SortColumn.SortFieldType.Field).GetSqlColumnWithSort(), Is.EqualTo("f.Field7 desc"));
        }
    }
}
