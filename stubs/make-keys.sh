#!/usr/bin/env bash
# 用 openssl 制作样例证书介质（替身锁，不是真的 USB Key），供测试与示例使用，不提交：
#   keys/BJ0000000001 ~ BJ0000000003：BJCA 锁（stubs/XTXAppCOMLib 读取，XTXAPP_DEVICE 指向它），
#     证书类型扩展分别为 JJ（类型 4）、SF（类型 5）、无（类型 0）；
#   keys/LM3000RSA、keys/LM3000SM2：GM3000 锁（stubs/mtoken 读取，MTOKEN_DEVICE 指向它），
#     三个应用 APP1、APP2、ECCASM2，RSA 锁的 RSA 容器在 APP1，SM2 容器都在 ECCASM2。
# 所有锁口令都是 123456。目录已在则不重做；证书会过期，删掉 keys/ 即可重做。
set -e
cd "$(dirname "$0")/.."
out=${1:-keys}
[ -d "$out" ] && exit 0
pin=123456
tmp=$out.tmp
rm -rf "$tmp"

# pair 目录 名称 RSA|SM2 持有者CN [扩展]：生成 名称.key（PEM）和自签名的 名称.cer（DER）
pair() {
    mkdir -p "$1"
    if [ "$3" = SM2 ]; then
        openssl genpkey -quiet -algorithm EC -pkeyopt ec_paramgen_curve:SM2 -out "$1/$2.key"
        md=-sm3
    else
        openssl genpkey -quiet -algorithm RSA -pkeyopt rsa_keygen_bits:1024 -out "$1/$2.key"
        md=-sha256
    fi
    openssl req -x509 -new -key "$1/$2.key" $md -days 3650 -subj "/C=CN/O=PriviRa Sample/CN=$4" \
        ${5:+-addext "$5"} -outform DER -out "$1/$2.cer"
}

# bjca 序列号 持有者CN [扩展]：一个容器，签名和加密证书各一张，私钥放进以口令保护的 .pfx
bjca() {
    dir=$tmp/$1/container1
    for usage in sign exchange; do
        pair "$dir" $usage RSA "$2" "$3"
        openssl x509 -inform DER -in "$dir/$usage.cer" -out "$dir/$usage.pem"
        openssl pkcs12 -export -inkey "$dir/$usage.key" -in "$dir/$usage.pem" -passout pass:$pin \
            -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out "$dir/$usage.pfx"
        rm "$dir/$usage.key" "$dir/$usage.pem"
    done
}

# gm3000 设备名 RSA签名证书扩展 SM2签名证书扩展：扩展为空的那种容器不做
gm3000() {
    for app in APP1 APP2 ECCASM2; do
        mkdir -p "$tmp/$1/$app"
        printf %s $pin > "$tmp/$1/$app/pin"
    done
    if [ -n "$2" ]; then
        pair "$tmp/$1/APP1/RSACON" sign RSA "$1 Holder" "$2"
        pair "$tmp/$1/APP1/RSACON" exchange RSA "$1 Holder"
    fi
    pair "$tmp/$1/ECCASM2/SM2CON" sign SM2 "$1 Holder" "$3"
    pair "$tmp/$1/ECCASM2/SM2CON" exchange SM2 "$1 Holder"
}

bjca BJ0000000001 "BJCA JJ Holder" "1.2.156.112562.2.1.1.1=ASN1:UTF8String:JJ110101199001011234"
bjca BJ0000000002 "BJCA SF Holder" "2.16.840.1.113732.2=ASN1:UTF8String:SF110101199001015678"
bjca BJ0000000003 "BJCA Plain Holder"
gm3000 LM3000RSA "1.2.86.11.7.1=ASN1:UTF8String:PR01" ""
gm3000 LM3000SM2 "" "1.2.86.11.7.3=ASN1:UTF8String:91110000600001"
mv "$tmp" "$out"
