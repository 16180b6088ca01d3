/*
 * Stand-in for Windows' wintrust.dll (WinVerifyTrust and the WTHelper* calls that
 * Nordalix.LimeMaintenanceService.SignatureInfo makes), for Mono on Linux, where the add-in's
 * dllmap points wintrust.dll at this library.
 *
 * Trust is decided from the file itself: `osslsigncode verify` checks the Authenticode
 * signature, its digest and its certificate chain against the trusted roots in the file named
 * by WINTRUST_STUB_CAFILE (default: the system's CA bundle), and the RFC 3161 countersignature
 * (the trusted timestamp) against the same roots. The signer's certificate is handed back as a
 * CERT_CONTEXT, and the timestamp as the signer's "verify as of" time, as Windows does.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <openssl/pkcs7.h>
#include <openssl/x509.h>

#define TRUST_E_NOSIGNATURE 0x800B0100u
#define TRUST_E_SUBJECT_NOT_TRUSTED 0x800B0004u
#define TRUST_E_SYSTEM_ERROR 0x80096001u
#define STATE_ACTION_CLOSE 2

typedef struct { uint32_t cbStruct; uint16_t *pcwszFilePath; void *hFile; void *pgKnownSubject; } WinTrustFileInfo;

typedef struct {
    uint32_t cbStruct; void *pPolicyCallbackData; void *pSIPClientData; uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks; uint32_t dwUnionChoice; WinTrustFileInfo *pFile; uint32_t dwStateAction;
    void *hWVTStateData; void *pwszURLReference; uint32_t dwProvFlags; uint32_t dwUIContext; void *pSignatureSettings;
} WinTrustData;

typedef struct {
    uint32_t dwCertEncodingType; unsigned char *pbCertEncoded; uint32_t cbCertEncoded; void *pCertInfo; void *hCertStore;
} CertContext;

typedef struct { uint32_t cbStruct; CertContext *pCert; } CryptProviderCert;

typedef struct {
    uint32_t cbStruct; uint32_t sftVerifyAsOfLow; uint32_t sftVerifyAsOfHigh; uint32_t csCertChain;
    CryptProviderCert *pasCertChain; uint32_t dwSignerType; void *psSigner; uint32_t dwError;
    uint32_t csCounterSigners; void *pasCounterSigners;
} CryptProviderSigner;

typedef struct {
    CryptProviderSigner signer, countersigner;
    CryptProviderCert cert;
    CertContext context;
} State;

static char *utf8_path(const uint16_t *wide)
{
    size_t n = 0, i = 0;
    while (wide[n]) n++;
    char *out = malloc(n * 3 + 1);
    for (size_t k = 0; k < n; k++) {
        uint16_t c = wide[k];
        if (c < 0x80) out[i++] = (char)c;
        else if (c < 0x800) { out[i++] = 0xC0 | (c >> 6); out[i++] = 0x80 | (c & 0x3F); }
        else { out[i++] = 0xE0 | (c >> 12); out[i++] = 0x80 | ((c >> 6) & 0x3F); out[i++] = 0x80 | (c & 0x3F); }
    }
    out[i] = 0;
    return out;
}

/* runs a command whose %1$s is the path, single-quoted for the shell, and %2$s the extra argument */
static FILE *run(const char *format, const char *path, const char *extra)
{
    size_t size = strlen(format) + strlen(path) * 4 + strlen(extra) * 4 + 16;
    char *quoted = malloc(strlen(path) * 4 + 3), *q = quoted, *command = malloc(size);
    *q++ = '\'';
    for (const char *p = path; *p; p++) {
        if (*p == '\'') { memcpy(q, "'\\''", 4); q += 4; } else *q++ = *p;
    }
    *q++ = '\''; *q = 0;
    snprintf(command, size, format, quoted, extra);
    FILE *pipe = popen(command, "r");
    free(quoted); free(command);
    return pipe;
}

static void set_filetime(CryptProviderSigner *signer, time_t when)
{
    uint64_t filetime = ((uint64_t)when + 11644473600ull) * 10000000ull;
    signer->sftVerifyAsOfLow = (uint32_t)filetime;
    signer->sftVerifyAsOfHigh = (uint32_t)(filetime >> 32);
}

static int read_signer(const char *path, CertContext *context)
{
    char dir[] = "/tmp/wintrust-stub-XXXXXX", sig[64];
    if (!mkdtemp(dir)) return 0;
    snprintf(sig, sizeof sig, "%s/signature.der", dir);
    FILE *pipe = run("osslsigncode extract-signature -in %1$s -out %2$s >/dev/null 2>&1", path, sig);
    int ok = pipe && pclose(pipe) == 0;
    FILE *file = ok ? fopen(sig, "rb") : NULL;
    PKCS7 *p7 = file ? d2i_PKCS7_fp(file, NULL) : NULL;
    STACK_OF(X509) *signers = p7 ? PKCS7_get0_signers(p7, NULL, 0) : NULL;
    X509 *cert = signers && sk_X509_num(signers) > 0 ? sk_X509_value(signers, 0) : NULL;
    int length = cert ? i2d_X509(cert, &context->pbCertEncoded) : 0;
    context->dwCertEncodingType = 0x10001; /* X509_ASN_ENCODING | PKCS_7_ASN_ENCODING */
    context->cbCertEncoded = length > 0 ? (uint32_t)length : 0;
    if (signers) sk_X509_free(signers);
    if (p7) PKCS7_free(p7);
    if (file) fclose(file);
    unlink(sig);
    rmdir(dir);
    return length > 0;
}

uint32_t WinVerifyTrust(void *hwnd, void *action, WinTrustData *data)
{
    (void)hwnd; (void)action;
    State *state = data->hWVTStateData;
    if (data->dwStateAction == STATE_ACTION_CLOSE) {
        if (state) OPENSSL_free(state->context.pbCertEncoded);
        free(state);
        data->hWVTStateData = NULL;
        return 0;
    }

    state = calloc(1, sizeof(State));
    data->hWVTStateData = state;
    char *path = utf8_path(data->pFile->pcwszFilePath);
    const char *cafile = getenv("WINTRUST_STUB_CAFILE");
    if (!cafile || !*cafile) cafile = "/etc/ssl/certs/ca-certificates.crt";

    FILE *pipe = run("osslsigncode verify -in %1$s -CAfile '%2$s' -TSA-CAfile '%2$s' 2>&1", path, cafile);
    char line[512], stamp[64] = "";
    int unsigned_file = 0, timestamp_ok = 0, verified = 0;
    while (pipe && fgets(line, sizeof line, pipe)) {
        if (strstr(line, "No signature found")) unsigned_file = 1;
        if (strstr(line, "Timestamp Server Signature verification: ok")) timestamp_ok = 1;
        if (strncmp(line, "Signature verification: ok", 26) == 0) verified = 1;
        char *at = strstr(line, "Timestamp time: ");
        if (at) snprintf(stamp, sizeof stamp, "%s", at + 16);
    }
    int status = pipe ? pclose(pipe) : -1;

    uint32_t result = TRUST_E_SYSTEM_ERROR;
    if (status == 0 && verified && read_signer(path, &state->context)) {
        result = 0;
        state->cert.cbStruct = sizeof(CryptProviderCert);
        state->cert.pCert = &state->context;
        state->signer.cbStruct = state->countersigner.cbStruct = sizeof(CryptProviderSigner);
        state->signer.csCertChain = 1;
        state->signer.pasCertChain = &state->cert;
        set_filetime(&state->signer, time(NULL));
        struct tm tm = {0};
        if (stamp[0] && strptime(stamp, "%b %d %H:%M:%S %Y", &tm)) {
            set_filetime(&state->signer, timegm(&tm));
            state->signer.csCounterSigners = 1;
            state->countersigner.dwError = timestamp_ok ? 0 : TRUST_E_SUBJECT_NOT_TRUSTED;
        }
    } else if (status != -1) {
        result = unsigned_file ? TRUST_E_NOSIGNATURE : TRUST_E_SUBJECT_NOT_TRUSTED;
    }
    free(path);
    return result;
}

void *WTHelperProvDataFromStateData(void *state)
{
    return state;
}

void *WTHelperGetProvSignerFromChain(void *provider, uint32_t index, int counter, uint32_t counterIndex)
{
    State *state = provider;
    if (!state || index != 0 || counterIndex != 0 || !state->cert.pCert) return NULL;
    if (!counter) return &state->signer;
    return state->signer.csCounterSigners ? &state->countersigner : NULL;
}

void *WTHelperGetProvCertFromChain(void *signer, uint32_t index)
{
    CryptProviderSigner *s = signer;
    return s && index < s->csCertChain ? &s->pasCertChain[index] : NULL;
}
