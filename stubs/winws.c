/* Stand-in for bin/winws.exe, the bypass engine (the real one needs a Windows kernel driver).
   Prints its arguments, exits 1 if a list file it is given is missing, else runs until
   SIGTERM/SIGINT. Build: gcc -Wall -o bin/winws.exe winws.c */
#include <signal.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

static volatile sig_atomic_t stop;
static void on_signal(int sig) { (void)sig; stop = 1; }

static const char *opts[] = { "--hostlist=", "--hostlist-exclude=", "--ipset=", "--ipset-exclude=" };

int main(int argc, char **argv)
{
    setvbuf(stdout, NULL, _IOLBF, 0);
    printf("winws: started with %d arguments\n", argc - 1);
    for (int i = 1; i < argc; i++) printf("%s\n", argv[i]);
    fflush(stdout);

    for (int i = 1; i < argc; i++)
        for (size_t k = 0; k < sizeof opts / sizeof *opts; k++) {
            size_t n = strlen(opts[k]);
            if (strncmp(argv[i], opts[k], n) != 0) continue;
            char path[4096];
            snprintf(path, sizeof path, "%s", argv[i] + n);
            size_t len = strlen(path);
            char *p = path;
            if (len >= 2 && p[0] == '"' && p[len - 1] == '"') { p[len - 1] = 0; p++; }
            if (access(p, R_OK) != 0) {
                fprintf(stderr, "winws: cannot read list file: %s\n", p);
                return 1;
            }
        }

    signal(SIGTERM, on_signal);
    signal(SIGINT, on_signal);
    while (!stop) pause();
    printf("winws: stopped\n");
    return 0;
}
