/*
 * Tests the BJCA side through SampleKeys.Plug, where the serial number names a key folder and a
 * missing folder means no key. They check version and method strings, certificate details for
 * three sample keys, and the failure answers when no key is present.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace PriviRa.Tests
{
    public class BjCATests
    {
        [Fact]
        public void GetVersion_GivesTheClientVersion()
        {
            // The expected version is the assembly version of XTXAppClass, which is what
            // SOF_GetVersion returns.
            string version = typeof(XTXAppCOMLib.XTXAppClass).Assembly.GetName().Version.ToString();
            Assert.Equal(new[] { "true", version }, SampleKeys.Plug("BJ0000000001").GetVersion());
        }

        [Fact]
        public void GetEncryptMethod_IsRSA()
        {
            Assert.Equal(new[] { "true", "RSA" }, SampleKeys.Plug("BJ0000000001").GetEncryptMethod());
        }

        [Theory]
        [InlineData("BJ0000000001", "BJCA JJ Holder", "4", "110101199001011234")]
        [InlineData("BJ0000000002", "BJCA SF Holder", "5", "110101199001015678")]
        [InlineData("BJ0000000003", "BJCA Plain Holder", "0", "")]
        public void GetCertInfo_ReadsTheExchangeCertificate(string serial, string holder, string type, string value)
        {
            string[] info = SampleKeys.Plug(serial).GetCertInfo();
            // The expected values come from container1's exchange certificate, not the signing
            // one.
            X509Certificate2 cert = SampleKeys.Certificate(serial + "/container1/exchange.cer");
            Assert.Equal(new[]
            {
                "true", serial, holder, cert.NotAfter.ToString("yyyy-MM-dd HH:mm:ss"),
                Convert.ToBase64String(cert.RawData), type, value,
                cert.NotBefore.ToString("yyyy-MM-dd HH:mm:ss"), cert.SerialNumber
            }, info);
        }

        [Fact]
        public void NoKey_GivesNoCertificate()
        {
            // The BJ-absent folder does not exist, so Device is null and the device count is 0.
            CryptInterface key = SampleKeys.Plug("BJ-absent");
            Assert.Equal("false", key.GetCertInfo()[0]);
            Assert.Equal(new[] { "false", "获取不到证书信息" }, key.CertLogin(SampleKeys.Pin));
            Assert.Equal(new[] { "false", "获取不到证书信息" }, key.SignFile(SampleKeys.NewFile(), SampleKeys.Pin));
        }
    }
}
