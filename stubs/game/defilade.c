/*
 * Stand-in for the game, Defilade.exe (a Godot program), on machines that lack it. It is a native
 * program so that it shows as process "Defilade" at its own path. It appends to the file named by
 * --log-file the lines the launcher waits for, then runs until SIGTERM or SIGINT and exits 0.
 */
#include <limits.h>
#include <signal.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

static volatile sig_atomic_t stop;

static void on_signal(int signal_number) { (void)signal_number; stop = 1; }

int main(int argc, char **argv) {
    const char *log = NULL;
    int assist = 0;
    for (int i = 1; i < argc; i++) {
        if (strcmp(argv[i], "--log-file") == 0 && i + 1 < argc) log = argv[++i];
        else if (strcmp(argv[i], "--defilade-assist") == 0) assist = 1;
    }
    /* The patch is in place when the stock pack is renamed away and its bootstrap script exists. */
    char directory[PATH_MAX], pack[PATH_MAX + 32], bootstrap[PATH_MAX + 32];
    ssize_t length = readlink("/proc/self/exe", directory, sizeof directory - 1);
    directory[length > 0 ? length : 0] = '\0';
    char *slash = strrchr(directory, '/');
    if (slash != NULL) *slash = '\0';
    snprintf(pack, sizeof pack, "%s/Defilade.pck", directory);
    snprintf(bootstrap, sizeof bootstrap, "%s/Defilade-zh-CN/bootstrap.gd", directory);
    int patched = access(pack, F_OK) != 0 && access(bootstrap, F_OK) == 0;

    const char *lines = !assist ? "[boot] tester menu up\n"
        : patched ? "[Defilade Assist] Ready.\n[Defilade zh-CN] Loaded\n[Defilade zh-CN] Combat HUD loaded.\n"
        : "[Defilade Assist] Script is missing.\n";
    printf("Defilade.exe stand-in: %s", lines);
    fflush(stdout);
    FILE *output = log != NULL ? fopen(log, "a") : NULL;
    if (output != NULL) {
        fputs(lines, output);
        fflush(output);
    }
    signal(SIGTERM, on_signal);
    signal(SIGINT, on_signal);
    while (!stop) sleep(1);
    if (output != NULL) fclose(output);
    return 0;
}
