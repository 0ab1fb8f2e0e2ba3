/* Stand-in for the one kernel32.dll export that Program.Main calls and Mono lacks on Linux:
   SetDllDirectoryW. Windows' loader search path does not exist here, so it only reports success.
   Built by src/GarlaLia.csproj off Windows and loaded with LD_PRELOAD. */
int SetDllDirectoryW(const void *path) { (void)path; return 1; }
