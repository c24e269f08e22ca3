namespace PriviRa
{
    /// <summary>
    /// 证书介质（USB Key）加解密接口，由 BjCA 和 LM3000 实现
    /// </summary>
    public interface CryptInterface
    {
        /// <summary>
        /// 检测证书介质类型
        /// </summary>
        /// <returns>0代表未插入证书介质；否则为证书介质类型。</returns>
        int CheckKeyType();

        /// <summary>
        /// 获取客户端组件版本
        /// </summary>
        /// <returns>true代表执行成功；false代表执行失败；第二个参数表述结果。</returns>
        string[] GetVersion();

        /// <summary>
        /// 获取证书支持的加解密方式
        /// </summary>
        /// <returns>true代表执行成功；false代表执行失败；第二个参数表述结果：SM2或RSA。</returns>
        string[] GetEncryptMethod();

        /// <summary>
        /// 读取证书公钥信息
        /// </summary>
        /// <returns>true代表执行成功；false代表执行失败；其后为设备号、证书持有者、有效期至、证书、证书类型、类型值、有效期起、证书序列号。</returns>
        string[] GetCertInfo();

        /// <summary>
        /// 证书登录
        /// </summary>
        /// <param name="keyPasswd">锁口令</param>
        /// <returns>true代表执行成功；false代表执行失败；第二个参数表述结果。</returns>
        string[] CertLogin(string keyPasswd);

        /// <summary>
        /// 签名文件
        /// </summary>
        /// <param name="inputFile">文件路径</param>
        /// <param name="keyPasswd">锁口令</param>
        /// <returns>true代表执行成功；false代表执行失败；第二个参数为签名值，Base64编码。</returns>
        string[] SignFile(string inputFile, string keyPasswd);

        /// <summary>
        /// 验证文件签名
        /// </summary>
        /// <param name="inputFile">文件路径</param>
        /// <param name="signValue">签名值，Base64编码</param>
        /// <returns>true代表执行成功；false代表执行失败；第二个参数表述结果。</returns>
        string[] VerifyFile(string inputFile, string signValue);

        /// <summary>
        /// 加密数字信封（对称密钥）
        /// </summary>
        /// <param name="secretKey">原始对称密钥</param>
        /// <param name="keyPasswd">锁口令</param>
        /// <returns>true代表执行成功；false代表执行失败；第二个参数为加密的对称密钥，Base64编码。</returns>
        string[] RSAEncryptString(string secretKey, string keyPasswd);

        /// <summary>
        /// 解密数字信封（对称密钥）
        /// </summary>
        /// <param name="encryptedKey">加密的对称密钥</param>
        /// <param name="keyPasswd">锁口令</param>
        /// <returns>true代表执行成功；false代表执行失败；第二个参数为原始对称密钥。</returns>
        string[] RSADecryptString(string encryptedKey, string keyPasswd);
    }
}
