using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace PriviRa.Tests
{
    public class LM3000Tests
    {
        static CryptInterface Plug(string device)
        {
            Environment.SetEnvironmentVariable("MTOKEN_DEVICE", SampleKeys.Folder(device));
            return new LM3000();
        }

        [Fact]
        public void CheckKeyType_SeesThePluggedKey()
        {
            Assert.Equal(1, Plug("LM3000RSA").CheckKeyType());
            Assert.Equal(0, Plug("none").CheckKeyType());
        }

        [Fact]
        public void GetVersion_ReadsTheCspVersion()
        {
            Assert.Equal(new[] { "true", "1.0.0" }, Plug("LM3000RSA").GetVersion());
        }

        [Theory]
        [InlineData("LM3000RSA", "RSA")]
        [InlineData("LM3000SM2", "SM2")]
        public void GetEncryptMethod_FollowsTheFirstApplication(string device, string method)
        {
            Assert.Equal(new[] { "true", method }, Plug(device).GetEncryptMethod());
        }

        [Theory]
        [InlineData("LM3000RSA", "APP1/RSACON", "2", "PR01")]
        [InlineData("LM3000SM2", "ECCASM2/SM2CON", "3", "91110000600001")]
        public void GetCertInfo_ReadsTheSignCertificate(string device, string container, string type, string value)
        {
            string[] info = Plug(device).GetCertInfo();
            X509Certificate2 cert = SampleKeys.Certificate(device + "/" + container + "/sign.cer");
            Assert.Equal(new[]
            {
                "true", device, device + " Holder", cert.NotAfter.ToString("yyyy-MM-dd HH:mm:ss"),
                Convert.ToBase64String(cert.RawData), type, value,
                cert.NotBefore.ToString("yyyy-MM-dd HH:mm:ss"), cert.SerialNumber
            }, info);
        }

        [Fact]
        public void CertLogin_ChecksThePin()
        {
            CryptInterface key = Plug("LM3000RSA");
            Assert.Equal(new[] { "true", "口令正确" }, key.CertLogin(SampleKeys.Pin));
            Assert.Equal(new[] { "false", "口令错误请重试" }, key.CertLogin("000000"));
        }

        [Theory]
        [InlineData("LM3000RSA")]
        [InlineData("LM3000SM2")]
        public void SignFile_IsVerifiedUntilTheFileChanges(string device)
        {
            CryptInterface key = Plug(device);
            string file = SampleKeys.NewFile();
            string[] signed = key.SignFile(file, SampleKeys.Pin);
            Assert.Equal("true", signed[0]);
            Assert.Equal(new[] { "true", "文件验签成功" }, key.VerifyFile(file, signed[1]));
            File.AppendAllText(file, "!");
            Assert.Equal(new[] { "false", "文件验签失败" }, key.VerifyFile(file, signed[1]));
        }

        [Theory]
        [InlineData("LM3000RSA")]
        [InlineData("LM3000SM2")]
        public void RSAEncryptString_IsOpenedByRSADecryptString(string device)
        {
            CryptInterface key = Plug(device);
            string[] envelope = key.RSAEncryptString(SampleKeys.SecretKey, SampleKeys.Pin);
            Assert.Equal("true", envelope[0]);
            Assert.Equal(new[] { "true", SampleKeys.SecretKey }, key.RSADecryptString(envelope[1], SampleKeys.Pin));
        }

        [Theory]
        [InlineData("LM3000RSA", "LM3000SM2")]
        [InlineData("LM3000SM2", "LM3000RSA")]
        public void RSADecryptString_RefusesAnEnvelopeForTheOtherKey(string madeFor, string opener)
        {
            string envelope = Plug(madeFor).RSAEncryptString(SampleKeys.SecretKey, SampleKeys.Pin)[1];
            Assert.Equal(new[] { "false", "数字信封解密失败，请插入正确的锁" }, Plug(opener).RSADecryptString(envelope, SampleKeys.Pin));
        }

        [Fact]
        public void WrongPin_IsRefusedBySigningAndDecrypting()
        {
            CryptInterface key = Plug("LM3000RSA");
            string envelope = key.RSAEncryptString(SampleKeys.SecretKey, SampleKeys.Pin)[1];
            Assert.Equal(new[] { "false", "口令错误请重试" }, key.SignFile(SampleKeys.NewFile(), "000000"));
            Assert.Equal(new[] { "false", "口令错误请重试" }, key.RSADecryptString(envelope, "000000"));
        }

        [Fact]
        public void NoDevice_CannotConnect()
        {
            CryptInterface key = Plug("none");
            string[] info = key.GetCertInfo();
            Assert.Equal("false", info[0]);
            Assert.Equal("连接设备错误", info[1]);
            Assert.Equal(new[] { "false", "连接设备错误" }, key.SignFile(SampleKeys.NewFile(), SampleKeys.Pin));
        }
    }
}
