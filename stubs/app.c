/* Stand-in for the SolvaRo app (the hub, or one module), which can't be had here: what the setup starts,
   asks to quit and waits for. Plain or with --setup it runs until asked to quit, one at a time; --quit ends
   the running one; Velopack's --veloapp-* hooks return at once. It lets go of its standard handles, and
   ends by itself after ten minutes. Built by stubs/pack.py with gcc. */
#include <fcntl.h>
#include <limits.h>
#include <signal.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

static char pidfile[PATH_MAX + 8];

static void quit(int sig) { (void)sig; unlink(pidfile); _exit(0); }

/* The pid of the one running from this exe, or 0. */
static pid_t running(void)
{
    FILE *f = fopen(pidfile, "r");
    int pid = 0;
    if (!f) return 0;
    if (fscanf(f, "%d", &pid) != 1) pid = 0;
    fclose(f);
    return pid > 0 && kill(pid, 0) == 0 ? pid : 0;
}

int main(int argc, char **argv)
{
    char self[PATH_MAX];
    ssize_t n = readlink("/proc/self/exe", self, sizeof self - 1);
    if (n <= 0) return 1;
    self[n] = 0;
    snprintf(pidfile, sizeof pidfile, "%s.pid", self);

    if (argc > 1 && strncmp(argv[1], "--veloapp-", 10) == 0) return 0;
    pid_t other = running();
    if (argc > 1 && strcmp(argv[1], "--quit") == 0) return other ? kill(other, SIGTERM) != 0 : 0;
    if (other) return 0;

    FILE *f = fopen(pidfile, "w");
    if (!f) return 1;
    fprintf(f, "%d\n", (int)getpid());
    fclose(f);
    int null = open("/dev/null", O_RDWR);
    dup2(null, 0); dup2(null, 1); dup2(null, 2);
    if (null > 2) close(null);
    signal(SIGTERM, quit);
    signal(SIGALRM, quit);
    alarm(600);
    for (;;) pause();
}
