/*
 * Runs the same checks against both CryptInterface implementations. Plug picks BjCA or LM3000 by
 * name and returns it as the interface. The checks cover key detection, PIN login,
 * sign-then-verify, envelope round trips and refusal of a wrong PIN.
 */
using System.IO;
using Xunit;

namespace PriviRa.Tests
{
    /// <summary>
    /// 两种实现共有的接口：BJCA锁、GM3000 RSA锁、GM3000 SM2锁
    /// </summary>
    public class CryptInterfaceTests
    {
        /// <summary>
        /// Both kinds of plugged key report type 1, and a key whose folder is absent reports 0.
        /// </summary>
        [Theory]
        [InlineData("BJ0000000001", 1)]
        [InlineData("LM3000RSA", 1)]
        [InlineData("BJ-absent", 0)]
        [InlineData("LM3000-absent", 0)]
        public void CheckKeyType_SeesThePluggedKey(string name, int type)
        {
            Assert.Equal(type, SampleKeys.Plug(name).CheckKeyType());
        }

        [Theory]
        [InlineData("BJ0000000001")]
        [InlineData("LM3000RSA")]
        public void CertLogin_ChecksThePin(string name)
        {
            CryptInterface key = SampleKeys.Plug(name);
            Assert.Equal(new[] { "true", "口令正确" }, key.CertLogin(SampleKeys.Pin));
            // 000000 differs from SampleKeys.Pin (123456), so the key must refuse the login with
            // the retry message.
            Assert.Equal(new[] { "false", "口令错误请重试" }, key.CertLogin("000000"));
        }

        [Theory]
        [InlineData("BJ0000000001")]
        [InlineData("LM3000RSA")]
        [InlineData("LM3000SM2")]
        public void SignFile_IsVerifiedUntilTheFileChanges(string name)
        {
            CryptInterface key = SampleKeys.Plug(name);
            string file = SampleKeys.NewFile();
            string[] signed = key.SignFile(file, SampleKeys.Pin);
            Assert.Equal("true", signed[0]);
            Assert.Equal(new[] { "true", "文件验签成功" }, key.VerifyFile(file, signed[1]));
            // Appending one character changes the file's bytes, so the signature made before must
            // no longer verify.
            File.AppendAllText(file, "!");
            Assert.Equal(new[] { "false", "文件验签失败" }, key.VerifyFile(file, signed[1]));
        }

        [Theory]
        [InlineData("BJ0000000001")]
        [InlineData("LM3000RSA")]
        [InlineData("LM3000SM2")]
        public void RSAEncryptString_IsOpenedByRSADecryptString(string name)
        {
            CryptInterface key = SampleKeys.Plug(name);
            // The envelope is encrypted with the PIN and then decrypted with the same PIN, and
            // must give back the 32-character SecretKey unchanged.
            string[] envelope = key.RSAEncryptString(SampleKeys.SecretKey, SampleKeys.Pin);
            Assert.Equal("true", envelope[0]);
            Assert.Equal(new[] { "true", SampleKeys.SecretKey }, key.RSADecryptString(envelope[1], SampleKeys.Pin));
        }

        [Theory]
        [InlineData("BJ0000000001")]
        [InlineData("LM3000RSA")]
        public void WrongPin_IsRefusedBySigningAndDecrypting(string name)
        {
            CryptInterface key = SampleKeys.Plug(name);
            // The envelope is made with the right PIN first, so the later decryption failure can
            // come only from the wrong PIN.
            string envelope = key.RSAEncryptString(SampleKeys.SecretKey, SampleKeys.Pin)[1];
            Assert.Equal(new[] { "false", "口令错误请重试" }, key.SignFile(SampleKeys.NewFile(), "000000"));
            Assert.Equal(new[] { "false", "口令错误请重试" }, key.RSADecryptString(envelope, "000000"));
        }
    }
}
