/*
 * Feeds JSON strings to the static FromString parsers of the reply readers and checks the fields
 * they expose. For RequestReplyReader these are its code, its resource name and a Manifest JSON
 * holding file, version and licence. For LoginReplyReader they are its tokens, with numbers read
 * back as strings. For ListReplyReader it is a list taken from a named array inside a paginated
 * object.
 */
using Launcher.Network;
using Quarevo.Tools;
using Vulcan;
using Xunit;

namespace Launcher.Tests
{
    public class ReplyTests
    {
        [Fact]
        public void RequestReplyReadsFieldsAndWritesManifest()
        {
            // The licence value holds an escaped quote, to check that Manifest escapes it and
            // still parses as JSON.
            RequestReplyReader lReply = RequestReplyReader.FromString("{\"c\": \"VALID\", \"file\": \"/f.zip\", \"v\": \"2.0\", \"lic\": \"L\\\"1\", \"r\": \"maps.dat\"}");

            Assert.Equal("VALID", lReply.Code);
            Assert.Equal("maps.dat", lReply.ResFileName);
            JSONNode lManifest = JSON.Parse(lReply.Manifest);
            Assert.Equal("/f.zip", lManifest["file"].Value);
            Assert.Equal("2.0", lManifest["v"].Value);
            Assert.Equal("L\"1", lManifest["lic"].Value);

            // An object with no c gives an empty code, while an array or truncated JSON gives
            // null.
            Assert.Equal(string.Empty, RequestReplyReader.FromString("{}").Code);
            Assert.Null(RequestReplyReader.FromString("[1]"));
            Assert.Null(RequestReplyReader.FromString("{\"c\": "));
        }

        [Fact]
        public void LoginReplyReadsTokens()
        {
            LoginReplyReader lReply = LoginReplyReader.FromString("{\"access_token\": \"at\", \"expires_in\": 300, \"id_token\": \"it\", \"refresh_token\": \"rt\", \"refresh_expires_in\": 1800}");

            // A token reply carries no code field yet reads as C_LOGIN_OK.
            Assert.Equal(Constants.C_LOGIN_OK, lReply.Code);
            Assert.Equal("at", lReply.AccessToken);
            Assert.Equal("300", lReply.ExpiresIn);
            Assert.Equal("rt", lReply.RefreshToken);
            Assert.Equal("1800", lReply.RefreshExpiresIn);
            Assert.Null(LoginReplyReader.FromString("not json"));
        }

        [Fact]
        public void ListReplyReadsPaginatedObject()
        {
            ListReplyReader<License> lReply = ListReplyReader<License>.FromStringPaginatedObject(
                "{\"total\": 1, \"licenses\": [{\"serialNumber\": \"SN\", \"modulesCount\": 1, \"modules\": [{\"tag\": \"t\", \"name\": \"n\"}]}]}", "licenses");

            License lLicense = Assert.Single(lReply.List);
            Assert.Equal("SN", lLicense.SerialNumber);
            Assert.Equal("n", lLicense.Modules[0].Name);
        }
    }
}
