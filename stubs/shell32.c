/*
 * Stand-in for Windows' shell32.dll, for running the program under Mono on Linux.
 * Explorer, which these calls address, is the host and is not rebuilt here: the two exports
 * that Pintor calls do nothing. Pintor writes the folder's desktop.ini and icon itself; on
 * Windows the real shell also reads them and refreshes its windows.
 * The build compiles this file into libshell32.so beside the exe, where Mono finds it for
 * "shell32.dll".
 */

/* SHGetSetFolderCustomSettings: S_OK, the folder's desktop.ini is already written. */
int SHGetSetFolderCustomSettings(void *ajustes, const void *carpeta, unsigned int modo)
{
    (void)ajustes; (void)carpeta; (void)modo;
    return 0;
}

/* SHChangeNotify: no Explorer window to tell. */
void SHChangeNotify(int evento, unsigned int opciones, const void *elemento1, const void *elemento2)
{
    (void)evento; (void)opciones; (void)elemento1; (void)elemento2;
}
