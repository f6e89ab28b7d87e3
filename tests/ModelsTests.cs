using System.Globalization;
using Velvobex.Portable.Models.Security;
using Velvobex.Portable.NdefLibrary;
using Velvobex.Portable.Providers;
using Xunit;

namespace Velvobex.Tests
{
    public class ModelsTests
    {
        [Fact]
        public void UserAuthenticated_FailureIsNewEachTime_AndResetPasswordStillSignsIn()
        {
            var first = UserAuthenticated.Failure;
            first.Message = "Invalid provision key";
            Assert.Null(UserAuthenticated.Failure.Message);
            Assert.True(first.IsFailure());
            Assert.False(new UserAuthenticated { Result = AuthenticateResult.PasswordResetByAdmin }.IsFailure());
            Assert.True(new UserAuthenticated { Result = AuthenticateResult.TwoFactorCodeRequired }.IsFailure());
            Assert.True(new UserAuthenticated { Result = AuthenticateResult.Success }.IsSuccess());
        }

        [Fact]
        public void FileSizeFormat_PrintsTheLargestUnit()
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Equal("Uploaded 1.2 MB (40%)", string.Format(new FileSizeFormatProvider(), "Uploaded {0:fs} ({1}%)", 1258291L, 40));
            Assert.Equal("512 B", string.Format(new FileSizeFormatProvider(), "{0:fs}", 512));
        }

        [Fact]
        public void NdefRecordCopy_KeepsPayload_AndRefusesAnotherType()
        {
            var copy = new NdefSpSizeRecord(new NdefSpSizeRecord { NfcSize = 256 });
            Assert.Equal(256u, copy.NfcSize);
            Assert.True(NdefSpSizeRecord.IsRecordType(copy));
            Assert.Throws<NdefException>(() => new NdefAndroidAppRecord(copy));
        }
    }
}
