using AcademicIntegrationService.Utilities;
using Xunit;

namespace AcademicIntegrationService.Tests
{
    public class FacultyTests
    {
        [Fact]
        public void NamePartsAreTheFirstSecondAndFourthWords()
        {
            var four = new Faculty { Name = "Sara Khalid Nasser Omar" };
            Assert.Equal(new[] { "Sara", "Khalid", "Omar" }, new[] { four.FIRST_NAME, four.MIDDLE_NAME, four.LAST_NAME });
            var three = new Faculty { Name = "Sara Khalid Nasser" };
            Assert.Equal(new[] { "Sara", "Khalid", "" }, new[] { three.FIRST_NAME, three.MIDDLE_NAME, three.LAST_NAME });
            var twoSpaces = new Faculty { Name = "Sara  Khalid Nasser" };
            Assert.Equal(new[] { "Sara", "Khalid", "" }, new[] { twoSpaces.FIRST_NAME, twoSpaces.MIDDLE_NAME, twoSpaces.LAST_NAME });
            foreach (var name in new[] { "", null })
            {
                var empty = new Faculty { Name = name };
                Assert.Equal(new[] { "", "", "" }, new[] { empty.FIRST_NAME, empty.MIDDLE_NAME, empty.LAST_NAME });
            }
        }
    }
}
