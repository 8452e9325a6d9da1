/* Stand-in for the Windows wintrust.dll (Authenticode signature check), as called through
 * P/Invoke by FileUtils.SigningHelper.GetSigningInfo: WinVerifyTrust,
 * WTHelperProvDataFromStateData, WTHelperGetProvSignerFromChain, WTHelperGetProvCertFromChain.
 * WinVerifyTrust reads the PKCS#7 SignedData embedded in the PE file's security directory,
 * checks that the file's Authenticode digest equals the digest in its SpcIndirectDataContent,
 * and verifies the signature over the signed attributes with the certificate in the signature
 * (libcrypto). The certificate chain is not checked against a root store. With
 * WTD_STATEACTION_VERIFY it keeps the result as provider data holding the signer and its
 * certificate, in the layout of the Windows structures, until WTD_STATEACTION_CLOSE. */

#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>
#include <openssl/objects.h>
#include <openssl/pkcs7.h>
#include <openssl/x509.h>

#define ERROR_SUCCESS 0
#define HRESULT_FILE_NOT_FOUND ((int)0x80070002)
#define TRUST_E_SUBJECT_FORM_UNKNOWN ((int)0x800B0003)
#define TRUST_E_SUBJECT_NOT_TRUSTED ((int)0x800B0004)
#define TRUST_E_NOSIGNATURE ((int)0x800B0100)
#define TRUST_E_BAD_DIGEST ((int)0x80096010)

#define WTD_STATEACTION_VERIFY 1
#define WTD_STATEACTION_CLOSE 2
#define SPC_INDIRECT_DATA_OBJID "1.3.6.1.4.1.311.2.1.4"
#define X509_ASN_ENCODING 0x00000001
#define PKCS_7_ASN_ENCODING 0x00010000
#define EPOCH_AS_FILETIME 116444736000000000ULL

typedef struct
{
    uint32_t dwLowDateTime;
    uint32_t dwHighDateTime;
} FILETIME;

typedef struct
{
    uint32_t cbStruct;
    const char *pcwszFilePath; /* Mono on Linux passes StringToHGlobalAuto text as UTF-8 */
    void *hFile;
    void *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct
{
    uint32_t cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks;
    uint32_t dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
    uint32_t dwStateAction;
    void *hWVTStateData;
    void *pwszURLReference;
    uint32_t dwProvFlags;
    uint32_t dwUIContext;
    void *pSignatureSettings;
} WINTRUST_DATA;

typedef struct
{
    uint32_t cbData;
    unsigned char *pbData;
} CRYPT_INTEGER_BLOB;

typedef struct
{
    char *pszObjId;
    CRYPT_INTEGER_BLOB Parameters;
} CRYPT_ALGORITHM_IDENTIFIER;

typedef struct
{
    uint32_t cAttr;
    void *rgAttr;
} CRYPT_ATTRIBUTES;

typedef struct
{
    uint32_t dwVersion;
    CRYPT_INTEGER_BLOB Issuer;
    CRYPT_INTEGER_BLOB SerialNumber;
    CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
    CRYPT_ALGORITHM_IDENTIFIER HashEncryptionAlgorithm;
    CRYPT_INTEGER_BLOB EncryptedHash;
    CRYPT_ATTRIBUTES AuthAttrs;
    CRYPT_ATTRIBUTES UnauthAttrs;
} CMSG_SIGNER_INFO;

typedef struct
{
    uint32_t dwCertEncodingType;
    unsigned char *pbCertEncoded;
    uint32_t cbCertEncoded;
    void *pCertInfo;
    void *hCertStore;
} CERT_CONTEXT;

typedef struct
{
    uint32_t cbStruct;
    CERT_CONTEXT *pCert;
    int fCommercial;
    int fTrustedRoot;
    int fSelfSigned;
    int fTestCert;
    uint32_t dwRevokedReason;
    uint32_t dwConfidence;
    uint32_t dwError;
    void *pTrustListContext;
    int fTrustListSignerCert;
    void *pCtlContext;
    uint32_t dwCtlError;
    int fIsCyclic;
    void *pChainElement;
} CRYPT_PROVIDER_CERT;

typedef struct
{
    uint32_t cbStruct;
    FILETIME sftVerifyAsOf;
    uint32_t csCertChain;
    CRYPT_PROVIDER_CERT *pasCertChain;
    uint32_t dwSignerType;
    CMSG_SIGNER_INFO *psSigner;
    uint32_t dwError;
    uint32_t csCounterSigners;
    void *pasCounterSigners;
    void *pChainContext;
} CRYPT_PROVIDER_SGNR;

typedef struct
{
    uint32_t cbStruct;
    WINTRUST_DATA *pWintrustData;
    int fOpenedFile;
    void *hWndParent;
    void *pgActionID;
    uintptr_t hProv;
    uint32_t dwError;
    uint32_t dwRegSecuritySettings;
    uint32_t dwRegPolicySettings;
    void *psPfns;
    uint32_t cdwTrustStepErrors;
    uint32_t *padwTrustStepErrors;
    uint32_t chStores;
    void **pahStores;
    uint32_t dwEncoding;
    void *hMsg;
    uint32_t csSigners;
    CRYPT_PROVIDER_SGNR *pasSigners;
    uint32_t csProvPrivData;
    void *pasProvPrivData;
    uint32_t dwSubjectChoice;
    void *pPDSip;
    char *pszUsageOID;
    int fRecallWithState;
    FILETIME sftSystemTime;
    char *pszCTLSignerUsageOID;
    uint32_t dwProvFlags;
    uint32_t dwFinalError;
    void *pRequestUsage;
    uint32_t dwTrustPubSettings;
    uint32_t dwUIStateFlags;
} CRYPT_PROVIDER_DATA;

/* The state handle points at this block; the provider data comes first, as on Windows. */
typedef struct
{
    CRYPT_PROVIDER_DATA data;
    CRYPT_PROVIDER_SGNR signer;
    CMSG_SIGNER_INFO signerInfo;
    CRYPT_PROVIDER_CERT cert;
    CERT_CONTEXT certContext;
    char hashOid[80];
} PROVIDER_STATE;

static uint32_t read32(const unsigned char *p)
{
    return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24;
}

/* Checks the SpcIndirectDataContent digest against the file and the signature over it. */
static int verify_signed_data(PKCS7 *p7, const unsigned char *file, size_t checksumAt,
                              size_t securityDirAt, size_t signatureAt)
{
    ASN1_TYPE *content;
    const unsigned char *inner, *p;
    long innerLength, length;
    int tag, cls, result = TRUST_E_BAD_DIGEST;
    X509_SIG *digestInfo;
    const X509_ALGOR *algorithm;
    const ASN1_OCTET_STRING *expected;
    const ASN1_OBJECT *digestOid;
    const EVP_MD *md;
    unsigned char actual[EVP_MAX_MD_SIZE];
    unsigned int actualLength;
    EVP_MD_CTX *ctx;
    BIO *signedContent;
    char contentType[32];

    if (!PKCS7_type_is_signed(p7) || p7->d.sign->contents == NULL)
        return TRUST_E_NOSIGNATURE;
    OBJ_obj2txt(contentType, sizeof contentType, p7->d.sign->contents->type, 1);
    if (strcmp(contentType, SPC_INDIRECT_DATA_OBJID) != 0)
        return TRUST_E_NOSIGNATURE;
    content = p7->d.sign->contents->d.other;
    if (content == NULL || content->type != V_ASN1_SEQUENCE)
        return TRUST_E_NOSIGNATURE;

    /* SpcIndirectDataContent ::= SEQUENCE { data, messageDigest DigestInfo } */
    inner = content->value.sequence->data;
    if (ASN1_get_object(&inner, &innerLength, &tag, &cls, content->value.sequence->length) & 0x80)
        return TRUST_E_NOSIGNATURE;
    p = inner;
    if (ASN1_get_object(&p, &length, &tag, &cls, innerLength) & 0x80)
        return TRUST_E_NOSIGNATURE;
    p += length;
    digestInfo = d2i_X509_SIG(NULL, &p, inner + innerLength - p);
    if (digestInfo == NULL)
        return TRUST_E_NOSIGNATURE;
    X509_SIG_get0(digestInfo, &algorithm, &expected);
    X509_ALGOR_get0(&digestOid, NULL, NULL, algorithm);
    md = EVP_get_digestbyobj(digestOid);

    /* The Authenticode digest covers the file up to the signature, except the checksum and
     * the security directory entry. */
    if (md != NULL)
    {
        ctx = EVP_MD_CTX_new();
        EVP_DigestInit_ex(ctx, md, NULL);
        EVP_DigestUpdate(ctx, file, checksumAt);
        EVP_DigestUpdate(ctx, file + checksumAt + 4, securityDirAt - checksumAt - 4);
        EVP_DigestUpdate(ctx, file + securityDirAt + 8, signatureAt - securityDirAt - 8);
        EVP_DigestFinal_ex(ctx, actual, &actualLength);
        EVP_MD_CTX_free(ctx);
        if (actualLength == (unsigned int)ASN1_STRING_length(expected)
            && memcmp(actual, ASN1_STRING_get0_data(expected), actualLength) == 0)
        {
            /* The signed attributes carry the digest of the content's inner bytes. */
            signedContent = BIO_new_mem_buf(inner, innerLength);
            result = PKCS7_verify(p7, NULL, NULL, signedContent, NULL, PKCS7_NOVERIFY) == 1
                ? ERROR_SUCCESS : TRUST_E_SUBJECT_NOT_TRUSTED;
            BIO_free(signedContent);
        }
    }
    X509_SIG_free(digestInfo);
    return result;
}

/* Reads the signature of a PE file; on success *signature holds it. The path may use Windows'
 * backslashes, as the code builds its download paths: they are read as '/'. */
static int verify_file(const char *windowsPath, PKCS7 **signature)
{
    char *path = strdup(windowsPath), *c;
    for (c = path; *c; c++)
        if (*c == '\\')
            *c = '/';
    int fd = open(path, O_RDONLY);
    free(path);
    struct stat info;
    unsigned char *file;
    const unsigned char *p;
    size_t size, peAt, optionalAt, directoriesAt, securityDirAt;
    unsigned int magic;
    uint32_t signatureAt, signatureLength;
    int result = TRUST_E_SUBJECT_FORM_UNKNOWN;

    if (fd < 0 || fstat(fd, &info) != 0)
    {
        if (fd >= 0)
            close(fd);
        return HRESULT_FILE_NOT_FOUND;
    }
    size = info.st_size;
    file = size > 0 ? mmap(NULL, size, PROT_READ, MAP_PRIVATE, fd, 0) : MAP_FAILED;
    close(fd);
    if (file == MAP_FAILED)
        return result;

    /* DOS header -> "PE\0\0" -> COFF header (20 bytes) -> optional header */
    peAt = size >= 0x40 && file[0] == 'M' && file[1] == 'Z' ? read32(file + 0x3C) : size;
    optionalAt = peAt + 24;
    if (optionalAt + 2 <= size && memcmp(file + peAt, "PE\0\0", 4) == 0)
    {
        magic = file[optionalAt] | file[optionalAt + 1] << 8;
        directoriesAt = magic == 0x10b ? optionalAt + 96 : magic == 0x20b ? optionalAt + 112 : size;
        securityDirAt = directoriesAt + 4 * 8;
        if (securityDirAt + 8 <= size && read32(file + directoriesAt - 4) > 4)
        {
            signatureAt = read32(file + securityDirAt);
            signatureLength = read32(file + securityDirAt + 4);
            result = TRUST_E_NOSIGNATURE;
            /* WIN_CERTIFICATE: dwLength, wRevision, wCertificateType, then the PKCS#7 */
            if (signatureLength > 8 && signatureAt >= securityDirAt + 8
                && (uint64_t)signatureAt + signatureLength <= size)
            {
                p = file + signatureAt + 8;
                *signature = d2i_PKCS7(NULL, &p, signatureLength - 8);
                if (*signature != NULL)
                {
                    result = verify_signed_data(*signature, file, optionalAt + 64, securityDirAt,
                                                signatureAt);
                    if (result != ERROR_SUCCESS)
                    {
                        PKCS7_free(*signature);
                        *signature = NULL;
                    }
                }
            }
        }
    }
    munmap(file, size);
    return result;
}

static PROVIDER_STATE *new_state(PKCS7 *signature, WINTRUST_DATA *data)
{
    PROVIDER_STATE *state = calloc(1, sizeof(PROVIDER_STATE));
    STACK_OF(X509) *signers = PKCS7_get0_signers(signature, NULL, 0);
    PKCS7_SIGNER_INFO *signerInfo = sk_PKCS7_SIGNER_INFO_value(PKCS7_get_signer_info(signature), 0);
    X509_ALGOR *digestAlgorithm;
    const ASN1_OBJECT *digestOid;
    uint64_t now = (uint64_t)time(NULL) * 10000000 + EPOCH_AS_FILETIME;
    unsigned char *encoded = NULL;
    int encodedLength = i2d_X509(sk_X509_value(signers, 0), &encoded);

    sk_X509_free(signers);
    PKCS7_SIGNER_INFO_get0_algs(signerInfo, NULL, &digestAlgorithm, NULL);
    X509_ALGOR_get0(&digestOid, NULL, NULL, digestAlgorithm);
    OBJ_obj2txt(state->hashOid, sizeof state->hashOid, digestOid, 1);

    state->certContext.dwCertEncodingType = X509_ASN_ENCODING | PKCS_7_ASN_ENCODING;
    state->certContext.pbCertEncoded = encoded;
    state->certContext.cbCertEncoded = encodedLength;
    state->cert.cbStruct = sizeof(CRYPT_PROVIDER_CERT);
    state->cert.pCert = &state->certContext;
    state->signerInfo.HashAlgorithm.pszObjId = state->hashOid;
    /* No timestamp is read, so the signature is verified as of now, as Windows does then. */
    state->signer.cbStruct = sizeof(CRYPT_PROVIDER_SGNR);
    state->signer.sftVerifyAsOf.dwLowDateTime = (uint32_t)now;
    state->signer.sftVerifyAsOf.dwHighDateTime = (uint32_t)(now >> 32);
    state->signer.csCertChain = 1;
    state->signer.pasCertChain = &state->cert;
    state->signer.psSigner = &state->signerInfo;
    state->data.cbStruct = sizeof(CRYPT_PROVIDER_DATA);
    state->data.pWintrustData = data;
    state->data.csSigners = 1;
    state->data.pasSigners = &state->signer;
    state->data.sftSystemTime = state->signer.sftVerifyAsOf;
    return state;
}

int WinVerifyTrust(void *hwnd, const void *actionId, WINTRUST_DATA *data)
{
    PROVIDER_STATE *state = data->hWVTStateData;
    PKCS7 *signature = NULL;
    int result;

    if (data->dwStateAction == WTD_STATEACTION_CLOSE)
    {
        if (state != NULL)
        {
            OPENSSL_free(state->certContext.pbCertEncoded);
            free(state);
        }
        data->hWVTStateData = NULL;
        return ERROR_SUCCESS;
    }
    result = verify_file(data->pFile->pcwszFilePath, &signature);
    if (result == ERROR_SUCCESS && data->dwStateAction == WTD_STATEACTION_VERIFY)
        data->hWVTStateData = new_state(signature, data);
    PKCS7_free(signature);
    return result;
}

CRYPT_PROVIDER_DATA *WTHelperProvDataFromStateData(void *stateData)
{
    return stateData;
}

CRYPT_PROVIDER_SGNR *WTHelperGetProvSignerFromChain(CRYPT_PROVIDER_DATA *providerData,
                                                    uint32_t signerIndex, int counterSigner,
                                                    uint32_t counterSignerIndex)
{
    if (counterSigner || signerIndex >= providerData->csSigners)
        return NULL;
    return &providerData->pasSigners[signerIndex];
}

CRYPT_PROVIDER_CERT *WTHelperGetProvCertFromChain(CRYPT_PROVIDER_SGNR *signer, uint32_t certIndex)
{
    return certIndex < signer->csCertChain ? &signer->pasCertChain[certIndex] : NULL;
}
