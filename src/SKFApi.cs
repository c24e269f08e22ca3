namespace PriviRa
{
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// 龙脉GM3000 SKF接口（GM/T 0016），调用驱动mtoken_gm3000.dll
    /// </summary>
    public class SKFApi
    {
        /// <summary>
        /// RSA公钥数据结构
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Struct_RSAPUBLICKEYBLOB
        {
            /// <summary>
            /// The native blob is 4 + 4 + 256 + 4 = 268 bytes, so an exported RSA public key of
            /// that length maps field for field onto this struct.
            /// </summary>
            public uint AlgID;
            public uint BitLen;
            /// <summary>
            /// 256 bytes is room for a modulus of at most 2048 bits; the native layout reserves all
            /// 256 bytes whatever BitLen says.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public byte[] Modulus;
            /// <summary>
            /// The exponent has a fixed 4-byte slot, which closes the 268-byte layout.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] PublicExponent;
        }

        /// <summary>
        /// ECC公钥数据结构
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Struct_ECCPUBLICKEYBLOB
        {
            /// <summary>
            /// The blob spans 4 + 64 + 64 = 132 bytes, and the coordinate slots keep that size
            /// whatever the key's BitLen is.
            /// </summary>
            public uint BitLen;
            /// <summary>
            /// 64 bytes per coordinate is room for 512 bits, twice what a 256-bit SM2 coordinate
            /// needs.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] XCoordinate;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] YCoordinate;
        }

        /// <summary>
        /// ECC密文数据结构
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Struct_ECCCIPHERBLOB
        {
            /// <summary>
            /// X and Y hold the curve point of the ciphertext in 64 bytes each, so HASH starts at
            /// offset 128.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] XCoordinate;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] YCoordinate;
            /// <summary>
            /// 32 bytes is the size of an SM3 digest, and it ends at offset 160, where CipherLen
            /// begins.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] HASH;
            /// <summary>
            /// CipherLen gives how many bytes of Cipher are real data, since the array slot is
            /// fixed.
            /// </summary>
            public uint CipherLen;
            /// <summary>
            /// The ciphertext slot is fixed at 32 bytes, so the whole struct is 196 bytes; SM2
            /// ciphertext is as long as its plaintext, so at most 32 bytes of plaintext fit, such
            /// as the tests' 32-character SecretKey.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] Cipher;
        }

        /// <summary>
        /// ECC签名数据结构
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Struct_ECCSIGNATUREBLOB
        {
            /// <summary>
            /// r and s take 64 bytes each, 128 bytes in all, which is the layout SKF_ECCSignData
            /// fills and SKF_ECCVerify reads.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] r;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] s;
        }

        /// <summary>
        /// 设备信息
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DEVINFO
        {
            /// <summary>
            /// Pack = 1 puts each field right after the one before it, with no alignment padding,
            /// so the uint fields fall at the offsets the native struct uses.
            /// </summary>
            public byte VersionMajor;
            public byte VersionMinor;
            /// <summary>
            /// The text fields are raw byte arrays, not strings, so the caller must decode them and
            /// drop any padding.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] Manufacturer;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] Issuer;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] Label;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] SerialNumber;
            public byte HWVersionMajor;
            public byte HWVersionMinor;
            public byte FirmwareVersionMajor;
            public byte FirmwareVersionMinor;
            /// <summary>
            /// The bytes before this field total 2 + 64 + 64 + 32 + 32 + 4 = 198, so with Pack = 1
            /// AlgSymCap sits at offset 198; default alignment would move it to 200 and shift every
            /// later field.
            /// </summary>
            public uint AlgSymCap;
            public uint AlgAsymCap;
            public uint AlgHashCap;
            public uint DevAuthAlgId;
            public uint TotalSpace;
            public uint FreeSpace;
            public uint MaxECCBufferSize;
            public uint MaxBufferSize;
            /// <summary>
            /// The 64 reserved bytes end the struct at 198 + 8 × 4 + 64 = 294 bytes, and a shorter
            /// managed struct would be overrun by a driver writing the full size.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] Reserved;
        }

        /// <summary>
        /// 枚举设备
        /// </summary>
        [DllImport("mtoken_gm3000.dll")]
        public static extern uint SKF_EnumDev(bool bPresent, StringBuilder szNameList, ref uint pulSize);

        /// <summary>
        /// 连接设备
        /// </summary>
        [DllImport("mtoken_gm3000.dll")]
        public static extern uint SKF_ConnectDev(string szName, ref uint phDev);

        /// <summary>
        /// 断开设备，释放设备句柄及其下的应用、容器句柄
        /// </summary>
        [DllImport("mtoken_gm3000.dll")]
        public static extern uint SKF_DisConnectDev(uint hDev);

        /// <summary>
        /// 获取设备信息
        /// </summary>
        [DllImport("mtoken_gm3000.dll")]
        public static extern uint SKF_GetDevInfo(uint hDev, ref DEVINFO pDevInfo);

        /// <summary>
        /// 枚举应用
        /// </summary>
        [DllImport("mtoken_gm3000.dll")]
        public static extern uint SKF_EnumApplication(uint hDev, byte[] szAppName, ref uint pulSize);

        /// <summary>
        /// 打开应用
        /// </summary>
        [DllImport("mtoken_gm3000.dll")]
        public static extern uint SKF_OpenApplication(uint hDev, string szAppName, ref uint phApplication);

        /// <summary>
        /// 校验PIN
        /// </summary>
        [DllImport("mtoken_gm3000.dll")]
        public static extern uint SKF_VerifyPIN(uint hApplication, uint ulPINType, StringBuilder szPIN, ref uint pulRetryCount);

        /// <summary>
        /// 枚举容器
        /// </summary>
        [DllImport("mtoken_gm3000.dll")]
        public static extern uint SKF_EnumContainer(uint hApplication, byte[] szContainerName, ref uint pulSize);

        /// <summary>
        /// 打开容器
        /// </summary>
        [DllImport("mtoken_gm3000.dll")]
        public static extern uint SKF_OpenContainer(uint hApplication, StringBuilder szContainerName, ref uint phContainer);

        /// <summary>
        /// 导出证书
        /// </summary>
        [DllImport("mtoken_gm3000.dll")]
        public static extern uint SKF_ExportCertificate(uint hContainer, bool bSignFlag, byte[] pbCert, ref uint pulCertLen);

        /// <summary>
        /// 导出公钥
        /// </summary>
        [DllImport("mtoken_gm3000.dll")]
        public static extern uint SKF_ExportPublicKey(uint hContainer, bool bSignFlag, byte[] pbBlob, ref uint pulBlobLen);

        /// <summary>
        /// RSA签名
        /// </summary>
        [DllImport("mtoken_gm3000.dll")]
        public static extern uint SKF_RSASignData(uint hContainer, byte[] pbData, uint ulDataLen, byte[] pbSignature, ref uint pulSignLen);

        /// <summary>
        /// RSA验签
        /// </summary>
        [DllImport("mtoken_gm3000.dll")]
        public static extern uint SKF_RSAVerify(uint hDev, ref Struct_RSAPUBLICKEYBLOB pRSAPubKeyBlob, byte[] pbData, uint ulDataLen, byte[] pbSignature, uint ulSignLen);

        /// <summary>
        /// RSA公钥加密
        /// </summary>
        [DllImport("mtoken_gm3000.dll")]
        public static extern uint SKF_RSAEncrypt(uint hContainer, bool bSignFlag, byte[] pbInData, uint ulInDataLen, byte[] pbOutData, ref uint pulOutDataLen);

        /// <summary>
        /// RSA私钥解密
        /// </summary>
        [DllImport("mtoken_gm3000.dll")]
        public static extern uint SKF_RSADecrypt(uint hContainer, bool bSignFlag, byte[] pbInData, uint ulInDataLen, byte[] pbOutData, ref uint pulOutDataLen);

        /// <summary>
        /// ECC签名
        /// </summary>
        [DllImport("mtoken_gm3000.dll")]
        public static extern uint SKF_ECCSignData(uint hContainer, byte[] pbData, uint ulDataLen, ref Struct_ECCSIGNATUREBLOB pSignature);

        /// <summary>
        /// ECC验签
        /// </summary>
        [DllImport("mtoken_gm3000.dll")]
        public static extern uint SKF_ECCVerify(uint hDev, ref Struct_ECCPUBLICKEYBLOB pECCPubKeyBlob, byte[] pbData, uint ulDataLen, ref Struct_ECCSIGNATUREBLOB pSignature);

        /// <summary>
        /// ECC外来公钥加密
        /// </summary>
        [DllImport("mtoken_gm3000.dll")]
        public static extern uint SKF_ExtECCEncrypt(uint hDev, ref Struct_ECCPUBLICKEYBLOB pECCPubKeyBlob, byte[] pbPlainText, uint ulPlainTextLen, ref Struct_ECCCIPHERBLOB pCipherText);

        /// <summary>
        /// ECC私钥解密
        /// </summary>
        [DllImport("mtoken_gm3000.dll")]
        public static extern uint SKF_ECCPrvKeyDecryptEx(uint hContainer, uint ulKeySpec, ref Struct_ECCCIPHERBLOB pCipherText, byte[] pbData, ref uint pulDataLen);
    }
}
