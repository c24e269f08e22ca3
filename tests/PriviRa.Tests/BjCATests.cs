using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace PriviRa.Tests
{
    public class BjCATests
    {
        static CryptInterface Plug(string serial)
        {
            Environment.SetEnvironmentVariable("XTXAPP_DEVICE", SampleKeys.Folder(serial));
            return new BjCA();
        }

        [Fact]
        public void CheckKeyType_CountsThePluggedKey()
        {
            Assert.Equal(1, Plug("BJ0000000001").CheckKeyType());
            Assert.Equal(0, Plug("none").CheckKeyType());
        }

        [Fact]
        public void GetVersion_GivesTheClientVersion()
        {
            string version = typeof(XTXAppCOMLib.XTXAppClass).Assembly.GetName().Version.ToString();
            Assert.Equal(new[] { "true", version }, Plug("BJ0000000001").GetVersion());
        }

        [Fact]
        public void GetEncryptMethod_IsRSA()
        {
            Assert.Equal(new[] { "true", "RSA" }, Plug("BJ0000000001").GetEncryptMethod());
        }

        [Fact]
        public void GetCertInfo_ReadsTheExchangeCertificate()
        {
            string[] info = Plug("BJ0000000001").GetCertInfo();
            X509Certificate2 cert = SampleKeys.Certificate("BJ0000000001/container1/exchange.cer");
            Assert.Equal(new[]
            {
                "true", "BJ0000000001", "BJCA JJ Holder", cert.NotAfter.ToString("yyyy-MM-dd HH:mm:ss"),
                Convert.ToBase64String(cert.RawData), "4", "110101199001011234",
                cert.NotBefore.ToString("yyyy-MM-dd HH:mm:ss"), cert.SerialNumber
            }, info);
        }

        [Theory]
        [InlineData("BJ0000000002", "5", "110101199001015678")]
        [InlineData("BJ0000000003", "0", "")]
        public void GetCertInfo_TypeComesFromTheExtension(string serial, string type, string value)
        {
            string[] info = Plug(serial).GetCertInfo();
            Assert.Equal(type, info[5]);
            Assert.Equal(value, info[6]);
        }

        [Fact]
        public void CertLogin_ChecksThePin()
        {
            CryptInterface key = Plug("BJ0000000001");
            Assert.Equal(new[] { "true", "口令正确" }, key.CertLogin(SampleKeys.Pin));
            Assert.Equal(new[] { "false", "口令错误请重试" }, key.CertLogin("000000"));
        }

        [Fact]
        public void SignFile_IsVerifiedUntilTheFileChanges()
        {
            CryptInterface key = Plug("BJ0000000001");
            string file = SampleKeys.NewFile();
            string[] signed = key.SignFile(file, SampleKeys.Pin);
            Assert.Equal("true", signed[0]);
            Assert.Equal(new[] { "true", "文件验签成功" }, key.VerifyFile(file, signed[1]));
            File.AppendAllText(file, "!");
            Assert.Equal(new[] { "false", "文件验签失败" }, key.VerifyFile(file, signed[1]));
        }

        [Fact]
        public void RSAEncryptString_IsOpenedByRSADecryptString()
        {
            CryptInterface key = Plug("BJ0000000001");
            string[] envelope = key.RSAEncryptString(SampleKeys.SecretKey, SampleKeys.Pin);
            Assert.Equal("true", envelope[0]);
            Assert.Equal(new[] { "true", SampleKeys.SecretKey }, key.RSADecryptString(envelope[1], SampleKeys.Pin));
        }

        [Fact]
        public void WrongPin_IsRefusedBySigningAndDecrypting()
        {
            CryptInterface key = Plug("BJ0000000001");
            string envelope = key.RSAEncryptString(SampleKeys.SecretKey, SampleKeys.Pin)[1];
            Assert.Equal(new[] { "false", "口令错误请重试" }, key.SignFile(SampleKeys.NewFile(), "000000"));
            Assert.Equal(new[] { "false", "口令错误请重试" }, key.RSADecryptString(envelope, "000000"));
        }

        [Fact]
        public void NoKey_GivesNoCertificate()
        {
            CryptInterface key = Plug("none");
            Assert.Equal("false", key.GetCertInfo()[0]);
            Assert.Equal(new[] { "false", "获取不到证书信息" }, key.CertLogin(SampleKeys.Pin));
            Assert.Equal(new[] { "false", "获取不到证书信息" }, key.SignFile(SampleKeys.NewFile(), SampleKeys.Pin));
        }
    }
}
