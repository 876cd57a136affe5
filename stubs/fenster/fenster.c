/* Stand-in fuer die Fensterfunktionen von Windows (user32.dll, dwmapi.dll), die
   Hauptfenster aufruft. Unter Mono zeichnet X11 das Fenster; hier geschieht nichts,
   jede Funktion meldet nur Erfolg. Gebaut als libuser32.so und libdwmapi.so. */
#include <stdint.h>

int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(intptr_t h, int msg, intptr_t w, intptr_t l) { return 0; }
int GetSystemMetrics(int i) { return 0; }
int IsZoomed(intptr_t h) { return 0; }
int ShowWindow(intptr_t h, int befehl) { return 1; }
int SetForegroundWindow(intptr_t h) { return 1; }
int IsIconic(intptr_t h) { return 0; }
int DwmSetWindowAttribute(intptr_t h, int attr, int *wert, int groesse) { return 0; }
int DwmExtendFrameIntoClientArea(intptr_t h, void *r) { return 0; }
