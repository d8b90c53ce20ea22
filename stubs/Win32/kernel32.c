/* Stands in for kernel32.dll under Mono (libkernel32.so): AttachConsole and CloseHandle, as the wizard and Impersonator call them. */

/* A program started here already writes to the console of the shell that started it, so there is
   nothing to attach to. */
int AttachConsole(int processId)
{
    return 1;
}

/* The tokens that the sign-in stand-in (advapi32.c) gives are user ids, which hold nothing to free. */
int CloseHandle(void *handle)
{
    return 1;
}
