/*
 * Calls LibHelper.Reg once with nothing listening, and otherwise against a local LicenceServer.
 * The server refuses every request with an error that echoes the request type, the key's parameter
 * name, the key and the product id. Matching that text shows which query parameters Reg sent.
 */
using Xunit;

namespace LibHelper.Tests
{
    public class RegTests
    {
        private const string Url = "http://localhost/";

        private static (bool, string) RegWithServer(string requestType, string productType)
        {
            var server = new LicenceServer.LicenceServer();
            server.Start();
            try
            {
                return LibHelper.Reg("KEY-1", "user@example.com", requestType, "42", Url, productType);
            }
            finally
            {
                // Stopping in finally closes the listener even when Reg throws, so the next test
                // can listen on the same prefix.
                server.Stop();
            }
        }

        [Fact]
        public void RegReturnsTheErrorWhenNoServerAnswers()
        {
            var (ok, message) = LibHelper.Reg("KEY-1", "user@example.com", "activation", "42", Url, "software");
            Assert.False(ok);
            Assert.False(string.IsNullOrEmpty(message));
        }

        [Fact]
        public void CheckIsRefusedWithTheServersError()
        {
            var (ok, message) = RegWithServer("check", "software");
            Assert.False(ok);
            Assert.Equal("check refused: license_key 'KEY-1' is not valid for product '42'", message);
        }

        [Theory]
        [InlineData("software", "license_key")]
        [InlineData("plugin", "api_key")]
        public void ActivationIsRefusedAndSendsTheKeyUnderItsProductTypesName(string productType, string keyName)
        {
            var (ok, message) = RegWithServer("activation", productType);
            Assert.False(ok);
            // The server reports license_key only when that parameter is present, so the expected
            // name shows how Reg sent the key for each product type.
            Assert.Equal($"activation refused: {keyName} 'KEY-1' is not valid for product '42'", message);
        }
    }
}
