/* Stand-in de user32.dll, que Linux n'a pas : seul SendInput, le seul appel de Bureau Facile,
   est fourni. Chaque entrée reçue est écrite en clair sur la sortie d'erreur, ou à la fin du
   fichier nommé par BUREAUFACILE_ENTREES. Mono le trouve sous le nom libuser32.so :
   gcc -shared -fPIC -o libuser32.so user32.c */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

/* INPUT tel que Windows le dispose : type, puis MOUSEINPUT ou KEYBDINPUT. */
typedef struct {
    uint32_t type;
    union {
        struct { int32_t dx, dy; uint32_t data, flags, time; uintptr_t extra; } souris;
        struct { uint16_t vk, sc; uint32_t flags, time; uintptr_t extra; } clavier;
    };
} INPUT;

unsigned int SendInput(unsigned int n, const INPUT *entrees, int taille)
{
    static const char *boutons[] = { "gauche bas", "gauche haut", "droit bas", "droit haut", "milieu bas", "milieu haut" };
    if (taille != (int)sizeof(INPUT)) return 0;
    const char *chemin = getenv("BUREAUFACILE_ENTREES");
    FILE *f = chemin ? fopen(chemin, "a") : stderr;
    if (!f) return 0;
    for (unsigned int i = 0; i < n; i++) {
        const INPUT *e = &entrees[i];
        if (e->type == 1) {
            fprintf(f, "touche vk=%u sc=%u %s%s\n", e->clavier.vk, e->clavier.sc,
                    e->clavier.flags & 2 ? "haut" : "bas", e->clavier.flags & 1 ? " etendue" : "");
            continue;
        }
        /* MOVE, puis les boutons (un bit chacun, de 0x2 à 0x40), puis la molette. */
        if (e->souris.flags & 1) fprintf(f, "souris x=%d y=%d\n", e->souris.dx, e->souris.dy);
        for (int b = 0; b < 6; b++)
            if (e->souris.flags & (2u << b)) fprintf(f, "bouton %s\n", boutons[b]);
        if (e->souris.flags & 0x800) fprintf(f, "molette %d\n", (int32_t)e->souris.data);
    }
    if (f != stderr) fclose(f);
    return n;
}
