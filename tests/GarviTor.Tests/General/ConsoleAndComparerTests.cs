/*
 * Runs xUnit checks on the option validation attributes, the byte-wise file and folder comparers
 * and the console switch helpers, with temporary folders that are disposed by using.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;
using GarviTor.General.Comparers;
using GarviTor.General.ConsoleApplications;
using Xunit;

namespace GarviTor.Tests.General
{
    public class ConsoleAndComparerTests
    {
        /// <summary>
        /// Only a ValidationResult.Success result counts as valid, and the throwaway context gives
        /// the member the name "Option".
        /// </summary>
        private static bool Valid(ValidationAttribute attribute, object value) =>
            attribute.GetValidationResult(value, new ValidationContext(new object()) { MemberName = "Option" }) == ValidationResult.Success;

        [Fact]
        public void ValidationAttributesCheckTheOptionValues()
        {
            var divisible = new IsDivisibleByAttribute(4);
            Assert.True(Valid(divisible, "8"));
            // An empty value is expected to pass, so an option that is not set is not rejected.
            Assert.True(Valid(divisible, ""));
            Assert.False(Valid(divisible, "6"));
            Assert.False(Valid(divisible, "four"));

            var tuple = new IsDoubleTupleAttribute(',');
            Assert.True(Valid(tuple, "1,2,3"));
            // Both too few values and an empty value between separators are expected to fail.
            Assert.False(Valid(tuple, "1,2"));
            Assert.False(Valid(tuple, "1,,3"));

            using var folder = new TempFolder();
            var existing = folder.Write("a.txt", "a");
            Assert.True(Valid(new ExistingFileOrEmptyAttribute(), existing));
            Assert.False(Valid(new ExistingFileOrEmptyAttribute(), folder.File("missing.txt")));
            // With the argument true, even a file that exists is expected to fail.
            Assert.False(Valid(new ExistingFileOrEmptyAttribute(true), existing));
        }

        [Fact]
        public void FileComparersFindTheFirstDifferingFile()
        {
            using var actual = new TempFolder();
            using var expected = new TempFolder();
            expected.Write("a.bin", "same");
            expected.Write("b.bin", "expected");
            actual.Write("a.bin", "same");
            actual.Write("b.bin", "actual");

            Assert.True(FileAndFolderComparers.CompareFilesByteWise(actual.File("a.bin"), expected.File("a.bin"), out _));
            // Only b.bin differs, so the error is expected to name the actual-side b.bin.
            Assert.False(FileAndFolderComparers.CompareFolderFilesByteWise(actual.Path, expected.Path, out var error));
            Assert.Equal($"File {actual.File("b.bin")} does not match expected.", error);

            File.Delete(actual.File("b.bin"));
            // With the actual file gone, the comparer is expected to report the exception in its
            // error text and return false rather than throw.
            Assert.False(FileAndFolderComparers.CompareFilesByteWise(actual.File("b.bin"), expected.File("b.bin"), out error));
            Assert.StartsWith("Exception (", error);
        }

        [Fact]
        public void LongSwitchesTakeThePrefix()
        {
            // The prefix goes after the dashes, and the switch name's first letter is capitalised,
            // so "out" and "--folder" give "--outFolder".
            Assert.Equal("--outFolder", ConsoleUtilites.PrefixLongSwitch("out", "--folder"));
            Assert.Matches(ConsoleUtilites.TrajFileExtensionRegex, "run.gs-traj");
            Assert.DoesNotMatch(ConsoleUtilites.CSVFileExtensionRegex, "run.txt");
        }
    }
}
