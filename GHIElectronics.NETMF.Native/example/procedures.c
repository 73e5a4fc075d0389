/* Native procedures of the RLP example, loaded and called by Program.cs. */
extern void RLP_PostEvent(unsigned int data);
extern char __bss_start__[], __bss_end__[];
char *const bss[] = { __bss_start__, __bss_end__ };   /* asks the linker for the BSS bounds */

int calls;   /* in BSS */

/* adds its int arguments and posts the sum as an RLP event */
int Sum(void *generalArray, void **args, unsigned int argCount, unsigned int *argSize)
{
    int sum = 0;
    for (unsigned int i = 0; i < argCount; i++)
        sum += *(int *)args[i];
    calls++;
    RLP_PostEvent(sum);
    return sum;
}

/* fills the general array with the squares of 0, 1, ..., its first argument less one */
int Squares(unsigned int *generalArray, void **args, unsigned int argCount, unsigned int *argSize)
{
    unsigned int count = *(unsigned int *)args[0];
    for (unsigned int i = 0; i < count; i++)
        generalArray[i] = i * i;
    return ++calls;
}
