/*
 * 龙脉 GM3000 SKF 驱动 mtoken_gm3000.dll 的替身（stand-in），不是龙脉的驱动，也没有 USB Key。
 * 只有 PriviRa.SKFApi 声明的 19 个函数，参数按 SKFApi 的封送方式（句柄 32 位，BOOL 为 int）。
 * 插入的锁是环境变量 MTOKEN_DEVICE 指向的目录（未设或不存在：没有锁），目录名即设备名；
 * 子目录是应用（按名称的字节序排列），应用目录里的 pin 文件是用户口令，子目录是容器；
 * 容器里有 sign.cer、sign.key、exchange.cer、exchange.key（DER 证书，PEM 私钥，RSA 或 SM2）。
 * 签名、验签、加解密都用 OpenSSL 的 libcrypto 实做；失败时返回 GM/T 0016 的错误码。
 * 大数（模、指数、坐标、r、s）为大端、在字段中右对齐；私钥运算要求所在应用已校验 PIN。
 */
#include <dirent.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <openssl/core_names.h>
#include <openssl/ec.h>
#include <openssl/evp.h>
#include <openssl/param_build.h>
#include <openssl/pem.h>

typedef unsigned int ULONG;
typedef unsigned int HANDLE;
typedef int BOOL;
typedef unsigned char BYTE;

#define SAR_OK                  0x00000000
#define SAR_FAIL                0x0A000001
#define SAR_FILEERR             0x0A000004
#define SAR_INVALIDHANDLEERR    0x0A000005
#define SAR_INVALIDPARAMERR     0x0A000006
#define SAR_INDATALENERR        0x0A000010
#define SAR_RSAENCERR           0x0A000018
#define SAR_RSADECERR           0x0A000019
#define SAR_BUFFER_TOO_SMALL    0x0A000020
#define SAR_DEVICE_REMOVED      0x0A000023
#define SAR_PIN_INCORRECT       0x0A000024
#define SAR_USER_NOT_LOGGED_IN  0x0A00002D
#define SAR_APPLICATION_NOT_EXISTS 0x0A00002E

#pragma pack(push, 1)
typedef struct { BYTE major; BYTE minor; } VERSION;
typedef struct {
    VERSION Version;
    char Manufacturer[64];
    char Issuer[64];
    char Label[32];
    char SerialNumber[32];
    VERSION HWVersion;
    VERSION FirmwareVersion;
    ULONG AlgSymCap, AlgAsymCap, AlgHashCap, DevAuthAlgId;
    ULONG TotalSpace, FreeSpace, MaxECCBufferSize, MaxBufferSize;
    BYTE Reserved[64];
} DEVINFO;
typedef struct { ULONG AlgID; ULONG BitLen; BYTE Modulus[256]; BYTE PublicExponent[4]; } RSAPUBLICKEYBLOB;
typedef struct { ULONG BitLen; BYTE XCoordinate[64]; BYTE YCoordinate[64]; } ECCPUBLICKEYBLOB;
/* Cipher 按 SKFApi 的封送长度为 32 字节 */
typedef struct { BYTE XCoordinate[64]; BYTE YCoordinate[64]; BYTE HASH[32]; ULONG CipherLen; BYTE Cipher[32]; } ECCCIPHERBLOB;
typedef struct { BYTE r[64]; BYTE s[64]; } ECCSIGNATUREBLOB;
#pragma pack(pop)

#define SGD_RSA 0x00010000

/* 句柄表：句柄是表的下标加 1，每次连接、打开都占一个新句柄，断开设备时连同其下的句柄一起释放 */
enum { KIND_DEV = 1, KIND_APP, KIND_CON };
static struct { int kind; char path[PATH_MAX]; int parent; int loggedIn; } handles[256];

static HANDLE open_handle(int kind, const char *path, int parent)
{
    for (int i = 0; i < 256; i++)
        if (handles[i].kind == 0) {
            handles[i].kind = kind;
            snprintf(handles[i].path, PATH_MAX, "%s", path);
            handles[i].parent = parent;
            handles[i].loggedIn = 0;
            return i + 1;
        }
    return 0;
}

static void close_handle(HANDLE h)
{
    for (int i = 0; i < 256; i++)
        if (handles[i].kind != 0 && handles[i].parent == (int)h)
            close_handle(i + 1);
    handles[h - 1].kind = 0;
}

static int valid(HANDLE h, int kind)
{
    return h >= 1 && h <= 256 && handles[h - 1].kind == kind;
}

static int is_dir(const char *path)
{
    struct stat st;
    return stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

/* 插入的设备目录（去掉末尾的 /），没有时为 NULL */
static const char *device(char *path)
{
    const char *env = getenv("MTOKEN_DEVICE");
    if (env == NULL || *env == 0 || strlen(env) >= PATH_MAX)
        return NULL;
    strcpy(path, env);
    for (size_t n = strlen(path); n > 1 && path[n - 1] == '/'; n--)
        path[n - 1] = 0;
    return is_dir(path) ? path : NULL;
}

static const char *base_name(const char *path)
{
    const char *slash = strrchr(path, '/');
    return slash ? slash + 1 : path;
}

static int compare_names(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

/* 把 dir 下的子目录名按字节序写成以 \0 分隔、\0\0 结尾的列表；没有子目录时长度为 0 */
static ULONG list_dirs(const char *dir, BYTE *list, ULONG *size)
{
    char *names[256], path[PATH_MAX];
    int count = 0;
    ULONG need = 0;
    DIR *d = opendir(dir);
    struct dirent *e;
    if (d == NULL)
        return SAR_FILEERR;
    while ((e = readdir(d)) != NULL && count < 256) {
        snprintf(path, sizeof path, "%s/%s", dir, e->d_name);
        if (e->d_name[0] != '.' && is_dir(path)) {
            names[count++] = strdup(e->d_name);
            need += strlen(e->d_name) + 1;
        }
    }
    closedir(d);
    qsort(names, count, sizeof names[0], compare_names);
    if (count > 0)
        need++;
    ULONG rv = need > *size ? SAR_BUFFER_TOO_SMALL : SAR_OK;
    for (int i = 0, at = 0; i < count; i++) {
        if (rv == SAR_OK) {
            strcpy((char *)list + at, names[i]);
            at += strlen(names[i]) + 1;
            list[at] = 0;
        }
        free(names[i]);
    }
    *size = need;
    return rv;
}

static BYTE *read_file(const char *path, long *length)
{
    FILE *f = fopen(path, "rb");
    BYTE *data = NULL;
    if (f != NULL && fseek(f, 0, SEEK_END) == 0 && (*length = ftell(f)) >= 0) {
        rewind(f);
        data = malloc(*length + 1);
        if (fread(data, 1, *length, f) != (size_t)*length) {
            free(data);
            data = NULL;
        }
    }
    if (f != NULL)
        fclose(f);
    return data;
}

/* 容器的私钥（sign 或 exchange）；needLogin 时要求所在应用已校验 PIN */
static ULONG container_key(HANDLE hContainer, BOOL sign, int needLogin, EVP_PKEY **key)
{
    char path[PATH_MAX];
    if (!valid(hContainer, KIND_CON))
        return SAR_INVALIDHANDLEERR;
    if (needLogin && !handles[handles[hContainer - 1].parent - 1].loggedIn)
        return SAR_USER_NOT_LOGGED_IN;
    snprintf(path, sizeof path, "%s/%s.key", handles[hContainer - 1].path, sign ? "sign" : "exchange");
    FILE *f = fopen(path, "r");
    if (f == NULL)
        return SAR_FILEERR;
    *key = PEM_read_PrivateKey(f, NULL, NULL, NULL);
    fclose(f);
    return *key ? SAR_OK : SAR_FILEERR;
}

/* 由公钥参数生成 EVP_PKEY */
static EVP_PKEY *public_key(const char *type, OSSL_PARAM *params)
{
    EVP_PKEY *key = NULL;
    EVP_PKEY_CTX *ctx = EVP_PKEY_CTX_new_from_name(NULL, type, NULL);
    if (ctx == NULL || EVP_PKEY_fromdata_init(ctx) <= 0 || EVP_PKEY_fromdata(ctx, &key, EVP_PKEY_PUBLIC_KEY, params) <= 0)
        key = NULL;
    EVP_PKEY_CTX_free(ctx);
    return key;
}

static EVP_PKEY *rsa_public_key(const RSAPUBLICKEYBLOB *blob)
{
    BIGNUM *n = BN_bin2bn(blob->Modulus, sizeof blob->Modulus, NULL);
    BIGNUM *e = BN_bin2bn(blob->PublicExponent, sizeof blob->PublicExponent, NULL);
    OSSL_PARAM_BLD *bld = OSSL_PARAM_BLD_new();
    OSSL_PARAM_BLD_push_BN(bld, OSSL_PKEY_PARAM_RSA_N, n);
    OSSL_PARAM_BLD_push_BN(bld, OSSL_PKEY_PARAM_RSA_E, e);
    OSSL_PARAM *params = OSSL_PARAM_BLD_to_param(bld);
    EVP_PKEY *key = public_key("RSA", params);
    OSSL_PARAM_free(params);
    OSSL_PARAM_BLD_free(bld);
    BN_free(n);
    BN_free(e);
    return key;
}

static EVP_PKEY *sm2_public_key(const ECCPUBLICKEYBLOB *blob)
{
    BYTE point[65] = { 4 };
    memcpy(point + 1, blob->XCoordinate + 32, 32);
    memcpy(point + 33, blob->YCoordinate + 32, 32);
    OSSL_PARAM params[] = {
        OSSL_PARAM_utf8_string(OSSL_PKEY_PARAM_GROUP_NAME, "SM2", 0),
        OSSL_PARAM_octet_string(OSSL_PKEY_PARAM_PUB_KEY, point, sizeof point),
        OSSL_PARAM_END
    };
    return public_key("SM2", params);
}

/* 公钥或私钥运算：op 为 EVP_PKEY_sign/verify/encrypt/decrypt 之一，对应的 init 为 init */
typedef int (*pkey_init)(EVP_PKEY_CTX *);
typedef int (*pkey_op)(EVP_PKEY_CTX *, unsigned char *, size_t *, const unsigned char *, size_t);

static int pkey_run(EVP_PKEY *key, pkey_init init, pkey_op op, const BYTE *in, size_t inLen, BYTE *out, size_t *outLen)
{
    EVP_PKEY_CTX *ctx = key ? EVP_PKEY_CTX_new(key, NULL) : NULL;
    int ok = ctx != NULL && init(ctx) > 0 && op(ctx, out, outLen, in, inLen) > 0;
    EVP_PKEY_CTX_free(ctx);
    return ok;
}

static int pkey_verify(EVP_PKEY *key, const BYTE *sig, size_t sigLen, const BYTE *data, size_t dataLen)
{
    EVP_PKEY_CTX *ctx = key ? EVP_PKEY_CTX_new(key, NULL) : NULL;
    int ok = ctx != NULL && EVP_PKEY_verify_init(ctx) > 0 && EVP_PKEY_verify(ctx, sig, sigLen, data, dataLen) == 1;
    EVP_PKEY_CTX_free(ctx);
    return ok;
}

ULONG SKF_EnumDev(BOOL bPresent, char *szNameList, ULONG *pulSize)
{
    char path[PATH_MAX];
    const char *dev = device(path);
    if (dev == NULL) {
        *pulSize = 0;
        return SAR_OK;
    }
    const char *name = base_name(dev);
    ULONG need = strlen(name) + 2;
    if (need > *pulSize) {
        *pulSize = need;
        return SAR_BUFFER_TOO_SMALL;
    }
    memcpy(szNameList, name, need - 1);
    szNameList[need - 1] = 0;
    *pulSize = need;
    return SAR_OK;
}

ULONG SKF_ConnectDev(const char *szName, HANDLE *phDev)
{
    char path[PATH_MAX];
    const char *dev = device(path);
    if (dev == NULL || szName == NULL || strcmp(szName, base_name(dev)) != 0)
        return SAR_DEVICE_REMOVED;
    *phDev = open_handle(KIND_DEV, dev, 0);
    return *phDev ? SAR_OK : SAR_FAIL;
}

ULONG SKF_DisConnectDev(HANDLE hDev)
{
    if (!valid(hDev, KIND_DEV))
        return SAR_INVALIDHANDLEERR;
    close_handle(hDev);
    return SAR_OK;
}

ULONG SKF_GetDevInfo(HANDLE hDev, DEVINFO *pDevInfo)
{
    if (!valid(hDev, KIND_DEV))
        return SAR_INVALIDHANDLEERR;
    memset(pDevInfo, 0, sizeof *pDevInfo);
    pDevInfo->Version.major = 1;
    snprintf(pDevInfo->Manufacturer, sizeof pDevInfo->Manufacturer, "PriviRa mtoken stand-in");
    snprintf(pDevInfo->Label, sizeof pDevInfo->Label, "%s", base_name(handles[hDev - 1].path));
    snprintf(pDevInfo->SerialNumber, sizeof pDevInfo->SerialNumber, "%s", base_name(handles[hDev - 1].path));
    return SAR_OK;
}

ULONG SKF_EnumApplication(HANDLE hDev, BYTE *szAppName, ULONG *pulSize)
{
    if (!valid(hDev, KIND_DEV))
        return SAR_INVALIDHANDLEERR;
    return list_dirs(handles[hDev - 1].path, szAppName, pulSize);
}

/* 打开 hParent 下名为 name 的子目录 */
static ULONG open_child(HANDLE hParent, int parentKind, const char *name, int kind, HANDLE *phChild)
{
    char path[PATH_MAX];
    if (!valid(hParent, parentKind))
        return SAR_INVALIDHANDLEERR;
    if (name == NULL || *name == 0 || strchr(name, '/') != NULL)
        return SAR_INVALIDPARAMERR;
    snprintf(path, sizeof path, "%s/%s", handles[hParent - 1].path, name);
    if (!is_dir(path))
        return kind == KIND_APP ? SAR_APPLICATION_NOT_EXISTS : SAR_INVALIDPARAMERR;
    *phChild = open_handle(kind, path, hParent);
    return *phChild ? SAR_OK : SAR_FAIL;
}

ULONG SKF_OpenApplication(HANDLE hDev, const char *szAppName, HANDLE *phApplication)
{
    return open_child(hDev, KIND_DEV, szAppName, KIND_APP, phApplication);
}

ULONG SKF_VerifyPIN(HANDLE hApplication, ULONG ulPINType, const char *szPIN, ULONG *pulRetryCount)
{
    char path[PATH_MAX];
    long length;
    if (!valid(hApplication, KIND_APP))
        return SAR_INVALIDHANDLEERR;
    snprintf(path, sizeof path, "%s/pin", handles[hApplication - 1].path);
    char *pin = (char *)read_file(path, &length);
    if (pin == NULL)
        return SAR_FILEERR;
    pin[length] = 0;
    pin[strcspn(pin, "\r\n")] = 0;
    int ok = szPIN != NULL && strcmp(pin, szPIN) == 0;
    free(pin);
    if (ok)
        handles[hApplication - 1].loggedIn = 1;
    return ok ? SAR_OK : SAR_PIN_INCORRECT;
}

ULONG SKF_EnumContainer(HANDLE hApplication, BYTE *szContainerName, ULONG *pulSize)
{
    if (!valid(hApplication, KIND_APP))
        return SAR_INVALIDHANDLEERR;
    return list_dirs(handles[hApplication - 1].path, szContainerName, pulSize);
}

ULONG SKF_OpenContainer(HANDLE hApplication, const char *szContainerName, HANDLE *phContainer)
{
    return open_child(hApplication, KIND_APP, szContainerName, KIND_CON, phContainer);
}

ULONG SKF_ExportCertificate(HANDLE hContainer, BOOL bSignFlag, BYTE *pbCert, ULONG *pulCertLen)
{
    char path[PATH_MAX];
    long length;
    if (!valid(hContainer, KIND_CON))
        return SAR_INVALIDHANDLEERR;
    snprintf(path, sizeof path, "%s/%s.cer", handles[hContainer - 1].path, bSignFlag ? "sign" : "exchange");
    BYTE *cert = read_file(path, &length);
    if (cert == NULL)
        return SAR_FILEERR;
    ULONG rv = (ULONG)length > *pulCertLen ? SAR_BUFFER_TOO_SMALL : SAR_OK;
    if (rv == SAR_OK)
        memcpy(pbCert, cert, length);
    *pulCertLen = length;
    free(cert);
    return rv;
}

ULONG SKF_ExportPublicKey(HANDLE hContainer, BOOL bSignFlag, BYTE *pbBlob, ULONG *pulBlobLen)
{
    EVP_PKEY *key = NULL;
    BIGNUM *a = NULL, *b = NULL;
    ULONG rv = container_key(hContainer, bSignFlag, 0, &key);
    if (rv != SAR_OK)
        return rv;
    int rsa = EVP_PKEY_is_a(key, "RSA");
    ULONG need = rsa ? sizeof(RSAPUBLICKEYBLOB) : sizeof(ECCPUBLICKEYBLOB);
    if (need > *pulBlobLen) {
        rv = SAR_BUFFER_TOO_SMALL;
    } else if (rsa && EVP_PKEY_get_bn_param(key, OSSL_PKEY_PARAM_RSA_N, &a) && EVP_PKEY_get_bn_param(key, OSSL_PKEY_PARAM_RSA_E, &b)) {
        RSAPUBLICKEYBLOB blob = { SGD_RSA, EVP_PKEY_get_bits(key) };
        BN_bn2binpad(a, blob.Modulus, sizeof blob.Modulus);
        BN_bn2binpad(b, blob.PublicExponent, sizeof blob.PublicExponent);
        memcpy(pbBlob, &blob, need);
    } else if (!rsa && EVP_PKEY_get_bn_param(key, OSSL_PKEY_PARAM_EC_PUB_X, &a) && EVP_PKEY_get_bn_param(key, OSSL_PKEY_PARAM_EC_PUB_Y, &b)) {
        ECCPUBLICKEYBLOB blob = { EVP_PKEY_get_bits(key) };
        BN_bn2binpad(a, blob.XCoordinate, sizeof blob.XCoordinate);
        BN_bn2binpad(b, blob.YCoordinate, sizeof blob.YCoordinate);
        memcpy(pbBlob, &blob, need);
    } else {
        rv = SAR_FAIL;
    }
    *pulBlobLen = need;
    BN_free(a);
    BN_free(b);
    EVP_PKEY_free(key);
    return rv;
}

ULONG SKF_RSASignData(HANDLE hContainer, const BYTE *pbData, ULONG ulDataLen, BYTE *pbSignature, ULONG *pulSignLen)
{
    EVP_PKEY *key = NULL;
    ULONG rv = container_key(hContainer, 1, 1, &key);
    if (rv != SAR_OK)
        return rv;
    size_t length = EVP_PKEY_get_size(key);
    if (length > *pulSignLen)
        rv = SAR_BUFFER_TOO_SMALL;
    else if (!pkey_run(key, EVP_PKEY_sign_init, EVP_PKEY_sign, pbData, ulDataLen, pbSignature, &length))
        rv = SAR_FAIL;
    *pulSignLen = length;
    EVP_PKEY_free(key);
    return rv;
}

ULONG SKF_RSAVerify(HANDLE hDev, const RSAPUBLICKEYBLOB *pRSAPubKeyBlob, const BYTE *pbData, ULONG ulDataLen, const BYTE *pbSignature, ULONG ulSignLen)
{
    if (!valid(hDev, KIND_DEV))
        return SAR_INVALIDHANDLEERR;
    EVP_PKEY *key = rsa_public_key(pRSAPubKeyBlob);
    int ok = pkey_verify(key, pbSignature, ulSignLen, pbData, ulDataLen);
    EVP_PKEY_free(key);
    return ok ? SAR_OK : SAR_FAIL;
}

ULONG SKF_RSAEncrypt(HANDLE hContainer, BOOL bSignFlag, const BYTE *pbInData, ULONG ulInDataLen, BYTE *pbOutData, ULONG *pulOutDataLen)
{
    EVP_PKEY *key = NULL;
    ULONG rv = container_key(hContainer, bSignFlag, 0, &key);
    if (rv != SAR_OK)
        return rv;
    size_t length = EVP_PKEY_get_size(key);
    if (length > *pulOutDataLen)
        rv = SAR_BUFFER_TOO_SMALL;
    else if (!pkey_run(key, EVP_PKEY_encrypt_init, EVP_PKEY_encrypt, pbInData, ulInDataLen, pbOutData, &length))
        rv = SAR_RSAENCERR;
    *pulOutDataLen = length;
    EVP_PKEY_free(key);
    return rv;
}

ULONG SKF_RSADecrypt(HANDLE hContainer, BOOL bSignFlag, const BYTE *pbInData, ULONG ulInDataLen, BYTE *pbOutData, ULONG *pulOutDataLen)
{
    EVP_PKEY *key = NULL;
    BYTE plain[512];
    size_t length = sizeof plain;
    ULONG rv = container_key(hContainer, bSignFlag, 1, &key);
    if (rv != SAR_OK)
        return rv;
    if (!pkey_run(key, EVP_PKEY_decrypt_init, EVP_PKEY_decrypt, pbInData, ulInDataLen, plain, &length))
        rv = SAR_RSADECERR;
    else if (length > *pulOutDataLen)
        rv = SAR_BUFFER_TOO_SMALL;
    else
        memcpy(pbOutData, plain, length);
    *pulOutDataLen = length;
    EVP_PKEY_free(key);
    return rv;
}

ULONG SKF_ECCSignData(HANDLE hContainer, const BYTE *pbData, ULONG ulDataLen, ECCSIGNATUREBLOB *pSignature)
{
    EVP_PKEY *key = NULL;
    BYTE der[128];
    size_t length = sizeof der;
    ULONG rv = container_key(hContainer, 1, 1, &key);
    if (rv != SAR_OK)
        return rv;
    const BYTE *p = der;
    ECDSA_SIG *sig = NULL;
    if (pkey_run(key, EVP_PKEY_sign_init, EVP_PKEY_sign, pbData, ulDataLen, der, &length)
            && (sig = d2i_ECDSA_SIG(NULL, &p, length)) != NULL) {
        memset(pSignature, 0, sizeof *pSignature);
        BN_bn2binpad(ECDSA_SIG_get0_r(sig), pSignature->r, sizeof pSignature->r);
        BN_bn2binpad(ECDSA_SIG_get0_s(sig), pSignature->s, sizeof pSignature->s);
    } else {
        rv = SAR_FAIL;
    }
    ECDSA_SIG_free(sig);
    EVP_PKEY_free(key);
    return rv;
}

ULONG SKF_ECCVerify(HANDLE hDev, const ECCPUBLICKEYBLOB *pECCPubKeyBlob, const BYTE *pbData, ULONG ulDataLen, const ECCSIGNATUREBLOB *pSignature)
{
    if (!valid(hDev, KIND_DEV))
        return SAR_INVALIDHANDLEERR;
    EVP_PKEY *key = sm2_public_key(pECCPubKeyBlob);
    ECDSA_SIG *sig = ECDSA_SIG_new();
    ECDSA_SIG_set0(sig, BN_bin2bn(pSignature->r, sizeof pSignature->r, NULL), BN_bin2bn(pSignature->s, sizeof pSignature->s, NULL));
    BYTE *der = NULL;
    int length = i2d_ECDSA_SIG(sig, &der);
    int ok = length > 0 && pkey_verify(key, der, length, pbData, ulDataLen);
    OPENSSL_free(der);
    ECDSA_SIG_free(sig);
    EVP_PKEY_free(key);
    return ok ? SAR_OK : SAR_FAIL;
}

/* SM2 密文在 OpenSSL 中是 DER：SEQUENCE { INTEGER x, INTEGER y, OCTET STRING hash, OCTET STRING cipher } */
static ASN1_TYPE *asn1_item(int type, void *value)
{
    ASN1_TYPE *item = ASN1_TYPE_new();
    ASN1_TYPE_set(item, type, value);
    return item;
}

static ASN1_OCTET_STRING *octets(const BYTE *data, int length)
{
    ASN1_OCTET_STRING *s = ASN1_OCTET_STRING_new();
    ASN1_OCTET_STRING_set(s, data, length);
    return s;
}

ULONG SKF_ExtECCEncrypt(HANDLE hDev, const ECCPUBLICKEYBLOB *pECCPubKeyBlob, const BYTE *pbPlainText, ULONG ulPlainTextLen, ECCCIPHERBLOB *pCipherText)
{
    BYTE der[512];
    size_t length = sizeof der;
    ULONG rv = SAR_FAIL;
    if (!valid(hDev, KIND_DEV))
        return SAR_INVALIDHANDLEERR;
    if (ulPlainTextLen == 0 || ulPlainTextLen > sizeof pCipherText->Cipher)
        return SAR_INDATALENERR;
    EVP_PKEY *key = sm2_public_key(pECCPubKeyBlob);
    const BYTE *p = der;
    STACK_OF(ASN1_TYPE) *seq = NULL;
    if (pkey_run(key, EVP_PKEY_encrypt_init, EVP_PKEY_encrypt, pbPlainText, ulPlainTextLen, der, &length)
            && (seq = d2i_ASN1_SEQUENCE_ANY(NULL, &p, length)) != NULL && sk_ASN1_TYPE_num(seq) == 4) {
        BIGNUM *x = ASN1_INTEGER_to_BN(sk_ASN1_TYPE_value(seq, 0)->value.integer, NULL);
        BIGNUM *y = ASN1_INTEGER_to_BN(sk_ASN1_TYPE_value(seq, 1)->value.integer, NULL);
        ASN1_OCTET_STRING *hash = sk_ASN1_TYPE_value(seq, 2)->value.octet_string;
        ASN1_OCTET_STRING *cipher = sk_ASN1_TYPE_value(seq, 3)->value.octet_string;
        memset(pCipherText, 0, sizeof *pCipherText);
        BN_bn2binpad(x, pCipherText->XCoordinate, sizeof pCipherText->XCoordinate);
        BN_bn2binpad(y, pCipherText->YCoordinate, sizeof pCipherText->YCoordinate);
        memcpy(pCipherText->HASH, hash->data, sizeof pCipherText->HASH);
        memcpy(pCipherText->Cipher, cipher->data, cipher->length);
        pCipherText->CipherLen = cipher->length;
        BN_free(x);
        BN_free(y);
        rv = SAR_OK;
    }
    sk_ASN1_TYPE_pop_free(seq, ASN1_TYPE_free);
    EVP_PKEY_free(key);
    return rv;
}

ULONG SKF_ECCPrvKeyDecryptEx(HANDLE hContainer, ULONG ulKeySpec, const ECCCIPHERBLOB *pCipherText, BYTE *pbData, ULONG *pulDataLen)
{
    EVP_PKEY *key = NULL;
    BYTE plain[256];
    size_t length = sizeof plain;
    ULONG rv = container_key(hContainer, ulKeySpec != 0, 1, &key);
    if (rv != SAR_OK)
        return rv;
    if (pCipherText->CipherLen == 0 || pCipherText->CipherLen > sizeof pCipherText->Cipher) {
        EVP_PKEY_free(key);
        return SAR_INDATALENERR;
    }
    BIGNUM *x = BN_bin2bn(pCipherText->XCoordinate, sizeof pCipherText->XCoordinate, NULL);
    BIGNUM *y = BN_bin2bn(pCipherText->YCoordinate, sizeof pCipherText->YCoordinate, NULL);
    STACK_OF(ASN1_TYPE) *seq = sk_ASN1_TYPE_new_null();
    sk_ASN1_TYPE_push(seq, asn1_item(V_ASN1_INTEGER, BN_to_ASN1_INTEGER(x, NULL)));
    sk_ASN1_TYPE_push(seq, asn1_item(V_ASN1_INTEGER, BN_to_ASN1_INTEGER(y, NULL)));
    sk_ASN1_TYPE_push(seq, asn1_item(V_ASN1_OCTET_STRING, octets(pCipherText->HASH, sizeof pCipherText->HASH)));
    sk_ASN1_TYPE_push(seq, asn1_item(V_ASN1_OCTET_STRING, octets(pCipherText->Cipher, pCipherText->CipherLen)));
    BYTE *der = NULL;
    int derLength = i2d_ASN1_SEQUENCE_ANY(seq, &der);
    if (derLength <= 0 || !pkey_run(key, EVP_PKEY_decrypt_init, EVP_PKEY_decrypt, der, derLength, plain, &length))
        rv = SAR_FAIL;
    else if (length > *pulDataLen)
        rv = SAR_BUFFER_TOO_SMALL;
    else
        memcpy(pbData, plain, length);
    *pulDataLen = length;
    OPENSSL_free(der);
    sk_ASN1_TYPE_pop_free(seq, ASN1_TYPE_free);
    BN_free(x);
    BN_free(y);
    EVP_PKEY_free(key);
    return rv;
}
