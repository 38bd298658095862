/*
 * Checks that setting Faculty.Name gives FIRST_NAME, MIDDLE_NAME and LAST_NAME from its first,
 * second and fourth words, with empty strings for missing words or an empty or null name.
 */
using AcademicIntegrationService.Utilities;
using Xunit;

namespace AcademicIntegrationService.Tests
{
    public class FacultyTests
    {
        static string[] Parts(string name)
        {
            var faculty = new Faculty { Name = name };
            return new[] { faculty.FIRST_NAME, faculty.MIDDLE_NAME, faculty.LAST_NAME };
        }

        [Fact]
        public void NamePartsAreTheFirstSecondAndFourthWords()
        {
            Assert.Equal(new[] { "Sara", "Khalid", "Omar" }, Parts("Sara Khalid Nasser Omar"));
            Assert.Equal(new[] { "Sara", "Khalid", "" }, Parts("Sara Khalid Nasser"));
            // A double space adds no empty word, so Khalid is still second.
            Assert.Equal(new[] { "Sara", "Khalid", "" }, Parts("Sara  Khalid Nasser"));
            Assert.Equal(new[] { "", "", "" }, Parts(""));
            Assert.Equal(new[] { "", "", "" }, Parts(null));
        }
    }
}
