using MacAgent;
using Xunit;

namespace UnitTests
{
    public class FileTransferNameValidatorTests
    {
        [Fact]
        public void ValidatesAndSuggestsRename()
        {
            var validator = new FileTransferNameValidator();

            Assert.True(validator.ValidateFileName("report 2026.txt"));
            Assert.False(validator.ValidateFileName("a<b>:c?.txt"));
            // Each of < > : ? becomes one '_', so the name keeps its length.
            Assert.Equal("a_b__c_.txt", validator.SuggestFileRename("a<b>:c?.txt"));
        }
    }
}
