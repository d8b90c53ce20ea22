/* Stands in for advapi32.dll's LogonUser under Mono (libadvapi32.so): signs in an account of this machine by its password. */
#include <crypt.h>
#include <errno.h>
#include <pthread.h>
#include <pwd.h>
#include <shadow.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define ERROR_LOGON_FAILURE 1326

/* The domain must name this machine (its host name up to the first dot, or "."); the password is
   checked against the account's hash in the shadow file (readable by root only), and a locked or
   empty one never signs in. The token given is the account's user id, which is what Mono's
   WindowsIdentity takes as a token on Unix. A refusal leaves ERROR_LOGON_FAILURE as the last error.
   The web host signs in its requests on several threads at once, and crypt and the account lookups
   share their buffers, so one sign-in runs at a time. */
static pthread_mutex_t signingIn = PTHREAD_MUTEX_INITIALIZER;

static int signIn(const char *user, const char *domain, const char *password, int logonType, int logonProvider, void **token)
{
    char host[256];
    struct passwd *account;
    struct spwd *shadow;
    const char *hash;
    const char *given;

    if (user == NULL || password == NULL || token == NULL)
        goto refused;

    if (domain != NULL && domain[0] != '\0' && strcmp(domain, ".") != 0)
    {
        size_t length;
        if (gethostname(host, sizeof(host)) != 0)
            goto refused;
        host[sizeof(host) - 1] = '\0';
        length = strcspn(host, ".");
        if (strlen(domain) != length || strncasecmp(domain, host, length) != 0)
            goto refused;
    }

    account = getpwnam(user);
    if (account == NULL)
        goto refused;
    shadow = getspnam(user);
    hash = shadow != NULL ? shadow->sp_pwdp : account->pw_passwd;
    if (hash == NULL || hash[0] == '\0' || hash[0] == '!' || hash[0] == '*')
        goto refused;

    given = crypt(password, hash);
    if (given == NULL || strcmp(given, hash) != 0)
        goto refused;

    *token = (void *)(long)account->pw_uid;
    return 1;

refused:
    errno = ERROR_LOGON_FAILURE;
    return 0;
}

int LogonUser(const char *user, const char *domain, const char *password, int logonType, int logonProvider, void **token)
{
    int signedIn;

    pthread_mutex_lock(&signingIn);
    signedIn = signIn(user, domain, password, logonType, logonProvider, token);
    pthread_mutex_unlock(&signingIn);
    return signedIn;
}
