/*
 * Stand-in for the game client Hero.exe, which cannot be had here. Built with cc into Hero.exe so
 * that it runs under that name. It records the argument it was started with and the LOGIN_SERVER
 * section of the Server.ini in its folder into hero-run.txt there, connects to IP_0:Port_0, and
 * stays running until it is closed or HERO_SECONDS (when set) pass. It exits with code 42.
 */
#include <arpa/inet.h>
#include <libgen.h>
#include <limits.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

static volatile sig_atomic_t closing = 0;
static void on_close(int sig) { (void)sig; closing = 1; }

int main(int argc, char **argv) {
    char folder[PATH_MAX], path[PATH_MAX + 32], line[512], ip[128] = "", port[32] = "";
    ssize_t n = readlink("/proc/self/exe", folder, sizeof folder - 1);
    if (n <= 0) return 1;
    folder[n] = 0; dirname(folder);
    snprintf(path, sizeof path, "%s/hero-run.txt", folder);
    FILE *out = fopen(path, "w");
    if (!out) return 1;
    fprintf(out, "arg=%s\npid=%d\n", argc > 1 ? argv[1] : "", (int)getpid());
    snprintf(path, sizeof path, "%s/Server.ini", folder);
    FILE *ini = fopen(path, "r");
    int inside = 0;
    while (ini && fgets(line, sizeof line, ini)) {
        line[strcspn(line, "\r\n")] = 0;
        if (line[0] == '[') { inside = strcmp(line, "[LOGIN_SERVER]") == 0; if (inside) fprintf(out, "%s\n", line); continue; }
        if (!inside) continue;
        fprintf(out, "%s\n", line);
        if (strncmp(line, "IP_0=", 5) == 0) snprintf(ip, sizeof ip, "%s", line + 5);
        if (strncmp(line, "Port_0=", 7) == 0) snprintf(port, sizeof port, "%s", line + 7);
    }
    if (ini) fclose(ini);
    struct sockaddr_in address = { .sin_family = AF_INET, .sin_port = htons((unsigned short)atoi(port)) };
    int server = socket(AF_INET, SOCK_STREAM, 0);
    int connected = inet_pton(AF_INET, ip, &address.sin_addr) == 1 && connect(server, (struct sockaddr *)&address, sizeof address) == 0;
    fprintf(out, "connected=%s\n", connected ? "yes" : "no");
    fclose(out);
    signal(SIGTERM, on_close); signal(SIGINT, on_close);
    const char *limit = getenv("HERO_SECONDS");
    for (int seconds = 0; !closing && !(limit && seconds >= atoi(limit)); seconds++) sleep(1);
    close(server);
    return 42;
}
