/* Native procedures of the RLP tests. */
#include <string.h>

extern void RLP_PostEvent(unsigned int data);
extern char __bss_start__[], __bss_end__[];
char *const bss[] = { __bss_start__, __bss_end__ };   /* asks the linker for the BSS bounds */

int counter;   /* in BSS */

/* how many pairs of arguments (0 and 1, 2 and 3, ...) hold the same bytes */
int EqualPairs(void *generalArray, void **args, unsigned int argCount, unsigned int *argSize)
{
    int equal = 0;
    for (unsigned int i = 0; i + 1 < argCount; i += 2)
        equal += argSize[i] == argSize[i + 1] && memcmp(args[i], args[i + 1], argSize[i]) == 0;
    return equal;
}

/* writes 10, 20, 30, ... into as many places of the general array as its first argument says */
int Fill(int *generalArray, void **args, unsigned int argCount, unsigned int *argSize)
{
    int count = *(int *)args[0];
    for (int i = 0; i < count; i++)
        generalArray[i] = 10 * (i + 1);
    return count;
}

int Count(void *generalArray, void **args, unsigned int argCount, unsigned int *argSize)
{
    return ++counter;
}

/* posts its first argument as an RLP event */
int Post(void *generalArray, void **args, unsigned int argCount, unsigned int *argSize)
{
    RLP_PostEvent(*(unsigned int *)args[0]);
    return 0;
}
