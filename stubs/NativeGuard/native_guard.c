/*
 * STAND-IN for NativeGuard.dll, the maker's native licence guard, which is not available here.
 * Built on Linux by the build itself (NativeGuard.targets) into a file named NativeGuard.dll,
 * with the exports that StEditor.Licensing.LicenseGuard imports:
 *   NgFingerprint  - 64 lowercase hex digits: SHA-256 of this machine's id;
 *   NgActivate     - a licence check that never accepts: it holds no signing key
 *                    (-2 for what is not an STL1 file, -4 for anything else);
 *   NgUnwrapStatic - has no decoder for the protected containers and always fails (-4).
 */
#include <stdio.h>
#include <string.h>
#include <openssl/sha.h>

static int read_machine_id(char *id, size_t size)
{
    static const char *paths[] = { "/etc/machine-id", "/var/lib/dbus/machine-id" };
    for (size_t i = 0; i < sizeof paths / sizeof paths[0]; i++) {
        FILE *f = fopen(paths[i], "r");
        if (!f) continue;
        size_t n = fread(id, 1, size - 1, f);
        fclose(f);
        while (n > 0 && (id[n - 1] == '\n' || id[n - 1] == '\r' || id[n - 1] == ' ')) n--;
        id[n] = '\0';
        if (n > 0) return (int)n;
    }
    return 0;
}

int NgFingerprint(char *buffer, int capacity)
{
    char id[256];
    unsigned char digest[SHA256_DIGEST_LENGTH];
    if (buffer == NULL || capacity < 65) return -1;
    int n = read_machine_id(id, sizeof id);
    if (n <= 0) return -5;
    SHA256((const unsigned char *)id, (size_t)n, digest);
    for (int i = 0; i < SHA256_DIGEST_LENGTH; i++) sprintf(buffer + i * 2, "%02x", digest[i]);
    return 64;
}

int NgActivate(const unsigned char *license, int length)
{
    if (license == NULL || length < 4 || memcmp(license, "STL1", 4) != 0) return -2;
    return -4;
}

int NgUnwrapStatic(char *context, const unsigned char *blob, int blobLength, unsigned char *output, int outputCapacity)
{
    (void)context; (void)blob; (void)blobLength; (void)output; (void)outputCapacity;
    return -4;
}
