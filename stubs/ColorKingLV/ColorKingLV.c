/* Stand-in for ColorKingLV, the app that ColorWatcher launches: it says that it started and runs
   until it is ended. Native, so that its process is named ColorKingLV, as MonitorProcess looks for. */
#include <stdio.h>
#include <unistd.h>

int main(void)
{
    printf("ColorKingLV stand-in started\n");
    fflush(stdout);
    for (;;)
        pause();
}
