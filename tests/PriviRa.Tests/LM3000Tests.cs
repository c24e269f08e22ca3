/*
 * Tests behaviour specific to LM3000: the version comes from the registry, with a default when the
 * CSP key is missing. They also check that repeated calls keep working, that the application
 * decides RSA versus SM2, and that certificate details come from the sign certificate. Error
 * messages for a foreign envelope, a missing file and an absent device are checked too.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace PriviRa.Tests
{
    public class LM3000Tests
    {
        [Fact]
        public void GetVersion_ReadsTheCspVersion()
        {
            // 1.0.0 is the version the sample registry gives for the CSP.
            Assert.Equal(new[] { "true", "1.0.0" }, SampleKeys.Plug("LM3000RSA").GetVersion());
        }

        /// <summary>
        /// 注册表里没有龙脉CSP时给默认版本；Mono缓存注册表，故在新的应用程序域里读
        /// </summary>
        [Fact]
        public void GetVersion_WithoutTheCspKey_GivesTheDefault()
        {
            // Environment variables are process-wide, so the device chosen here and the registry
            // path set next are both seen inside the new domain.
            SampleKeys.Plug("LM3000RSA");
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", SampleKeys.Folder("no-registry"));
            // Copying the current setup lets the new domain load the same test and library
            // assemblies.
            AppDomain domain = AppDomain.CreateDomain("no-registry", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // The lambda runs in the other domain, and its string[] result crosses back
                // through SetData and GetData.
                domain.DoCallBack(() => AppDomain.CurrentDomain.SetData("version", new LM3000().GetVersion()));
                Assert.Equal(new[] { "true", "2.1.17.227" }, (string[])domain.GetData("version"));
            }
            finally
            {
                // Unloading the domain and clearing MONO_REGISTRY_PATH means later tests read the
                // normal registry again.
                AppDomain.Unload(domain);
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", null);
            }
        }

        [Fact]
        public void EveryCall_DisconnectsTheDevice()
        {
            CryptInterface key = SampleKeys.Plug("LM3000SM2");
            string file = SampleKeys.NewFile();
            // One hundred signatures in a row on the same device must all succeed.
            for (int i = 0; i < 100; i++)
            {
                Assert.Equal("true", key.SignFile(file, SampleKeys.Pin)[0]);
            }
        }

        [Theory]
        [InlineData("LM3000RSA", "RSA")]
        [InlineData("LM3000SM2", "SM2")]
        public void GetEncryptMethod_FollowsTheFirstApplication(string device, string method)
        {
            Assert.Equal(new[] { "true", method }, SampleKeys.Plug(device).GetEncryptMethod());
        }

        [Theory]
        [InlineData("LM3000RSA", "APP1/RSACON", "2", "PR01")]
        [InlineData("LM3000SM2", "ECCASM2/SM2CON", "3", "91110000600001")]
        public void GetCertInfo_ReadsTheSignCertificate(string device, string container, string type, string value)
        {
            string[] info = SampleKeys.Plug(device).GetCertInfo();
            // LM3000 reads the sign certificate of the first application's container, where BjCA
            // reads exchange.cer, and the holder name is the device name plus " Holder".
            X509Certificate2 cert = SampleKeys.Certificate(device + "/" + container + "/sign.cer");
            Assert.Equal(new[]
            {
                "true", device, device + " Holder", cert.NotAfter.ToString("yyyy-MM-dd HH:mm:ss"),
                Convert.ToBase64String(cert.RawData), type, value,
                cert.NotBefore.ToString("yyyy-MM-dd HH:mm:ss"), cert.SerialNumber
            }, info);
        }

        [Theory]
        [InlineData("LM3000RSA", "LM3000SM2")]
        [InlineData("LM3000SM2", "LM3000RSA")]
        public void RSADecryptString_RefusesAnEnvelopeForTheOtherKey(string madeFor, string opener)
        {
            // An envelope made by one device must be refused by the other device with the same
            // PIN, in both directions.
            string envelope = SampleKeys.Plug(madeFor).RSAEncryptString(SampleKeys.SecretKey, SampleKeys.Pin)[1];
            Assert.Equal(new[] { "false", "数字信封解密失败，请插入正确的锁" }, SampleKeys.Plug(opener).RSADecryptString(envelope, SampleKeys.Pin));
        }

        [Theory]
        [InlineData("LM3000RSA")]
        [InlineData("LM3000SM2")]
        public void MissingFile_IsNeitherSignedNorVerified(string device)
        {
            CryptInterface key = SampleKeys.Plug(device);
            // The signature value comes from a real file, so VerifyFile below can fail only
            // because the file cannot be read.
            string signValue = key.SignFile(SampleKeys.NewFile(), SampleKeys.Pin)[1];
            // Folder gives a full path that does not exist, so reading it fails.
            string missing = SampleKeys.Folder("missing-file");
            Assert.Equal(new[] { "false", "读取文件错误" }, key.SignFile(missing, SampleKeys.Pin));
            Assert.Equal(new[] { "false", "读取文件错误" }, key.VerifyFile(missing, signValue));
        }

        [Fact]
        public void NoDevice_CannotConnect()
        {
            // With no device folder, the connection fails, and GetCertInfo and SignFile both
            // answer 连接设备错误.
            CryptInterface key = SampleKeys.Plug("LM3000-absent");
            string[] info = key.GetCertInfo();
            Assert.Equal("false", info[0]);
            Assert.Equal("连接设备错误", info[1]);
            Assert.Equal(new[] { "false", "连接设备错误" }, key.SignFile(SampleKeys.NewFile(), SampleKeys.Pin));
        }
    }
}
